/*
 * Adds a TimeSpan reader to UPnP objects that yields TimeSpan.Zero whenever the property string
 * does not parse.
 */
using System;
using UPNPAVTOOLKITlib;


namespace MediaController
{
    internal static class ExtensionMethods
    {
        public static TimeSpan GetPropertyTimeSpan(this IUPnPObject obj, string name, int index)
        {
            TimeSpan ts = TimeSpan.Zero;
            TimeSpan.TryParse(obj.GetPropertyString(name, index), out ts);
            return ts;
        }
        
    }
}

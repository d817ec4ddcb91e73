/*
 * Defines a marker attribute that carries no data of its own.
 */
using System;


namespace MediaController.DeviceSpecific
{
    internal class DeviceShimAttribute : Attribute
    {
        public DeviceShimAttribute() : base() { }
    }
}

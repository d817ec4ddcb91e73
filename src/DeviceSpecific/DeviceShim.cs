using System;
using System.Collections.Generic;

using UPNPAVTOOLKITlib;
using MediaController.Models;

namespace MediaController.DeviceSpecific
{
    /// <summary>
    /// Abstract base class for Device Shims.
    /// </summary>
    public abstract class DeviceShim
    {
        /// <summary>
        /// List of all registered shims; these are created on static initialisation.
        /// </summary>
        protected static List<Type> RegisteredShims;

        /// <summary>
        /// Select the resolution best appropriate to this device; called once
        /// the want decision has been made.
        /// </summary>
        /// <param name="resList">List of supported resolutions.</param>
        /// <returns>The preferred resolution.</returns>
        public abstract Resolution GetPreferredResolution(List<Resolution> resList);

        /// <summary>
        /// Test if this shim wants to handle this device or not.
        /// </summary>
        /// <param name="device">TK device object to test with.</param>
        /// <returns>True if this shim wants the device, false otherwise.</returns>
        public abstract bool WantThisDevice(IUPnPDevice device);

        /// <summary>
        /// Iterate through the registered shims; return a resolution object
        /// supported by the device.
        /// </summary>
        /// <param name="device">Device to check.</param>
        /// <param name="resList">List of supported resolutions.</param>
        /// <returns>The preferred resolution, or null if none is supported.</returns>
        public static Resolution GetPreferredResolution(IUPnPDevice device, List<Resolution> resList)
        {
            // Shims are tried in assembly type order; the first whose WantThisDevice returns true
            // picks the resolution and later shims are never asked.
            foreach (var r in RegisteredShims)
            {
                // A fresh shim is created per registered type on every call, so each shim type
                // needs a public parameterless constructor and keeps no state between calls.
                DeviceShim shim = (DeviceShim)Activator.CreateInstance(r);

                if (shim.WantThisDevice(device))
                    return shim.GetPreferredResolution(resList);
            }

            // device not handled by a shim; return the first supported resolution.
            if(resList.Count == 0)
                return null;

            // An unclaimed device gets the first entry, so resList order sets the default; for
            // example, a list of three resolutions yields the first.
            return resList[0];
        }

        /// <summary>
        /// Runs once, before the first use of any DeviceShim member, so RegisteredShims is filled
        /// before GetPreferredResolution reads it. Inherited attributes count, so a subclass of a
        /// marked shim is registered too.
        /// </summary>
        static DeviceShim()
        {
            RegisteredShims = new List<Type>();

            // walk the assembly, looking for types marked with DeviceShimAttribute
            foreach (Type t in typeof(DeviceShim).Assembly.GetTypes())
            {
                if(t.GetCustomAttributes(typeof(DeviceShimAttribute), true).Length > 0)
                    Register(t);
            }
        }

        /// <summary>
        /// Once we find a class that matches our DeviceShim queries, it gets passed
        /// here; we record it in the list of registered shims.
        /// </summary>
        /// <param name="t">Shim type to register.</param>
        /// <returns>The number of shims currently registered.</returns>
        protected static int Register(Type t)
        {
            RegisteredShims.Add(t);

            // The count includes this type; registering the same type twice adds a duplicate
            // entry.
            return RegisteredShims.Count;
        }
    }
}

/*
 * Chooses a stream for a Samsung DTV renderer and claims only that device. The device check needs
 * a model name containing "Samsung DTV DMR" and a model number of exactly "1.0". The stream choice
 * scans the offered streams in DLNA profile priority order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UPNPAVTOOLKITlib;
using MediaController.Models;

namespace MediaController.DeviceSpecific
{
    [DeviceShim]
    class SamsungTvDmr : DeviceShim
    {
        /// <summary>
        /// Each profile gets a full pass over the list, so priority beats list order: an MP3 stream
        /// listed first loses to a later LPCM one. No match returns null.
        /// </summary>
        public override Resolution GetPreferredResolution(List<Resolution> resList)
        {
            foreach (Resolution res in resList)
            {
                if (res.Protocol.Contains("DLNA.ORG_PN=MPEG_PS_NTSC"))
                {
                    return res;
                }
            }
            foreach (Resolution res in resList)
            {
                if (res.Protocol.Contains("DLNA.ORG_PN=LPCM"))
                {
                    return res;
                }
            }
            foreach (Resolution res in resList)
            {
                if (res.Protocol.Contains("DLNA.ORG_PN=MP3"))
                {
                    return res;
                }
            }
            return null;
        }

        public override bool WantThisDevice(IUPnPDevice device)
        {
            if (device.ModelName.Contains("Samsung DTV DMR") && device.ModelNumber == "1.0")
            {
                return true;
            }
            return false;
        }
    }
}

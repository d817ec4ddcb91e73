/*
 * Chooses which resource a Sonos ZonePlayer is given, and claims any device whose model name
 * contains "Sonos ZonePlayer". The choice takes two passes over the list: the first resource whose
 * protocol names LPCM wins, otherwise the first naming MP3, otherwise null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaController.DeviceSpecific
{
    [DeviceShim]
    class SonosZonePlayer : DeviceShim
    {

        public override Models.Resolution GetPreferredResolution(List<Models.Resolution> resList)
        {

            foreach (var item in resList)
            {
                // give a Sonos and non DLNA compliant  LPCM file if available
                if (item.Protocol.Contains("DLNA.ORG_PN=LPCM"))
                {
                    return item;
                }
            }

            // Runs only when no entry names LPCM, so LPCM still wins when an MP3 entry comes
            // earlier. For example, [MP3, LPCM] returns the LPCM entry.
            foreach (var item in resList)
            {
                if (item.Protocol.Contains("DLNA.ORG_PN=MP3"))
                {
                    return item;
                }
            }



            // Null when no protocol string names LPCM or MP3, which includes an empty list.
            return null;
                                
        }

        public override bool WantThisDevice(UPNPAVTOOLKITlib.IUPnPDevice device)
        {
            // Ordinal, case-sensitive substring test.
            return device.ModelName.Contains("Sonos ZonePlayer");
        }

    }
}

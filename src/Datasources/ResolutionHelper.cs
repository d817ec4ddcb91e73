using System;
using System.Collections.Generic;
using System.IO;
using MediaController.Models;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace MediaController.Datasources
{
    public class ResolutionHelper
    {
		// This takes each of the objects on a result page and outputs a list of resources (files) with multiple sizes and bitrates.
        // NOTE: MCEX has a nasty habit of not correctly flagging detailed resolution data for the associated asset. You can't assume that every 
		// resource is valid based on the presence (or lack of presence) of resolution/size/bitrate/protocol, but we can search for what we can.
        public static Resolution LoadFromObject(UPNPAVTOOLKITlib.IUPnPObject obj, int index)
        {
            string protocol = obj.GetPropertyString("res@protocolInfo", index);
            string sUrl = obj.GetPropertyString("res", index);
            Resolution resolution = new Resolution();

            try
            {
				// If the URL doesn't parse, there's no uses for this resolution record.
				if (String.IsNullOrEmpty(sUrl))
				{
					return null;
				}
                // A malformed or relative URL throws here, and the catch returns null, just as for
                // an empty one.
                resolution.Url = new Uri(sUrl);
            }
            catch
            {
                return null;
            }

            // Resolution, Duration, and Bitrate are optional.
            string sResolution = obj.GetPropertyString("res@resolution", index);
            if (!String.IsNullOrEmpty(sResolution))
            {
                // Expects "WIDTHxHEIGHT" with a lowercase x: "1920x1080" gives Size(1920, 1080).
                // Any other shape or non-numeric part leaves Size unset.
                string[] res = sResolution.Split('x');
                if (res.Length == 2)
                {
                    try
                    {
                        resolution.Size = new System.Drawing.Size(int.Parse(res[0]), int.Parse(res[1]));
                    }
                    catch
                    {
                    }
                }
            }

            resolution.Protocol = protocol;
            // An unparsable duration becomes TimeSpan.Zero.
            resolution.Duration = obj.GetPropertyTimeSpan("res@duration", index);
            resolution.Bitrate = obj.GetPropertyLong("res@bitrate", index);

            return resolution;
        }


		/// <summary>
		/// Result is assigned only at the end, so any failure leaves it as passed in. This includes
		/// bad XML, no item element, or a res without protocolInfo.
		/// </summary>
		public static void SanitizeMetadata(ref string Result, IList<Resolution> allowedResolutions)
		{
			try
			{
				// DTDs are ignored and no resolver is set, so no external entity is fetched while
				// loading.
				XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
				XDocument result;
				using (XmlReader reader = XmlReader.Create(new StringReader(Result), settings))
				{
					result = XDocument.Load(reader);
				}

				// Replace refID data with the actual URL value.
				XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
				ns.AddNamespace("def", "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/");
				XNamespace nsdef = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
				// Only the first item under the root loses its refID, but the XPath below reaches
				// res elements of every item.
				XElement item = result.Root.Element(nsdef + "item");
				if (item.Attribute("refID") != null)
				{
					item.Attribute("refID").Remove();
				}
				
				// Get a reference to all the res elements
				List<XElement> res = new List<XElement>();
				// Copied to a list first, because removing elements while the XPath result is
				// still being enumerated could cut the loop short.
				foreach (XElement e in result.XPathSelectElements("/def:DIDL-Lite/def:item/def:res", ns))
				{
					res.Add(e);
				}

				// Remove any res element with a protocolInfo that isn't in the list of allow resolutions.
				bool IsAllowed;
				foreach (XElement e in res)
				{
					IsAllowed = false;
					foreach (Resolution obj in allowedResolutions)
					{
						// Exact, case-sensitive match on the whole protocolInfo. An empty allowed
						// list removes every res.
						if (obj.Protocol == e.Attribute("protocolInfo").Value)
						{
							IsAllowed = true;
							break;
						}
					}
					if (!IsAllowed)
					{
						e.Remove();
					}
				}

				// re-serialize result
				Result = result.ToString(SaveOptions.None);
			}
			catch
			{
			}
		}

    }
}

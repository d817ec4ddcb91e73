/*
 * Keeps one validator per UPnP server and, for each server, a cache of what each object id is,
 * learned from a single BrowseMetadata call to the server's content directory. FromServer hands
 * out the shared validator for a device. GetContainer asks the server once per id, reads the
 * title, class and parentID of the first element of the returned DIDL document, and caches the
 * result; when the call fails it caches a plain entry instead. The content directory client is
 * made on the first browse and reused for every later one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using MediaController.Datasources;
using UPNPAVTOOLKITlib;

namespace VelteVex.UPnP
{
    /// <summary>
    /// Tells, per server, which object ids the library shows and what a container is, from the
    /// server's own answer to a BrowseMetadata of the id; answers are kept per server and id.
    /// </summary>
    public class ContainerValidator
    {
        /// <summary>
        /// Shared across threads and guarded by locking on the dictionary itself. It is keyed by
        /// the device object, so each distinct key gets its own validator.
        /// </summary>
        private static readonly Dictionary<IUPnPDevice, ContainerValidator> validators = new Dictionary<IUPnPDevice, ContainerValidator>();

        private readonly IUPnPDevice server;
        private readonly Dictionary<string, ContainerInfo> containers = new Dictionary<string, ContainerInfo>();
        private ContentDirectoryClass directory;

        private ContainerValidator(IUPnPDevice server)
        {
            this.server = server;
        }

        public static ContainerValidator FromServer(IUPnPDevice server)
        {
            lock (validators)
            {
                ContainerValidator validator;
                if (!validators.TryGetValue(server, out validator))
                {
                    validator = new ContainerValidator(server);
                    validators.Add(server, validator);
                }
                return validator;
            }
        }

        public bool IsValid(string id)
        {
            // Only checks that the id is neither null nor empty; it never asks the server.
            return !string.IsNullOrEmpty(id);
        }

        /// <summary>
        /// IsTop when the parent is the root "0", IsAlbum for an album class, and SearchKey "Album"
        /// or "Artist" for the lists of albums or artists. An id the server can't describe gets a
        /// plain container.
        /// </summary>
        public ContainerInfo GetContainer(string id)
        {
            // The lock also covers the server call. Two threads asking about an uncached id
            // therefore cause only one call, and this validator's browses run one at a time.
            lock (containers)
            {
                ContainerInfo info;
                if (!containers.TryGetValue(id, out info))
                {
                    // Failures are cached too: an id whose browse fails or returns no element
                    // keeps this plain info and is not asked again.
                    info = new ContainerInfo { SearchKey = "" };
                    XElement container = BrowseMetadata(id);
                    if (container != null)
                    {
                        // Trimmed and compared ignoring case, so a title of " ALBUMS " still gives
                        // the search key Album.
                        string title = Property(container, "title").Trim();
                        info.IsTop = (string)container.Attribute("parentID") == "0";
                        // Uses StartsWith, so any class under object.container.album, such as
                        // object.container.album.musicAlbum, counts as an album.
                        info.IsAlbum = Property(container, "class").StartsWith("object.container.album");
                        if (title.Equals("Album", StringComparison.OrdinalIgnoreCase) || title.Equals("Albums", StringComparison.OrdinalIgnoreCase))
                        {
                            info.SearchKey = "Album";
                        }
                        else if (title.Equals("Artist", StringComparison.OrdinalIgnoreCase) || title.Equals("Artists", StringComparison.OrdinalIgnoreCase))
                        {
                            info.SearchKey = "Artist";
                        }
                    }
                    containers.Add(id, info);
                }
                return info;
            }
        }

        private static string Property(XElement container, string localName)
        {
            // Matches on the local name only, so dc:title and upnp:class are found whatever their
            // namespace. An absent property gives an empty string, never null.
            XElement property = container.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return property == null ? "" : property.Value;
        }

        private XElement BrowseMetadata(string id)
        {
            try
            {
                if (directory == null)
                {
                    // Made on first use and kept for every later browse of this server.
                    directory = new ContentDirectoryClass();
                    directory.Init(server);
                }
                string result = "";
                uint returned = 0, total = 0, updateId = 0;
                // Asks for the id's own metadata with every property ("*"), starting at index 0
                // with at most one entry and no sort order; result receives the DIDL-Lite XML.
                directory.Browse(id, "BrowseMetadata", "*", 0, 1, "", ref result, ref returned, ref total, ref updateId);
                // The root is the DIDL element and its first child describes the id; a root with
                // no children gives null. A parse failure throws XmlException, which is a
                // SystemException, so it ends in the catch below.
                return XDocument.Parse(result).Root.Elements().FirstOrDefault();
            }
            catch (SystemException)
            {
            }
            // Only SystemException-derived errors are caught and turned into null; any other
            // exception passes to the caller.
            return null;
        }
    }
}

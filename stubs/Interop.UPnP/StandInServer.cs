// Stand-in media server of the stand-in network: a ContentDirectory over one folder. Object "0"
// is the folder, subfolders are containers, and audio, image and video files are items whose res
// is an http URL on the stand-in listener, which serves the file. Audio and video items take their
// duration, title, artist and album from the file's tags (TagLibSharp), or keep the file and folder
// names where a tag is empty or can't be read; a folder and its audio items take the folder's first
// picture as album art.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace StandIn
{
    internal class StandInServer : StandInDevice
    {
        private static readonly XNamespace Didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
        private static readonly XNamespace Upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";

        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".m4a", "audio/mp4" }, { ".wma", "audio/x-ms-wma" }, { ".flac", "audio/flac" },
            { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" }, { ".bmp", "image/bmp" },
            { ".mp4", "video/mp4" }, { ".mpg", "video/mpeg" }, { ".avi", "video/x-msvideo" }, { ".wmv", "video/x-ms-wmv" }, { ".mkv", "video/x-matroska" },
        };

        /// <summary>
        /// The criteria forms the program builds: a property, "contains", and a quoted text with
        /// \" and \\ escapes.
        /// </summary>
        private static readonly Regex Criteria = new Regex(@"^\s*(dc:title|upnp:album|upnp:artist)\s+contains\s+""((?:[^""\\]|\\.)*)""\s*$");

        private readonly string root;

        public StandInServer(string folder)
            : base("urn:schemas-upnp-org:device:MediaServer:1", "server", "Stand-in Media Server",
                   "urn:schemas-upnp-org:service:ContentDirectory:1",
                   "urn:schemas-upnp-org:service:ConnectionManager:1")
        {
            root = Path.GetFullPath(folder);
        }

        /// <summary>
        /// SystemUpdateId is fixed at 1 here, so it never changes when files in the folder are
        /// added, removed or edited. A UPnP ContentDirectory changes its SystemUpdateID whenever
        /// its content changes.
        /// </summary>
        public uint SystemUpdateId { get { return 1; } }

        public void Browse(string objectId, string browseFlag, uint start, uint count, out string result, out uint returned, out uint total)
        {
            string path = PathOf(objectId);
            IEnumerable<XElement> entries;
            if (browseFlag == "BrowseMetadata")
            {
                entries = new[] { Describe(path) };
            }
            else if (browseFlag == "BrowseDirectChildren")
            {
                entries = Children(RequireContainer(path)).Select(Describe);
            }
            else
            {
                throw StandInNetwork.Error(402, "Unknown browse flag " + browseFlag);
            }
            Page(entries.ToList(), start, count, out result, out returned, out total);
        }

        /// <summary>
        /// Matches the container's descendants whose property contains the text, ignoring case.
        /// </summary>
        public void Search(string containerId, string criteria, uint start, uint count, out string result, out uint returned, out uint total)
        {
            string path = RequireContainer(PathOf(containerId));
            Match match = Criteria.Match(criteria ?? "");
            if (!match.Success)
            {
                throw StandInNetwork.Error(708, "Unsupported search criteria: " + criteria);
            }
            string[] property = match.Groups[1].Value.Split(':');
            XName name = (property[0] == "dc" ? Dc : Upnp) + property[1];
            string text = Regex.Replace(match.Groups[2].Value, @"\\(.)", "$1");
            List<XElement> found = Descendants(path).Select(Describe)
                .Where(e => e.Elements(name).Any(p => p.Value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();
            Page(found, start, count, out result, out returned, out total);
        }

        public override byte[] Get(string path, out string contentType)
        {
            byte[] body = base.Get(path, out contentType);
            if (body == null && path.StartsWith("/media/"))
            {
                try
                {
                    string id = "0/" + string.Join("/", path.Substring(7).Split('/').Select(Uri.UnescapeDataString));
                    string file = PathOf(id);
                    if (File.Exists(file))
                    {
                        contentType = MimeTypes[Path.GetExtension(file)];
                        body = File.ReadAllBytes(file);
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
            }
            return body;
        }

        private static void Page(List<XElement> entries, uint start, uint count, out string result, out uint returned, out uint total)
        {
            List<XElement> page = entries.Skip((int)start).Take(count == 0 ? int.MaxValue : (int)count).ToList();
            result = new XElement(Didl + "DIDL-Lite",
                new XAttribute(XNamespace.Xmlns + "dc", Dc),
                new XAttribute(XNamespace.Xmlns + "upnp", Upnp),
                page).ToString(SaveOptions.DisableFormatting);
            returned = (uint)page.Count;
            total = (uint)entries.Count;
        }

        private static IEnumerable<string> Children(string folder)
        {
            return Directory.GetDirectories(folder)
                .Concat(Directory.GetFiles(folder).Where(f => MimeTypes.ContainsKey(Path.GetExtension(f))))
                .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> Descendants(string folder)
        {
            foreach (string child in Children(folder))
            {
                yield return child;
                if (Directory.Exists(child))
                {
                    foreach (string descendant in Descendants(child))
                    {
                        yield return descendant;
                    }
                }
            }
        }

        private XElement Describe(string path)
        {
            bool isRoot = path == root;
            bool isFolder = Directory.Exists(path);
            string title = isRoot ? new DirectoryInfo(root).Name : Path.GetFileName(path);
            var entry = new XElement(Didl + (isFolder ? "container" : "item"),
                new XAttribute("id", IdOf(path)),
                new XAttribute("parentID", isRoot ? "-1" : IdOf(Path.GetDirectoryName(path))),
                new XAttribute("restricted", "1"));
            if (isFolder)
            {
                entry.Add(new XElement(Dc + "title", title),
                          new XElement(Upnp + "class", "object.container.storageFolder"),
                          ArtOf(path));
                return entry;
            }

            string mime = MimeTypes[Path.GetExtension(path)];
            string url = UrlOf(path);
            string kind = mime.Substring(0, mime.IndexOf('/'));
            var res = new XElement(Didl + "res", url,
                new XAttribute("protocolInfo", "http-get:*:" + mime + ":*"),
                new XAttribute("size", new FileInfo(path).Length));
            title = Path.GetFileNameWithoutExtension(path);
            string album = Path.GetFileName(Path.GetDirectoryName(path));
            string[] artists = new string[0];
            TimeSpan duration = TimeSpan.Zero;
            if (kind != "image")
            {
                try
                {
                    using (TagLib.File media = TagLib.File.Create(path))
                    {
                        duration = media.Properties.Duration;
                        title = string.IsNullOrEmpty(media.Tag.Title) ? title : media.Tag.Title;
                        album = string.IsNullOrEmpty(media.Tag.Album) ? album : media.Tag.Album;
                        artists = media.Tag.Performers;
                    }
                }
                catch (TagLib.UnsupportedFormatException)
                {
                }
                catch (TagLib.CorruptFileException)
                {
                }
                catch (IOException)
                {
                }
            }
            if (duration > TimeSpan.Zero)
            {
                res.Add(new XAttribute("duration", string.Format("{0}.{1:D3}", StandInRenderer.Format(duration), duration.Milliseconds)));
            }
            entry.Add(new XElement(Dc + "title", title),
                      new XElement(Upnp + "class", kind == "audio" ? "object.item.audioItem.musicTrack" : kind == "image" ? "object.item.imageItem.photo" : "object.item.videoItem"),
                      new XElement(Upnp + "album", album),
                      artists.Select(artist => new XElement(Upnp + "artist", artist)),
                      kind == "image" ? new XElement(Upnp + "albumArtURI", url) : kind == "audio" ? ArtOf(Path.GetDirectoryName(path)) : null,
                      res);
            return entry;
        }

        /// <summary>
        /// The upnp:albumArtURI of the folder's first picture, or null where it holds none.
        /// </summary>
        private XElement ArtOf(string folder)
        {
            string picture = Children(folder).FirstOrDefault(f => MimeTypes.ContainsKey(Path.GetExtension(f))
                && MimeTypes[Path.GetExtension(f)].StartsWith("image/") && File.Exists(f));
            return picture == null ? null : new XElement(Upnp + "albumArtURI", UrlOf(picture));
        }

        private string UrlOf(string file)
        {
            return StandInNetwork.BaseUrl + "media/" + string.Join("/", IdOf(file).Substring(2).Split('/').Select(Uri.EscapeDataString));
        }

        private string IdOf(string path)
        {
            return path == root ? "0" : "0/" + path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>
        /// The folder or media file an object id names; an unknown id throws COMException.
        /// </summary>
        private string PathOf(string objectId)
        {
            if (objectId == "0")
            {
                return root;
            }
            string[] segments = (objectId ?? "").StartsWith("0/") ? objectId.Substring(2).Split('/') : new string[0];
            if (segments.Length > 0 && segments.All(s => s.Length > 0 && s != "." && s != ".." && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0))
            {
                string path = Path.Combine(root, Path.Combine(segments));
                if (Directory.Exists(path) || (File.Exists(path) && MimeTypes.ContainsKey(Path.GetExtension(path))))
                {
                    return path;
                }
            }
            throw StandInNetwork.Error(701, "No such object: " + objectId);
        }

        private static string RequireContainer(string path)
        {
            if (!Directory.Exists(path))
            {
                throw StandInNetwork.Error(710, "No such container");
            }
            return path;
        }
    }
}

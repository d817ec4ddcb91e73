// Stand-in for the UPnP AV toolkit's DIDL-Lite objects (UPNPAVTOOLKITlib.IUPnPObject and
// UPnPObjectCollectionClass): parses the DIDL-Lite text that servers return.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using StandIn;

namespace UPNPAVTOOLKITlib
{
    public interface IUPnPObject
    {
        string Title { get; }
        bool Container { get; }
        string Id { get; }
        string Class { get; }
        string GetPropertyString(string name, int index);
        int GetPropertyLong(string name, int index);
    }

    public interface IUPnPObjectCollection : IEnumerable
    {
        void Init(string didl);
    }

    public class UPnPObjectCollectionClass : IUPnPObjectCollection
    {
        private List<IUPnPObject> objects = new List<IUPnPObject>();

        /// <summary>
        /// Text that is not a DIDL-Lite document throws COMException, as the toolkit does.
        /// </summary>
        public void Init(string didl)
        {
            XDocument document;
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(new StringReader(didl ?? ""), settings))
                {
                    document = XDocument.Load(reader);
                }
            }
            catch (XmlException e)
            {
                throw StandInNetwork.Error("Not DIDL-Lite: " + e.Message);
            }
            if (document.Root.Name.LocalName != "DIDL-Lite")
            {
                throw StandInNetwork.Error("Not DIDL-Lite: " + document.Root.Name);
            }
            objects = document.Root.Elements()
                .Where(e => e.Name.LocalName == "item" || e.Name.LocalName == "container")
                .Select(e => (IUPnPObject)new UPnPObject(e))
                .ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    internal class UPnPObject : IUPnPObject
    {
        private readonly XElement element;

        public UPnPObject(XElement element)
        {
            this.element = element;
        }

        public string Title { get { return GetPropertyString("dc:title", 0); } }

        public bool Container { get { return element.Name.LocalName == "container"; } }

        public string Id { get { return (string)element.Attribute("id") ?? ""; } }

        public string Class { get { return GetPropertyString("upnp:class", 0); } }

        /// <summary>
        /// name is a prefixed element name ("dc:title", "res") or "element@attribute"; the value of
        /// the index-th such element, or "" when there is none.
        /// </summary>
        public string GetPropertyString(string name, int index)
        {
            string attribute = null;
            int at = name.IndexOf('@');
            if (at >= 0)
            {
                attribute = name.Substring(at + 1);
                name = name.Substring(0, at);
            }

            XNamespace ns = element.GetDefaultNamespace();
            int colon = name.IndexOf(':');
            if (colon >= 0)
            {
                ns = element.GetNamespaceOfPrefix(name.Substring(0, colon));
                name = name.Substring(colon + 1);
            }
            XElement property = ns == null || index < 0 ? null : element.Elements(ns + name).ElementAtOrDefault(index);
            if (property == null)
            {
                return "";
            }
            if (attribute == null)
            {
                return property.Value;
            }
            return (string)property.Attribute(attribute) ?? "";
        }

        public int GetPropertyLong(string name, int index)
        {
            int value;
            return int.TryParse(GetPropertyString(name, index), out value) ? value : 0;
        }
    }
}

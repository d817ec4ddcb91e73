/*
 * Three settable strings, model name, model number and icon, with no behavior of their own.
 */
using System.Xml.Serialization;

namespace MediaController
{
    public class RendererMap
    {
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string Icon { get; set; }
    }
}

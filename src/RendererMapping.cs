/*
 * Maps a renderer's model name and number to an icon, loading its rules once in the constructor
 * from an XML resource packed into the application. A Renderers element's defaultIcon attribute
 * replaces the built-in fallback icon. Each Renderer element adds a rule with wildcard patterns
 * for model name and number plus an icon URI. GetImage tries the rules in document order and
 * builds a bitmap for the first rule where both patterns match, else it returns the default image.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Text.RegularExpressions;



namespace MediaController
{
    public class RendererMapping
    {
        private BitmapImage defaultImage = null;
        /// <summary>
        /// Kept in XML document order, which sets precedence in GetImage.
        /// </summary>
        private List<RendererMap> Mappings  = new List<RendererMap>();

        public RendererMapping()
        {
            LoadSettings();

        }

        private void LoadSettings()
        {
       
            XmlReader xr = null;

            // Set before parsing, so a file with no Renderers element still leaves a fallback
            // icon.
            defaultImage = new BitmapImage(new Uri("pack://application:,,,/Resources/TV_Icon.png"));

          
            try
            {
                var item = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/RendererMapping.xml"));
                // A null XmlResolver stops the reader from resolving external entities or DTDs.
                xr = new XmlTextReader(item.Stream) { XmlResolver = null };

                while (xr.Read())
                {

                    if (xr.NodeType == XmlNodeType.Element)
                    {
                        switch (xr.Name)
                        {
                            case "Renderers":
                                defaultImage = new BitmapImage(new Uri(xr.GetAttribute("defaultIcon")));
                                break;

                            case "Renderer":
                                RendererMap map = new RendererMap();
                                map.ModelName = xr.GetAttribute("modelName");
                                map.ModelNumber = xr.GetAttribute("modelNumber");
                                map.Icon = xr.GetAttribute("icon");
                                this.Mappings.Add(map);
                                break;
                        }


                    }
                }
            }
            finally
            {
                // The reader is closed even when parsing throws, but the exception still escapes
                // the constructor.
                if (xr != null)
                {
                    xr.Close();
                }
            }

        }

        public BitmapImage GetImage(string modelName, string modelNumber)
        {

            // Rules are narrowed by model name first, then checked by model number. An empty list
            // or no match falls through to the default image.
            var Maps = Mappings.FindAll(rm => MatchString(modelName, rm.ModelName));

            foreach (var item in Maps)
            {
                
                if (MatchString(modelNumber,item.ModelNumber) )
                {
                    return new BitmapImage(new Uri(item.Icon));
                    
                }
                
            }

            return defaultImage;

        }

        /// <summary>
        /// Turns a glob-like pattern into a case-insensitive regex: * becomes .* and ? becomes one
        /// character, while backslashes and parentheses are escaped. Other regex characters such as
        /// . or + keep their regex meaning. The regex is unanchored, so "ZP?0" becomes "ZP.0" and
        /// matches anywhere, as in "Sonos ZP90".
        /// </summary>
        private bool MatchString(string s, string pattern)
        {

            // Backslashes are doubled first so the escape backslashes added by the next two lines
            // are not doubled again.
            pattern = pattern.Replace("\\", "\\\\"); 
            pattern = pattern.Replace("(", "\\(");
            pattern = pattern.Replace(")", "\\)");
            pattern = pattern.Replace("*", ".*");
            pattern = pattern.Replace("?", ".");
          
            if (Regex.IsMatch(s, pattern, RegexOptions.IgnoreCase))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}

/*
 * Process-wide static store of texts keyed by protocol, blot, text id and language. Parse fills it
 * from XML through SetText, and GetText looks entries up, returning null for unknown keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Galtevik.Model
{
    class TextTable
    {
        private static Dictionary<string, string> _dict = new Dictionary<string, string>();

        public static string GetText(string protocol_, string blot_, string id_, string lang_)
        {
            // Joining the parts with "\0" keeps them apart, so ("A", "BC") and ("AB", "C") give
            // different keys.
            string key = protocol_ + "\0" + blot_ + "\0" + id_ + "\0" + lang_;
            if (_dict.Keys.Contains(key))
            {
                return _dict[key];
            }
            else
            {
                return null;
            }
        }

        public static void SetText(string protocol_, string blot_, string id_, string lang_, string text_)
        {
            string key = protocol_ + "\0" + blot_ + "\0" + id_ + "\0" + lang_;
            // Overwrites any existing entry, so parsing the same blot again replaces its earlier
            // texts.
            _dict[key] = text_;
        }

        public static void Parse( string xml_ )
        {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml_);

                foreach (XmlNode node in doc.SelectNodes("test_line_clinical_diagnostics/immunoblot/blots/blot"))
                {
                    // Each blot needs name and protocol attributes, and each text needs id and
                    // lang attributes; a missing one throws when .Value is read. The protocol
                    // attribute becomes the first key part.
                    string name = node.Attributes["name"].Value;
                    string type = node.Attributes["protocol"].Value;
                    foreach (XmlNode text_node in node.SelectNodes("texts/text"))
                    {
                        string id = text_node.Attributes["id"].Value;
                        string lang = text_node.Attributes["lang"].Value;
                        string val = text_node.InnerText;
                        SetText(type, name, id, lang, val);
                    }
                }
        }
    }
}

/*
 * Tracks, for each (protocol, blot name) pair, a version and a file name, kept separately for blot
 * definitions and for text files. ParseBlotXml and ParseTextXml read the pair and the version from
 * an XML document; the setters then record them, and the getters report whether a pair is known.
 * Tuple keys compare by value, so any equal pair of strings finds the same entry. Key enumeration
 * returns copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Galtevik.Model
{
    class XMLVersionTable
    {
        private Dictionary<Tuple<string, string>, Tuple<Version, string>> _blotVersions = new Dictionary<Tuple<string,string>,Tuple<Version,string>>();
        private Dictionary<Tuple<string, string>, Tuple<Version, string>> _textVersions = new Dictionary<Tuple<string, string>, Tuple<Version, string>>();

        /// <summary>
        /// Reads only the first blot node on the path. The version attribute is parsed by
        /// System.Version, for example "1.2", and an invalid format throws.
        /// </summary>
        public void ParseBlotXml(string xml_, out string type_, out string name_, out Version version_)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml_);

            XmlNode node = doc.SelectSingleNode("test_line_clinical_diagnostics/immunoblot/blots/blot");

            type_ = node.Attributes["protocol"].Value;
            name_ = node.Attributes["name"].Value;
            version_ = new Version(node.Attributes["version"].Value);
        }

        /// <summary>
        /// Same lookup as ParseBlotXml, but the version comes from the child texts element, not
        /// from the blot element itself.
        /// </summary>
        public void ParseTextXml(string xml_, out string type_, out string name_, out Version version_)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml_);

            XmlNode node = doc.SelectSingleNode("test_line_clinical_diagnostics/immunoblot/blots/blot");

            type_ = node.Attributes["protocol"].Value;
            name_ = node.Attributes["name"].Value;

            XmlNode text_node = node.SelectSingleNode("texts");
            version_ = new Version(text_node.Attributes["version"].Value);
        }

        public void SetBlotVersionAndFile( string type_, string name_, Version version_, string filename_ )
        {
            // Overwrites any existing entry, so the last call for a pair wins.
            _blotVersions[Tuple.Create(type_, name_)] = Tuple.Create(version_, filename_);
        }

        public bool GetBlotVersionAndFile(string type_, string name_, out Version version_, out string filename_)
        {
            // On a miss both outputs are set to null and the method returns false.
            if (_blotVersions.Keys.Contains(Tuple.Create(type_, name_)))
            {
                version_ = _blotVersions[Tuple.Create(type_, name_)].Item1;
                filename_ = _blotVersions[Tuple.Create(type_, name_)].Item2;
                return true;
            }
            else
            {
                version_ = null;
                filename_ = null;
                return false;
            }
        }

        public void SetTextVersionAndFile(string type_, string name_, Version version_, string filename_)
        {
            _textVersions[Tuple.Create(type_, name_)] = Tuple.Create(version_, filename_);
        }

        public bool GetTextVersionAndFile(string type_, string name_, out Version version_, out string filename_)
        {
            if (_textVersions.Keys.Contains(Tuple.Create(type_, name_)))
            {
                version_ = _textVersions[Tuple.Create(type_, name_)].Item1;
                filename_ = _textVersions[Tuple.Create(type_, name_)].Item2;
                return true;
            }
            else
            {
                version_ = null;
                filename_ = null;
                return false;
            }
        }

        /// <summary>
        /// Returns a snapshot list, so callers may add or remove entries while iterating over it.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetBlotKeys()
        {
            /* Prevod slovniku na IEnumerable - klic je vraceny. 
             * V puvodni verzi se vracel Values.Keys a pri mazani slovniku pak hazelo vyjimku
             * Odstraneno pro komfort programatora pri zmene kodu aktualizace. 
             * nove slovniky - nova aktualizace
             */
            return new List<Tuple<string, string>>(_blotVersions.Keys);
        }
        /// <summary>
        /// Same snapshot behaviour as GetBlotKeys, but for the text-file entries.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetTextKeys()
        {
            return new List<Tuple<string, string>>(_textVersions.Keys);
        }
    }
}

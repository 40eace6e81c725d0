/*
 * Reads blot configuration XML and fills Codes with export codes, keyed by each blot's protocol
 * and name attributes. For every blot it stores one protocol-level code and one code per test, and
 * getCode lets each code come from either an attribute or a child element. Parsing again adds to
 * the existing dictionary, and a repeated protocol/name pair replaces the earlier entry.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Galtevik.Model
{
    class LISCodesTable
    {
        public Dictionary<Tuple<string, string>, ProtocolLISCodes> Codes { get; set; }

        public LISCodesTable()
        {
            Codes = new Dictionary<Tuple<string, string>, ProtocolLISCodes>();
        }

        public void ParseBlotXml(string xml_)
        {
            var xd = new XmlDocument();
            xd.LoadXml(xml_);

            var protonodes = xd.SelectNodes("test_line_clinical_diagnostics/immunoblot/blots/blot");
            foreach (XmlNode node in protonodes)
            {
                // Both attributes must be present: a missing one makes the indexer return null,
                // and reading Value then throws.
                var protocolType = node.Attributes["protocol"].Value;
                var protocolName = node.Attributes["name"].Value;

                var entry = new ProtocolLISCodes();

                entry.ProtocolCode = getCode(node, "LISCode");

                var testnodes = node.SelectNodes("tests/test");
                foreach (XmlNode tnode in testnodes)
                {
                    var testName = tnode.Attributes["name"].Value;
                    // If a test name repeats within one blot, the last code wins.
                    entry.TestCodes[testName] = getCode(tnode, "LISCode");
                }

                Codes[Tuple.Create(protocolType, protocolName)] = entry;
            }
        }

        /// <summary>
        /// An attribute takes priority over a child element of the same name. With neither present,
        /// the code is an empty string, never null.
        /// </summary>
        string getCode(XmlNode node_, string codeName)
        {
            string value = node_.Attributes[codeName] != null ? node_.Attributes[codeName].Value : null;
            if (value == null)
            {
                var child = node_.SelectSingleNode(codeName);
                if (child != null)
                    value = child.InnerText;
            }
            if (value == null)
            {
                value = "";
            }
            return value;
        }
    }
}

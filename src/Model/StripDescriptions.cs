/*
 * Holds a text description for each strip, keyed by strip number, and tracks in Synch whether the
 * collection matches the last loaded or saved XML file. The constructor subscribes to the
 * messenger's "GStrip description changed" message, and a differing description moves Synch to
 * Dirty. LoadXml, SaveXml and Reset bring Synch back to Synchronized. The file has a root
 * descriptions element with description children, each holding id and description attributes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows;
using Galtevik.View;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Windows.Input;
using MvvmFoundation.Wpf;
using System.Xml;

namespace Galtevik.Model
{
    /// <summary>
    /// Popis kazdeho stripu, typicky ID vzorku
    /// </summary>
    class StripDescriptions
    {
        /// <summary>
        /// Popis jednotlivych stripu. Klic je cislo stripu
        /// </summary>
        private Dictionary<int, string> _descriptions;

        /// <summary>
        /// Stav synchronizace popisu stripu
        /// </summary>
        public DescriptionSynchState Synch { get; private set; }

        /// <summary>
        /// Popis jednotlivych stripu. Klic je cislo stripu
        /// </summary>
        public Dictionary<int, string> Descriptions
        {
            // Created on first access, so the getter never returns null.
            get
            {
                if (_descriptions == null)
                {
                    _descriptions = new Dictionary<int, string>();
                }
                return _descriptions;
            }
        }

        /// <summary>
        /// Implicitni konstruktor
        /// </summary>
        public StripDescriptions()
        {
            // A new, empty set counts as synchronized.
            Synch = DescriptionSynchState.Synchronized;
            // Registering here ties every instance to the shared messenger, and UpdateDescription
            // receives the GStrip carried by each matching message.
            App.Messenger.Register<GStrip>("GStrip description changed", UpdateDescription);
        }

        /// <summary>
        /// Zmena popisu stripu
        /// </summary>
        /// <param name="gstrip"></param>
        private void UpdateDescription(GStrip gstrip)
        {
            // A null strip is ignored. A description equal to the stored one leaves Synch
            // unchanged, so only a real change or a new strip number marks the set Dirty.
            if (gstrip != null)
            {
                if (!Descriptions.ContainsKey(gstrip.StripNumber) || Descriptions[gstrip.StripNumber] != gstrip.Description)
                {
                    Descriptions[gstrip.StripNumber] = gstrip.Description;
                    Synch = DescriptionSynchState.Dirty;
                }
            }
        }

        /// <summary>
        /// Nacteni popisu z XML souboru
        /// </summary>
        /// <param name="path"></param>
        public void LoadXml(string path)
        {
            // With XmlResolver set to null the reader does not fetch external resources referenced
            // by the file.
            using (XmlReader reader = new XmlTextReader(path) { XmlResolver = null })
            {
                // Clearing happens before parsing, so a file that fails to load leaves the
                // collection empty and Synch unchanged.
                Descriptions.Clear();
                XDocument xdoc = XDocument.Load(reader);
                foreach (var xelement in xdoc.Element("descriptions").Elements("description"))
                {
                    // The explicit cast to int throws when id is missing or not a number, while a
                    // missing description attribute becomes null. A repeated id overwrites the
                    // earlier entry.
                    Descriptions[(int)xelement.Attribute("id")] = (string)xelement.Attribute("description");
                }
                Synch = DescriptionSynchState.Synchronized;
            }
        }

        /// <summary>
        /// Ulozeni popisu do XML souboru
        /// </summary>
        /// <param name="path"></param>
        public void SaveXml(string path)
        {
            // Output is indented UTF-16, and CloseOutput makes disposing the writer close the
            // file.
            XmlWriterSettings settings = new XmlWriterSettings()
                { CloseOutput = true, Encoding = Encoding.Unicode, Indent = true };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("descriptions");
                foreach (var elem in Descriptions)
                {
                    //rodic element
                    writer.WriteStartElement("description");
                    writer.WriteAttributeString("id", elem.Key.ToString());
                    writer.WriteAttributeString("description", elem.Value);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            // Set only after the writer is disposed, so a failed write keeps the previous state.
            Synch = DescriptionSynchState.Synchronized;
        }

        /// <summary>
        /// Vyprazdni kolekci popisu
        /// </summary>
        public void Reset()
        {
            Descriptions.Clear();
            Synch = DescriptionSynchState.Synchronized;
        }
    }
}

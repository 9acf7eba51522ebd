// Ersatz für die OneNote-Desktop-App (COM), die hier nicht läuft: hält die Notizbuchstruktur im
// Speicher, im XML-Schema von OneNote 2013, und beantwortet die Aufrufe, die OneNoteZugriff macht.
// Nur für die Tests; sie geben ihn OneNoteZugriff.On, das unter Windows Verbinden füllt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace MelneTro.Ersatz
{
    public class OneNoteErsatz : IOneNote
    {
        public readonly XmlDocument Baum = new XmlDocument();
        /// <summary>Der zuletzt gesendete Inhalt jeder Seite, nach ihrer ID.</summary>
        public readonly Dictionary<string, XmlDocument> Inhalte = new Dictionary<string, XmlDocument>();
        /// <summary>Die ID, die NavigateTo zuletzt bekam.</summary>
        public string Gezeigt;

        public OneNoteErsatz(string hierarchie) { Baum.LoadXml(hierarchie); }

        private XmlElement Knoten(string id)
        {
            var k = Baum.SelectNodes("//*[@ID]").Cast<XmlElement>().FirstOrDefault(e => e.GetAttribute("ID") == id);
            // OneNote answers an unknown ID with hrObjectDoesNotExist.
            if (k == null) throw new COMException("Das Objekt gibt es nicht: " + id, unchecked((int)0x80042014));
            return k;
        }

        private IEnumerable<XmlElement> Seiten(XmlNode unter)
        {
            return unter.SelectNodes(".//*[local-name()='Page']").Cast<XmlElement>().ToList();
        }

        public void GetHierarchy(string startNodeId, int scope, out string xml, int schema)
        {
            var k = (startNodeId == "" ? Baum.DocumentElement : Knoten(startNodeId)).CloneNode(true);
            // Scope 4 (hsPages) reaches down to the pages; the scopes above it stop at the sections.
            if (scope < 4)
                foreach (var p in Seiten(k)) p.ParentNode.RemoveChild(p);
            xml = k.OuterXml;
        }

        public void CreateNewPage(string sectionId, out string pageId, int newPageStyle)
        {
            var abschnitt = Knoten(sectionId);
            var seite = Baum.CreateElement("one", "Page", OneNoteZugriff.NS);
            pageId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}{1}{B0}";
            seite.SetAttribute("ID", pageId);
            seite.SetAttribute("name", "");
            seite.SetAttribute("pageLevel", "1");
            abschnitt.AppendChild(seite);
        }

        public void UpdatePageContent(string pageXml, DateTime expectedLastModified, int schema, bool force)
        {
            var inhalt = new XmlDocument();
            inhalt.LoadXml(pageXml);
            var id = inhalt.DocumentElement.GetAttribute("ID");
            // The page's name is the text of its title.
            var titel = inhalt.SelectSingleNode("//*[local-name()='Title']");
            if (titel != null) Knoten(id).SetAttribute("name", titel.InnerText);
            Inhalte[id] = inhalt;
        }

        public void UpdateHierarchy(string xml, int schema)
        {
            var neu = new XmlDocument();
            neu.LoadXml(xml);
            // Each section sent takes the order and level of its pages from the XML.
            foreach (XmlElement s in neu.SelectNodes("//*[local-name()='Section']"))
            {
                var abschnitt = Knoten(s.GetAttribute("ID"));
                foreach (var p in Seiten(s))
                {
                    var seite = Knoten(p.GetAttribute("ID"));
                    if (p.HasAttribute("pageLevel")) seite.SetAttribute("pageLevel", p.GetAttribute("pageLevel"));
                    abschnitt.AppendChild(seite);
                }
            }
        }

        public void NavigateTo(string hierarchyObjectId, string objectId, bool newWindow) { Gezeigt = hierarchyObjectId; }

        // Nicht gerufen; nur die Plätze der Schnittstelle.
        public void OpenHierarchy() { throw new NotSupportedException(); }
        public void DeleteHierarchy() { throw new NotSupportedException(); }
        public void CloseNotebook() { throw new NotSupportedException(); }
        public void GetHierarchyParent() { throw new NotSupportedException(); }
        public void GetPageContent() { throw new NotSupportedException(); }
        public void GetBinaryPageContent() { throw new NotSupportedException(); }
        public void DeletePageContent() { throw new NotSupportedException(); }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace MelneTro
{
    /// <summary>Erwartbarer Hindernisfall – die Meldung geht unverändert an den Benutzer.</summary>
    public class Hinweis : Exception
    {
        public Hinweis(string text) : base(text) { }
    }

    /// <summary>Eine OneNote-Seite mit der Ebene, auf der sie im Abschnitt liegt.</summary>
    public class Seite
    {
        public string Id;
        public string Name;
        public int Ebene;
    }

    public class OneNoteZugriff
    {
        public const string NS = "http://schemas.microsoft.com/office/onenote/2013/onenote";
        public const string Trenner = " › ";

        private const int Schema2013 = 2;

        public IOneNote On;
        public XmlDocument Baum;
        public XmlNamespaceManager BaumNs;
        public Dictionary<string, string> Abschnitte = new Dictionary<string, string>();
        public static readonly StringComparer Vergleich =
            StringComparer.Create(CultureInfo.InvariantCulture, true);

        public static OneNoteZugriff Verbinden()
        {
            Type t = Type.GetTypeFromProgID("OneNote.Application");
            if (t == null)
                throw new Hinweis("OneNote für Windows wurde nicht gefunden.\n\n" +
                    "Das Programm braucht die Desktop-App OneNote aus Microsoft 365 oder Office – nicht " +
                    "OneNote im Browser und nicht die alte App „OneNote für Windows 10“.");

            object o;
            try { o = Activator.CreateInstance(t); }
            catch (COMException e)
            {
                throw new Hinweis("OneNote ließ sich nicht starten (Code 0x" + e.ErrorCode.ToString("X8") + ").\n\n" +
                    "Bitte OneNote einmal von Hand öffnen, eventuelle Fragen beim Start beantworten und das Programm dann erneut starten.");
            }

            IOneNote on = o as IOneNote;
            if (on == null)
                throw new Hinweis("Diese OneNote-Version wird nicht unterstützt. Nötig ist OneNote aus Microsoft 365 oder Office 2013 und neuer.");

            return new OneNoteZugriff { On = on };
        }

        public static string A(XmlNode n, string name)
        {
            // Returns "" for a missing attribute or for a node without attributes, such as the
            // document node.
            XmlAttribute a = n.Attributes == null ? null : n.Attributes[name];
            return (a != null) ? a.Value : "";
        }

        // ---------------------------------------------------------------- die Notizbuchstruktur
        private XmlDocument Hierarchie(string start, int tiefe, out XmlNamespaceManager ns)
        {
            string xml;
            On.GetHierarchy(start, tiefe, out xml, Schema2013);
            XmlDocument d = new XmlDocument();
            d.LoadXml(xml);
            ns = new XmlNamespaceManager(d.NameTable);
            ns.AddNamespace("one", NS);
            return d;
        }

        /// <summary>
        /// Jeder Abschnitt unter seinem Pfad. Abschnitte im Papierkorb werden übergangen.
        /// </summary>
        public void AbschnitteLesen()
        {
            Baum = Hierarchie("", 3, out BaumNs);
            Abschnitte.Clear();
            foreach (XmlNode s in Baum.SelectNodes("//one:Section", BaumNs))
            {
                // The parent is checked as well, because sections inside the recycle-bin group may
                // not carry the flag themselves.
                if (A(s, "isInRecycleBin") == "true" || A(s.ParentNode, "isRecycleBin") == "true")
                    continue;
                // If two sections have the same path, the later one overwrites the earlier.
                Abschnitte[PfadVon(s)] = A(s, "ID");
            }
        }

        public static string PfadVon(XmlNode k)
        {
            List<string> t = new List<string>();
            // Walks up to the Notebooks root and skips nameless nodes, which gives paths like
            // "Mathe › Klasse 5".
            while (k != null && k.LocalName != "Notebooks")
            {
                string n = A(k, "name");
                if (n != "") t.Insert(0, n);
                k = k.ParentNode;
            }
            return string.Join(Trenner, t.ToArray());
        }

        public List<Seite> SeitenVon(string abschnittId)
        {
            XmlNamespaceManager ns;
            XmlDocument d = Hierarchie(abschnittId, 4, out ns);
            List<Seite> l = new List<Seite>();
            foreach (XmlNode p in d.SelectNodes("//one:Page", ns))
                l.Add(new Seite { Id = A(p, "ID"), Name = A(p, "name"), Ebene = Zahl(A(p, "pageLevel"), 1) });
            return l;
        }

        private static int Zahl(string s, int standard)
        {
            int i;
            return int.TryParse(s, out i) ? i : standard;
        }

        // --------------------------------------- Stichwort und Anlage: Namensvergleich
        public static string NormName(string t)
        {
            // Compares case-insensitively and ignores everything except letters and digits, so
            // "Bruch-Rechnung 1" becomes "bruchrechnung1".
            return Regex.Replace((t ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}]", "");
        }

        /// <summary>
        /// Die Oberseite zum Stichwort – bewusst nur die der ersten Ebene, denn die gleiche Bezeichnung
        /// kann als Unterseite x-mal vorkommen; davon muss man zuerst die richtige Hauptseite haben.
        /// Erst Gleichheit, sonst Enthalten.
        /// </summary>
        public static Seite FindeOberseite(List<Seite> seiten, string thema)
        {
            string n = NormName(thema);
            // An empty search term would otherwise match every page through Contains("").
            if (n == "") return null;
            List<Seite> l = seiten.Where(s => s.Ebene == 1).ToList();
            // An exact match wins over a substring match, and the first hit in page order wins
            // within each kind.
            return l.FirstOrDefault(s => NormName(s.Name) == n)
                ?? l.FirstOrDefault(s => NormName(s.Name).Contains(n));
        }

        public static List<Seite> GruppeVon(List<Seite> seiten, string oberId)
        {
            List<Seite> l = new List<Seite>();
            int i = seiten.FindIndex(s => s.Id == oberId);
            if (i < 0) return l;
            // The group is the run of pages right after the top page with a level above 1. It ends
            // at the next level-1 page or the section end, and it is empty if the id is unknown.
            for (i++; i < seiten.Count && seiten[i].Ebene > 1; i++) l.Add(seiten[i]);
            return l;
        }

        // ------------------------------------------- die neue Seite: einmal anlegen, fertig befüllen
        private static string Esc(string t) { return SecurityElement.Escape(t); }
        /// <summary>
        /// Uses the invariant culture so the XML always gets a decimal point, even under a German
        /// locale.
        /// </summary>
        private static string Z(double d) { return d.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Titel, bei Anlage das Original als Dateianhang, und die Bilder in einem Rutsch.
        /// </summary>
        public string NeueSeite(string abschnittId, string titel, string pdf, List<PdfBild> bilder, bool anlage)
        {
            string id;
            On.CreateNewPage(abschnittId, out id, 1);

            StringBuilder x = new StringBuilder();
            x.Append("<?xml version=\"1.0\"?><one:Page xmlns:one=\"" + NS + "\" ID=\"" + Esc(id) + "\">");
            x.Append("<one:QuickStyleDef index=\"0\" name=\"PageTitle\" fontColor=\"automatic\" highlightColor=\"automatic\" font=\"Calibri Light\" fontSize=\"20.0\" spaceBefore=\"0.0\" spaceAfter=\"0.0\"/>");
            x.Append("<one:Title><one:OE quickStyleIndex=\"0\"><one:T>" + Esc(titel) + "</one:T></one:OE></one:Title>");

            // Images are written only when a PDF path is given. With pdf null, the page holds just
            // the title.
            if (pdf != null)
            {
                // Das Original als Anhang oberhalb der Bilder.
                double y = 162.72;               // unter der Anhangzeile
                if (anlage)
                    x.Append("<one:Outline><one:Position x=\"36\" y=\"86.4\"/>" +
                             "<one:OEChildren><one:OE><one:InsertedFile pathSource=\"" + Esc(pdf) +
                             "\" preferredName=\"" + Esc(Path.GetFileName(pdf)) + "\"/></one:OE></one:OEChildren></one:Outline>");
                else
                    y = 86.4;                    // ohne Anhang direkt unter der Titelzeile

                foreach (PdfBild b in bilder)
                {
                    x.Append("<one:Image format=\"png\" backgroundImage=\"true\" isPrintOut=\"true\">" +
                             "<one:Position x=\"36\" y=\"" + Z(y) + "\" z=\"1\"/>" +
                             "<one:Size width=\"" + Z(b.Breite) + "\" height=\"" + Z(b.Hoehe) + "\"/>" +
                             "<one:Data>");
                    // ein Bild als Ganzes
                    x.Append(Convert.ToBase64String(b.Daten));
                    x.Append("</one:Data></one:Image>");
                    // Each image starts 16.32 below the previous one. For example, a first image
                    // at 162.72 with height 792 puts the next one at 971.04.
                    y += b.Hoehe + 16.32;        // Seiten aneinander
                }
            }

            x.Append("</one:Page>");
            // DateTime.MinValue disables the check against the page's last-modified time.
            On.UpdatePageContent(x.ToString(), DateTime.MinValue, Schema2013, false);
            return id;
        }

        // ---------------------------------------- Oberseite zur Hauptseite, Unterseiten alphabetisch
        /// <summary>
        /// Die neuen Seiten hängen eine Ebene unter der Oberseite und werden alphabetisch in deren
        /// Gruppe eingereiht; die neue Reihenfolge geht als ganze Abschnittshierarchie zurück an OneNote.
        /// </summary>
        public void Einordnen(string abschnittId, string oberId, List<string> neueIds)
        {
            XmlNamespaceManager ns;
            XmlDocument d = Hierarchie(abschnittId, 4, out ns);
            XmlElement root = (XmlElement)d.SelectSingleNode("//one:Section", ns);
            List<XmlElement> alle = root.SelectNodes("one:Page", ns).Cast<XmlElement>().ToList();

            // If the top page is missing from the section, nothing is changed and the new pages
            // stay where OneNote put them.
            if (!alle.Any(p => p.GetAttribute("ID") == oberId)) return;

            List<XmlElement> neue = alle.Where(p => neueIds.Contains(p.GetAttribute("ID"))).ToList();
            // The new pages are taken out first so the group scan does not find them in their old
            // place. They are then forced to level 2.
            foreach (XmlElement p in neue) { alle.Remove(p); p.SetAttribute("pageLevel", "2"); }

            // In die Gruppe – alphabetisch.
            foreach (XmlElement neu in neue.OrderBy(p => p.GetAttribute("name"), Vergleich))
            {
                // The top page's index and the end of its group are looked up again on every pass,
                // because each insert shifts the positions after it.
                int o = alle.FindIndex(q => q.GetAttribute("ID") == oberId);
                int ende = o + 1;
                while (ende < alle.Count && Zahl(alle[ende].GetAttribute("pageLevel"), 1) > 1) ende++;

                int ziel = ende;
                // The page goes before the first existing level-2 subpage whose name is greater,
                // so deeper pages stay under their own parent. Since the new pages arrive in
                // ascending order, equal names stay in arrival order behind the older ones.
                for (int i = o + 1; i < ende; i++)
                    if (Zahl(alle[i].GetAttribute("pageLevel"), 1) == 2 &&
                        Vergleich.Compare(alle[i].GetAttribute("name"), neu.GetAttribute("name")) > 0)
                    { ziel = i; break; }

                alle.Insert(ziel, neu);
            }

            // The list is copied first because removing children while iterating the live node
            // list would skip nodes.
            foreach (XmlNode p in root.SelectNodes("one:Page", ns).Cast<XmlNode>().ToList())
                root.RemoveChild(p);
            foreach (XmlElement p in alle) root.AppendChild(p);

            // OneNote takes the page order from the order of the Page elements, so the whole
            // rebuilt section goes back in one call.
            On.UpdateHierarchy(d.OuterXml, Schema2013);
        }

        public void Zeigen(string id) { On.NavigateTo(id, "", false); }
    }

    public class PdfBild
    {
        public byte[] Daten;
        public double Breite, Hoehe;
    }

    /// <summary>
    /// Die COM-Schnittstelle IApplication der OneNote-Desktop-App, von Hand deklariert, weil die
    /// Aufrufe oben ints übergeben, wo die veröffentlichte Interop-Assembly Enums hat. Die
    /// Reihenfolge der Einträge ist die der Schnittstelle; was nicht gerufen wird, hält nur den Platz.
    /// </summary>
    [ComImport, Guid("452AC71A-B655-4967-A208-A4CC39DD7949"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IOneNote
    {
        void GetHierarchy(string startNodeId, int scope, out string xml, int schema);
        void UpdateHierarchy(string xml, int schema);
        void OpenHierarchy();
        void DeleteHierarchy();
        void CreateNewPage(string sectionId, out string pageId, int newPageStyle);
        void CloseNotebook();
        void GetHierarchyParent();
        void GetPageContent();
        void UpdatePageContent(string pageXml, DateTime expectedLastModified, int schema,
            [MarshalAs(UnmanagedType.VariantBool)] bool force);
        void GetBinaryPageContent();
        void DeletePageContent();
        void NavigateTo(string hierarchyObjectId, string objectId,
            [MarshalAs(UnmanagedType.VariantBool)] bool newWindow);
    }
}

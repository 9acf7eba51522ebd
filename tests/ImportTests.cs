using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MelneTro.Ersatz;
using Xunit;

namespace MelneTro.Tests
{
    public class ImportTests
    {
        private static int Anzahl(XmlDocument inhalt, string element)
        {
            return inhalt.GetElementsByTagName(element, OneNoteZugriff.NS).Count;
        }

        [Fact]
        public void DieDateienKommenAlsSeitenUnterDasThema()
        {
            Temp.Profil();
            var ordner = Path.Combine(Temp.Ordner(), "03_Bruchrechnung");
            Directory.CreateDirectory(ordner);
            foreach (var pdf in new[] { "Eins.pdf", "Zwei.pdf" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten", pdf), Path.Combine(ordner, pdf));
            File.WriteAllText(Path.Combine(ordner, "Drei.docx"), "x");
            File.WriteAllText(Path.Combine(ordner, "Kaputt.pdf"), "kein PDF");
            var themen = new List<Thema>();
            ThemenSammler.Hinzufuegen(new[] { ordner }, themen);

            var on = OneNoteZugriffTests.Verbinden("<one:Page ID='p1' name='Vorwort' pageLevel='1'/>");
            var e = Importer.Einfuegen(on, OneNoteZugriffTests.Brueche, themen, true, false, null);

            var seiten = on.SeitenVon("s1");
            Assert.Equal(new[] { "Vorwort", "Bruchrechnung", "Eins", "Zwei" }, seiten.Select(s => s.Name));
            Assert.Equal(new[] { 1, 1, 2, 2 }, seiten.Select(s => s.Ebene));
            Assert.Equal(seiten[1].Id, e.LetzteOberseite);
            var inhalte = ((OneNoteErsatz)on.On).Inhalte;
            Assert.Equal(1, Anzahl(inhalte[seiten[2].Id], "Image"));
            var zwei = inhalte[seiten[3].Id];
            Assert.Equal(2, Anzahl(zwei, "Image"));
            // Die zweite Seite liegt quer: 842 × 595 Punkte, als PNG gerendert.
            var bild = (XmlElement)zwei.GetElementsByTagName("Image", OneNoteZugriff.NS)[1];
            Assert.Equal("842", ((XmlElement)bild.FirstChild.NextSibling).GetAttribute("width"));
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(bild.InnerText), 1, 3));
            var anlage = (XmlElement)zwei.GetElementsByTagName("InsertedFile", OneNoteZugriff.NS)[0];
            Assert.Equal(Path.Combine(ordner, "Zwei.pdf"), anlage.GetAttribute("pathSource"));

            Assert.Equal(2, e.Neu);
            Assert.Equal(2, e.Fehler);
            Assert.Equal(0, e.Vorhanden);
            var protokoll = File.ReadAllLines(Programm.ProtokollSchreiben(e.Protokoll));
            Assert.Equal(e.Protokoll, protokoll);
            Assert.Equal("Ziel: " + OneNoteZugriffTests.Brueche, protokoll[0]);
            Assert.Equal("   ! Drei – übersprungen: Word ist auf diesem Rechner nicht installiert", protokoll[2]);
            Assert.StartsWith("   ! Kaputt – PDF ließ sich nicht lesen", protokoll[4]);

            // Ein zweiter Lauf legt nichts doppelt an.
            e = Importer.Einfuegen(on, OneNoteZugriffTests.Brueche, themen, true, false, null);
            Assert.Equal(4, on.SeitenVon("s1").Count);
            Assert.Equal(0, e.Neu);
            Assert.Equal(2, e.Vorhanden);
        }

        [Fact]
        public void OhneAbschnittZaehlenDieDateienDesThemasAlsFehler()
        {
            var on = OneNoteZugriffTests.Verbinden("");
            // Der Abschnitt wird in OneNote gelöscht, während das Programm offen ist.
            var abschnitt = ((OneNoteErsatz)on.On).Baum.SelectSingleNode("//*[@ID='s1']");
            abschnitt.ParentNode.RemoveChild(abschnitt);
            var themen = new List<Thema>
            {
                new Thema { Name = "Aus", Aktiv = false, Dateien = { "a.pdf" } },
                new Thema { Name = "Zinsen", Dateien = { "b.pdf", "c.pdf" } },
            };

            var e = Importer.Einfuegen(on, OneNoteZugriffTests.Brueche, themen, true, false, null);

            Assert.Equal(2, e.Fehler);
            Assert.Null(e.LetzteOberseite);
            Assert.Equal(2, e.Protokoll.Count);
            Assert.StartsWith("Thema „Zinsen“ – OneNote: ", e.Protokoll[1]);
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using MelneTro.Ersatz;
using Xunit;

namespace MelneTro.Tests
{
    public class OneNoteZugriffTests
    {
        public const string Brueche = "Mathe › Klasse 5 › Brüche";

        /// <summary>
        /// Verbindet mit einem OneNote-Ersatz, wie Hauptfenster es mit OneNote tut, und liest die
        /// Abschnitte. Die Seiten stehen im Abschnitt „Brüche“.
        /// </summary>
        public static OneNoteZugriff Verbinden(string seiten)
        {
            var on = new OneNoteZugriff { On = new OneNoteErsatz(
                "<one:Notebooks xmlns:one='" + OneNoteZugriff.NS + "'><one:Notebook name='Mathe' ID='nb' color='#8AA8E4'>" +
                "<one:SectionGroup name='Klasse 5' ID='g5'><one:Section name='Brüche' ID='s1'>" + seiten + "</one:Section></one:SectionGroup>" +
                "<one:Section name='Allgemein' ID='s2'/>" +
                "<one:SectionGroup name='OneNote_RecycleBin' ID='rb' isRecycleBin='true'>" +
                "<one:Section name='Gelöscht' ID='s3' isInRecycleBin='true'/><one:Section name='Alt' ID='s4'/></one:SectionGroup>" +
                "</one:Notebook></one:Notebooks>") };
            on.AbschnitteLesen();
            return on;
        }

        [Fact]
        public void DieAbschnitteStehenUnterIhremPfadOhnePapierkorb()
        {
            var on = Verbinden("<one:Page ID='p1' name='Vorwort' pageLevel='1'/>");

            Assert.Equal(new Dictionary<string, string> { { Brueche, "s1" }, { "Mathe › Allgemein", "s2" } }, on.Abschnitte);
        }

        private const string Gliederung =
            "<one:Page ID='p0' name='Lose' pageLevel='2'/>" +
            "<one:Page ID='p1' name='Bruchrechnung üben' pageLevel='1'/>" +
            "<one:Page ID='p2' name='Bruch-Rechnung' pageLevel='1'/>" +
            "<one:Page ID='p3' name='Eins' pageLevel='2'/>" +
            "<one:Page ID='p4' name='Zwei' pageLevel='3'/>" +
            "<one:Page ID='p5' name='Zinsen' pageLevel='1'/>" +
            "<one:Page ID='p6' name='Bruchrechnung' pageLevel='2'/>";

        [Fact]
        public void DieVorschauFindetOberseiteUndGruppe()
        {
            var on = Verbinden(Gliederung);
            var seiten = on.SeitenVon(on.Abschnitte[Brueche]);

            var oberseite = OneNoteZugriff.FindeOberseite(seiten, "Bruchrechnung");
            Assert.Equal("p2", oberseite.Id);
            Assert.Equal(new[] { "Eins", "Zwei" }, OneNoteZugriff.GruppeVon(seiten, oberseite.Id).Select(s => s.Name));
        }

        [Theory]
        [InlineData("rechnung", "p1")]          // enthalten: die erste in Seitenfolge
        [InlineData("Eins", null)]              // nur als Unterseite da
        [InlineData(" - ", null)]               // kein Buchstabe, keine Ziffer
        public void FindeOberseiteSuchtNurAufDerErstenEbene(string thema, string id)
        {
            var seiten = Verbinden(Gliederung).SeitenVon("s1");
            var oberseite = OneNoteZugriff.FindeOberseite(seiten, thema);
            Assert.Equal(id, oberseite == null ? null : oberseite.Id);
        }

        [Theory]
        [InlineData("p5", new[] { "p6" })]       // bis zum Ende des Abschnitts
        [InlineData("fehlt", new string[0])]
        public void GruppeVonNimmtDieTieferenSeitenDanach(string oberId, string[] ids)
        {
            var seiten = Verbinden(Gliederung).SeitenVon("s1");
            Assert.Equal(ids, OneNoteZugriff.GruppeVon(seiten, oberId).Select(s => s.Id));
        }

        [Fact]
        public void EinordnenReihtDieNeuenSeitenAlphabetischInDieGruppe()
        {
            var on = Verbinden(
                "<one:Page ID='o' name='Oben' pageLevel='1'/><one:Page ID='b' name='B' pageLevel='2'/>" +
                "<one:Page ID='z' name='Z' pageLevel='3'/><one:Page ID='d' name='D' pageLevel='2'/><one:Page ID='w' name='Weiter' pageLevel='1'/>" +
                "<one:Page ID='n1' name='c' pageLevel='1'/><one:Page ID='n2' name='a' pageLevel='1'/><one:Page ID='n3' name='B' pageLevel='1'/>");
            var neu = new List<string> { "n1", "n2", "n3" };

            // Ohne die Oberseite bleibt alles, wie es ist.
            on.Einordnen("s1", "fehlt", neu);
            Assert.Equal(new[] { "o", "b", "z", "d", "w", "n1", "n2", "n3" }, on.SeitenVon("s1").Select(s => s.Id));

            // Ein gleicher Name kommt hinter die ältere Seite, und die Unterseiten einer Seite der
            // Gruppe bleiben bei ihr.
            on.Einordnen("s1", "o", neu);
            var seiten = on.SeitenVon("s1");
            Assert.Equal(new[] { "o", "n2", "b", "z", "n3", "n1", "d", "w" }, seiten.Select(s => s.Id));
            Assert.Equal(new[] { 1, 2, 2, 3, 2, 2, 2, 1 }, seiten.Select(s => s.Ebene));
        }
    }
}

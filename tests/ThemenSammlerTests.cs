/*
 * Checks that ThemenSammler.Hinzufuegen turns a course folder and its numbered subfolders into
 * topics with their documents. The tree is built in a fresh temp folder, and a second call on the
 * same folder is expected to add nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MelneTro.Tests
{
    public class ThemenSammlerTests
    {
        /// <summary>
        /// Creates the folder if needed and writes one character, because only the file name
        /// matters to the collector.
        /// </summary>
        private static void Datei(string ordner, string name)
        {
            Directory.CreateDirectory(ordner);
            File.WriteAllText(Path.Combine(ordner, name), "x");
        }

        [Fact]
        public void OrdnerWerdenZuThemen()
        {
            var kurs = Path.Combine(Temp.Ordner(), "03_Bruchrechnung");
            Datei(kurs, "A.pdf");
            Datei(kurs, "A.docx");
            Datei(kurs, "B.docx");
            Datei(kurs, "~$B.docx");
            Datei(kurs, "Notizen.txt");
            Datei(Path.Combine(kurs, "12_Zins_rechnen"), "C.pdf");
            Datei(Path.Combine(kurs, "_alt"), "X.pdf");
            Datei(Path.Combine(kurs, ".git"), "Y.pdf");
            Datei(Path.Combine(kurs, "node_modules"), "Z.pdf");

            var themen = new List<Thema>();
            // The expected 3 are A.pdf, B.docx and C.pdf. A.docx shares its name with A.pdf, and
            // the ~$ file, the .txt and everything under _alt, .git and node_modules are expected
            // to be skipped.
            Assert.Equal(3, ThemenSammler.Hinzufuegen(new[] { kurs }, themen));

            // The number prefix is dropped and underscores become spaces: 12_Zins_rechnen becomes
            // Zins rechnen.
            Assert.Equal(new[] { "Bruchrechnung", "Zins rechnen" }, themen.Select(t => t.Name));
            Assert.Equal(new[] { "A.pdf", "B.docx" }, themen[0].Dateien.Select(Path.GetFileName));
            Assert.Equal(new[] { "C.pdf" }, themen[1].Dateien.Select(Path.GetFileName));

            // Re-adding an already known folder returns 0 and must not duplicate topics.
            Assert.Equal(0, ThemenSammler.Hinzufuegen(new[] { kurs }, themen));
            Assert.Equal(2, themen.Count);
        }
    }
}

/*
 * Turns dropped paths into topics. Each folder, searched recursively, that holds PDF or Word files
 * becomes its own topic, and loose files are grouped by their containing folder. Aufnehmen merges
 * files into any topic with the same folder, drops duplicates, keeps the PDF over a Word file with
 * the same base name, and sorts by file name. ThemaName derives the display name from the folder
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MelneTro
{
    /// <summary>Sammelt aus Ordnern und einzelnen Dateien die Themen mit ihren PDF- und Word-Dateien.</summary>
    public static class ThemenSammler
    {
        /// <summary>Der Ordnername ohne vorangestellte Nummern, Unterstriche werden zu Leerzeichen.</summary>
        public static string ThemaName(string ordner)
        {
            var roh = Path.GetFileName(ordner.TrimEnd('\\'));
            // A leading four-digit block followed by an underscore is removed first.
            var name = Regex.Replace(roh, @"^\d{4}_", "");
            // Then a number, an optional letter and at least one separator are removed. For
            // example, "1234_07b_Meine_Notizen" becomes "Meine Notizen", and "03 - Texte" becomes
            // "Texte", while "12Monate" stays as it is because no separator follows.
            name = Regex.Replace(name, @"^\d+[a-z]?[\s_.\-]+", "", RegexOptions.IgnoreCase);
            name = name.Replace('_', ' ').Trim();
            // If stripping leaves nothing, as with "01_", the raw folder name is returned instead.
            return name != "" ? name : roh;
        }

        private static bool Endung(string datei, params string[] endungen)
        {
            var endung = Path.GetExtension(datei);
            // The comparison is ordinal and ignores case, so ".PDF" and ".Docx" both match.
            return endungen.Any(x => string.Equals(endung, x, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IstPdf(string datei) { return Endung(datei, ".pdf"); }

        public static bool IstWord(string datei) { return Endung(datei, ".docx", ".doc"); }

        private static bool Passt(string datei)
        {
            // Matching files whose name starts with "~" are left out.
            return (IstPdf(datei) || IstWord(datei)) && !Path.GetFileName(datei).StartsWith("~");
        }

        /// <summary>Von gleichnamigen Dateien bleibt eine: zuerst die PDF, dann die docx.</summary>
        private static List<string> OhneZwillinge(IEnumerable<string> dateien)
        {
            // Files are grouped by folder plus base name, ignoring case. For example, a.pdf,
            // a.docx and a.doc leave a.pdf, and b.docx with b.doc leaves b.docx; a lone .doc
            // stays.
            return dateien
                .GroupBy(d => Path.Combine(Path.GetDirectoryName(d), Path.GetFileNameWithoutExtension(d)), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.FirstOrDefault(IstPdf) ?? g.FirstOrDefault(d => Endung(d, ".docx")) ?? g.First())
                .ToList();
        }

        /// <summary>Nimmt Ordner samt Unterordnern und einzelne Dateien auf; liefert, wie viele Dateien dazugekommen sind.</summary>
        public static int Hinzufuegen(IEnumerable<string> pfade, List<Thema> themen)
        {
            // The result is the net change in file count. Dropping twins can make it smaller than
            // the number of new files: adding a.pdf to a topic that holds a.docx gives 0.
            var vorher = themen.Sum(t => t.Dateien.Count);
            // Loose files are collected per folder so that each folder is taken in with one
            // Aufnehmen call after the loop.
            var einzeln = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var roh in pfade)
            {
                if (string.IsNullOrWhiteSpace(roh)) continue;
                // Surrounding whitespace and double quotes are removed, as they appear when paths
                // are pasted.
                var pfad = roh.Trim().Trim('"');
                if (Directory.Exists(pfad))
                {
                    // The full path without a trailing backslash is the topic key, so the same
                    // folder given twice merges into one topic. A drive root keeps its backslash,
                    // since "D:" alone means the current folder on D.
                    var voll = Path.GetFullPath(pfad);
                    Ordner(voll == Path.GetPathRoot(voll) ? voll : voll.TrimEnd('\\'), themen, 0);
                }
                else if (File.Exists(pfad) && Passt(pfad))
                {
                    var voll = Path.GetFullPath(pfad);
                    var ordner = Path.GetDirectoryName(voll);
                    // GetDirectoryName yields the same key form as folder topics, with no trailing
                    // backslash except at a drive root, so loose files join an existing folder
                    // topic.
                    if (!einzeln.ContainsKey(ordner)) einzeln[ordner] = new List<string>();
                    einzeln[ordner].Add(voll);
                }
            }
            foreach (var kv in einzeln)
                Aufnehmen(themen, kv.Key, kv.Value);
            return themen.Sum(t => t.Dateien.Count) - vorher;
        }

        private static void Ordner(string ordner, List<Thema> themen, int tiefe)
        {
            // Levels 0 to 15 are scanned, and anything deeper is ignored.
            if (tiefe > 15) return;
            string[] dateien, unterordner;
            try
            {
                dateien = Directory.GetFiles(ordner);
                unterordner = Directory.GetDirectories(ordner);
            }
            catch (UnauthorizedAccessException) { return; }
            catch (IOException) { return; }

            var passende = dateien.Where(Passt).ToList();
            // Only the folder's own files go in here; each subfolder becomes a separate topic
            // rather than being merged into its parent.
            if (passende.Count > 0) Aufnehmen(themen, ordner, passende);

            // Subfolders are visited in name order ignoring case, which sets the order in which
            // their topics are added.
            foreach (var unter in unterordner.OrderBy(x => Path.GetFileName(x), Sortierung))
            {
                if (!Ueberspringen.IsMatch(Path.GetFileName(unter)))
                    Ordner(unter, themen, tiefe + 1);
            }
        }

        private static void Aufnehmen(List<Thema> themen, string ordner, List<string> dateien)
        {
            // The folder is matched ordinally ignoring case, so the same folder given again merges
            // into its existing topic.
            var thema = themen.FirstOrDefault(x => string.Equals(x.Ordner, ordner, StringComparison.OrdinalIgnoreCase));
            if (thema == null)
            {
                var name = ThemaName(ordner);
                // Vorschlag and Name start out equal, both being the derived name.
                thema = new Thema { Ordner = ordner, Vorschlag = name, Name = name };
                themen.Add(thema);
            }
            foreach (var datei in dateien)
            {
                if (!thema.Dateien.Contains(datei, StringComparer.OrdinalIgnoreCase))
                    thema.Dateien.Add(datei);
            }
            // OhneZwillinge returns a new list, so any earlier reference to Dateien no longer sees
            // changes.
            thema.Dateien = OhneZwillinge(thema.Dateien);
            thema.Dateien.Sort((a, b) => Sortierung.Compare(Path.GetFileName(a), Path.GetFileName(b)));
        }

        /// <summary>
        /// Skips folders named Belmeza or node_modules, and any folder whose name starts with "_"
        /// or ".".
        /// </summary>
        private static readonly Regex Ueberspringen = new Regex("^(Belmeza|node_modules)$|^[_.]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Both subfolder order and file order use current-culture comparison that ignores case.
        /// </summary>
        private static readonly StringComparer Sortierung = StringComparer.CurrentCultureIgnoreCase;
    }
}

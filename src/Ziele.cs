using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace MelneTro
{
    /// <summary>
    /// Welcher Ordner wohin soll.
    ///
    /// Die Datei liegt in %APPDATA%. Gibt es sie dort noch nicht, wird die Datei
    /// der PDF-Variante von deren alter Stelle gelesen.
    /// </summary>
    public class Ziele
    {
        public static string Ordner
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Belmeza", "OneNote-Import"); }
        }

        private static string Datei
        {
            get { return Path.Combine(Ordner, "ziele.json"); }
        }

        private readonly Dictionary<string, string> eintraege = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Set when a file exists but could not be read, so Merken does not overwrite it.
        private bool unlesbar;

        public static Ziele Laden()
        {
            var ziele = new Ziele();
            // die eine Stelle, an der eine alte Datei geholt wird
            var alt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PDF_nach_OneNote", "ziele.json");
            // The own file wins. The old location is read only while the own file is missing, and
            // the next Merken writes to the new place.
            var quelle = File.Exists(Datei) ? Datei : alt;
            // A missing or unreadable file yields empty targets instead of an exception.
            try
            {
                if (File.Exists(quelle))
                {
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(quelle, Encoding.UTF8));
                    foreach (var kv in d)
                        if (kv.Value != null) ziele.eintraege[kv.Key] = kv.Value.ToString();
                }
            }
            catch { ziele.unlesbar = true; }
            return ziele;
        }

        /// <summary>Zu einem Ordner: wohin er beim letzten Mal gekommen ist – sonst ein Abschnitt gleichen Namens, der noch existiert.</summary>
        public string Vorschlag(string ordner, Dictionary<string, string> abschnitte)
        {
            var trenner = new[] { OneNoteZugriff.Trenner };
            // Walks from the folder up to the root, and the nearest entry wins. For example,
            // C:\A\B checks C:\A\B, then C:\A, then C:\.
            for (var pfad = ordner; !string.IsNullOrEmpty(pfad); pfad = Path.GetDirectoryName(pfad))
            {
                string alt;
                if (!eintraege.TryGetValue(pfad, out alt)) continue;
                if (abschnitte.ContainsKey(alt)) return alt;

                // If the saved section no longer exists, any section whose last " › " segment is
                // equal matches. Among several, the ordinally greatest path is taken.
                var gruppen = alt.Split(trenner, StringSplitOptions.None);
                var name = gruppen[gruppen.Length - 1];
                var treffer = abschnitte.Keys
                    .Where(k => k.Split(trenner, StringSplitOptions.None).Last() == name)
                    .OrderByDescending(k => k, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (treffer != null) return treffer;
            }
            // An empty string means there is no suggestion.
            return "";
        }

        public void Merken(string ordner, string ziel)
        {
            eintraege[ordner] = ziel;
            // The entry is kept for this run only, so the earlier ones in the file are not lost.
            if (unlesbar) return;
            Directory.CreateDirectory(Ordner);
            var ser = new JavaScriptSerializer();
            // Keys are sorted so that the file's content is stable from one save to the next.
            var d = eintraege.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(e => e.Key, e => e.Value);
            File.WriteAllText(Datei, ser.Serialize(d), new UTF8Encoding(false));
        }
    }
}

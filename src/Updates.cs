using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace MelneTro
{
    /// <summary>Was die Download-Seite als neueste Version nennt.</summary>
    public class UpdateInfo
    {
        public string Version;
        public string Seite;
    }

    /// <summary>
    /// Fragt belmeza.de nach der neuesten Version und merkt sich die Antwort, damit der Start ohne
    /// Netz auskommt.
    /// </summary>
    public static class Updates
    {
        /// <summary>Wo die neueste Version steht: {"version": "0.5", "seite": "https://…"}.</summary>
        public static string Adresse = "https://belmeza.de/downloads/onenote-import/version.json";

        private static string Datei
        {
            get { return Path.Combine(Ziele.Ordner, "updates.json"); }
        }

        public static UpdateInfo Abfragen()
        {
            bool fehlgeschlagen;
            var alt = Gemerkt(out fehlgeschlagen);
            try
            {
                string json;
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                    json = web.DownloadString(Adresse);
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                var neu = new UpdateInfo { Version = (string)d["version"], Seite = (string)d["seite"] };
                Merken(neu, false);
                return neu;
            }
            catch
            {
                // The last good answer stays; only the failure is noted.
                Merken(alt, true);
                throw;
            }
        }

        /// <summary>
        /// Die gemerkte Antwort, ohne Netz; fehlgeschlagen, wenn die letzte Abfrage scheiterte oder
        /// noch keine lief.
        /// </summary>
        public static UpdateInfo Gemerkt(out bool fehlgeschlagen)
        {
            fehlgeschlagen = true;
            try
            {
                if (!File.Exists(Datei)) return null;
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    File.ReadAllText(Datei, Encoding.UTF8));
                fehlgeschlagen = (bool)d["fehlgeschlagen"];
                return d["version"] == null ? null : new UpdateInfo { Version = (string)d["version"], Seite = (string)d["seite"] };
            }
            catch { return null; }
        }

        private static void Merken(UpdateInfo info, bool fehlgeschlagen)
        {
            Directory.CreateDirectory(Ziele.Ordner);
            var d = new Dictionary<string, object>
            {
                { "version", info != null ? info.Version : null },
                { "seite", info != null ? info.Seite : null },
                { "fehlgeschlagen", fehlgeschlagen },
            };
            File.WriteAllText(Datei, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
        }

        /// <summary>
        /// Zahl für Zahl verglichen: "0.10" ist neuer als "0.4", "0.4.1" neuer als "0.4".
        /// Fehlt eine Angabe oder ist sie keine Versionsnummer, ist nichts neuer.
        /// </summary>
        public static bool IstNeuer(string neu, string alt)
        {
            var n = Zahlen(neu);
            var a = Zahlen(alt);
            if (n == null || a == null) return false;
            for (int i = 0; i < Math.Max(n.Count, a.Count); i++)
            {
                // A missing place counts as 0, so "0.4.0" is not newer than "0.4".
                int x = i < n.Count ? n[i] : 0, y = i < a.Count ? a[i] : 0;
                if (x != y) return x > y;
            }
            return false;
        }

        private static List<int> Zahlen(string version)
        {
            if (version == null) return null;
            var l = new List<int>();
            foreach (var teil in version.Trim().Split('.'))
            {
                int z;
                if (!int.TryParse(teil, NumberStyles.None, CultureInfo.InvariantCulture, out z)) return null;
                l.Add(z);
            }
            return l;
        }
    }
}

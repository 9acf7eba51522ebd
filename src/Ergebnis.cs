/*
 * Holds the counts and log lines of one import run, which Importer.Einfuegen fills in file by
 * file.
 */
using System.Collections.Generic;

namespace MelneTro
{
    /// <summary>Was beim Einfuegen herausgekommen ist.</summary>
    public class Ergebnis
    {
        public int Neu;
        public int Vorhanden;
        public int Fehler;
        public string LetzteOberseite;
        public List<string> Protokoll = new List<string>();
    }
}

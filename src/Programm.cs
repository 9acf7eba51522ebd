using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace MelneTro
{
    /// <summary>
    /// Der Start. Ohne WPF-Felder, denn Importer ruft Kurz auch dort, wo es kein WPF gibt.
    /// </summary>
    public static class Programm
    {
        /// <summary>
        /// Jedes Argument ist ein Pfad („Senden an“ übergibt die gewählten Ordner und Dateien),
        /// außer --bildschirmfoto DATEI.png.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var pfade = new List<string>();
            string bildschirmfoto = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--bildschirmfoto" && i + 1 < args.Length) bildschirmfoto = args[++i];
                else pfade.Add(args[i]);
            }

            var app = new Application();
            Oberflaeche.StileLaden(app);
            app.Run(new Hauptfenster(pfade, bildschirmfoto));
        }

        public static void FehlerZeigen(Exception e, Window besitzer)
        {
            // Ein Hinweis ist schon für den Benutzer geschrieben; alles andere kommt gekürzt.
            Dialog.Zeigen(besitzer, "FEHLER", "Das hat nicht geklappt", e is Hinweis ? e.Message : Kurz(e),
                "\uE7BA", "#B45309", "#FEF3C7", null, "OK", null);
        }

        /// <summary>
        /// Eine Zeile fürs Protokoll: die Meldung der innersten Ausnahme, denn WordUmwandler und
        /// PdfRenderer verpacken die eigentliche.
        /// </summary>
        public static string Kurz(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return string.Join(" ", e.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(z => z.Trim()));
        }

        /// <summary>Schreibt das Protokoll des Imports (jedes Mal neu) und liefert den vollen Pfad der Datei.</summary>
        public static string ProtokollSchreiben(List<string> zeilen)
        {
            Directory.CreateDirectory(Ziele.Ordner);
            var datei = Path.Combine(Ziele.Ordner, "protokoll.txt");
            File.WriteAllLines(datei, zeilen, Encoding.UTF8);
            return Path.GetFullPath(datei);
        }
    }
}

/*
 * Imports every active, named topic into one section. For each topic it finds or creates a top
 * page, turns each file not yet present under it into a page of rendered PDF images (converting
 * Word files to PDF first), and finally moves the new pages under the top page. The public
 * overload holds a single WordUmwandler for the whole run and disposes it at the end. Failures are
 * counted per file and logged instead of thrown, so the rest of the run continues. Progress is
 * reported as the current number, the total and a text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelneTro
{
    /// <summary>
    /// Fügt die angekreuzten Themen mit ihren Dateien in <em>einen</em> OneNote-Abschnitt ein.
    /// </summary>
    public static class Importer
    {
        /// <param name="anlage">PDF-Anlage als Datei einbetten – damit das Original in OneNote liegt.</param>
        /// <param name="pdfNebenWord">Aus einer Word-Datei ein PDF im Ordner ablegen (nur wenn keines da ist).</param>
        public static Ergebnis Einfuegen(OneNoteZugriff on, string abschnittPfad,
            List<Thema> themen, bool anlage, bool pdfNebenWord, Action<int, int, string> fortschritt)
        {
            using (var word = new WordUmwandler())
                return Einfuegen(on, abschnittPfad, themen, anlage, pdfNebenWord, fortschritt, word);
        }

        private static Ergebnis Einfuegen(OneNoteZugriff on, string abschnittPfad,
            List<Thema> themen, bool anlage, bool pdfNebenWord, Action<int, int, string> fortschritt,
            WordUmwandler word)
        {
            // This lookup comes before any try, so if it fails the exception reaches the caller
            // and no Ergebnis is returned.
            var abschnittId = on.Abschnitte[abschnittPfad];
            var e = new Ergebnis();
            e.Protokoll.Add("Ziel: " + abschnittPfad);

            // Inactive topics and topics with a blank name are skipped entirely, and their files
            // are not part of the total.
            var aktive = themen.Where(t => t.Aktiv && !string.IsNullOrWhiteSpace(t.Name)).ToList();
            // For example, two active topics with 3 and 4 files give gesamt 7, and the reported
            // numbers run from 1 to 7.
            var gesamt = aktive.Sum(t => t.Dateien.Count);
            int gezaehlt = 0;
            var wordDa = WordUmwandler.Vorhanden;

            foreach (var thema in aktive)
            {
                var name = thema.Name.Trim();

                string oberseiteId;
                List<Seite> inhalt;
                try
                {
                    // The pages are read again for each topic, so a top page created for an
                    // earlier topic in this run is already found here.
                    inhalt = on.SeitenVon(abschnittId);
                    var vorhanden = OneNoteZugriff.FindeOberseite(inhalt, name);
                    if (vorhanden != null)
                    {
                        oberseiteId = vorhanden.Id;
                        e.Protokoll.Add("Thema „" + vorhanden.Name + "“ (vorhanden)");
                    }
                    else
                    {
                        oberseiteId = on.NeueSeite(abschnittId, name, null, null, false);
                        e.Protokoll.Add("Thema „" + name + "“ (neu angelegt)");
                    }
                }
                catch (Exception ex)
                {
                    // If OneNote fails for a topic, all of its files count as errors and the
                    // counter moves past them, so progress numbers stay in line with gesamt.
                    e.Fehler += thema.Dateien.Count;
                    gezaehlt += thema.Dateien.Count;
                    e.Protokoll.Add("Thema „" + name + "“ – OneNote: " + Programm.Kurz(ex));
                    continue;
                }

                // die Gliederung wird hier nicht mehr gelesen – der Stand von oben reicht
                e.LetzteOberseite = oberseiteId;
                // This holds the names of pages already grouped under the top page, compared
                // ignoring case. Each file name without its extension is checked against it.
                var gruppe = new HashSet<string>(
                    OneNoteZugriff.GruppeVon(inhalt, oberseiteId).Select(s => s.Name),
                    StringComparer.CurrentCultureIgnoreCase);

                var zuSortieren = new List<string>();
                foreach (var datei in thema.Dateien)
                {
                    gezaehlt++;
                    var titel = System.IO.Path.GetFileNameWithoutExtension(datei);
                    // nr is captured once per file, so the progress callbacks during conversion
                    // and rendering all report the same number.
                    var nr = gezaehlt;
                    if (fortschritt != null) fortschritt(nr, gesamt, titel);

                    // schon da: Zweiter Lauf soll nichts doppelt anlegen.
                    if (gruppe.Contains(titel))
                    {
                        // Only pages under this topic's top page count as present; a page with the
                        // same name elsewhere in the section does not.
                        e.Vorhanden++;
                        e.Protokoll.Add("   = " + titel + " (schon da)");
                        continue;
                    }

                    // Gerendert wird immer eine PDF: aus Word entsteht sie entweder neben
                    // der Datei oder als Wegwerfdatei in %TEMP%.
                    var quelle = datei;
                    string weg = null;
                    var nebendran = "";
                    if (ThemenSammler.IstWord(datei))
                    {
                        if (!wordDa)
                        {
                            e.Fehler++;
                            e.Protokoll.Add("   ! " + titel + " – übersprungen: Word ist auf diesem Rechner nicht installiert");
                            continue;
                        }
                        if (fortschritt != null) fortschritt(nr, gesamt, titel + "  ·  wird mit Word umgewandelt");
                        var pdf = System.IO.Path.ChangeExtension(datei, ".pdf");
                        // The PDF is kept next to the Word file only when the option is on and no
                        // PDF of that name exists yet. For example, with Bericht.pdf already
                        // present, the output goes to a temporary file and the existing PDF is not
                        // touched.
                        var behalten = pdfNebenWord && !System.IO.File.Exists(pdf);
                        // weg is set only for temporary output, so Loeschen never removes a PDF
                        // that is meant to stay in the folder.
                        if (!behalten) weg = Wegwerfpfad();
                        quelle = behalten ? pdf : weg;
                        nebendran = behalten ? " (aus Word, PDF im Ordner gespeichert)" : " (aus Word)";
                        // Word umwandeln (docx, doc)
                        try { word.AlsPdf(datei, quelle, () => { if (fortschritt != null) fortschritt(nr, gesamt, titel + "  ·  wird mit Word umgewandelt"); }); }
                        catch (Exception ex)
                        {
                            // The continue below happens outside the try/finally further down, so
                            // a partly written temporary PDF has to be deleted here.
                            Loeschen(weg);
                            e.Fehler++;
                            e.Protokoll.Add("   ! " + titel + " – Word-Datei ließ sich nicht umwandeln (geschützt oder beschädigt?): " + Programm.Kurz(ex));
                            continue;
                        }
                    }

                    // The finally also runs after the continue in the render catch, so the
                    // temporary PDF is removed on every path.
                    try
                    {
                        List<PdfBild> seiten;
                        try { seiten = PdfRenderer.Seiten(quelle, (s, n) => { if (fortschritt != null) fortschritt(nr, gesamt, titel + "  ·  Seite " + s + " von " + n); }); }
                        catch (Exception ex)
                        {
                            e.Fehler++;
                            e.Protokoll.Add("   ! " + titel + " – PDF ließ sich nicht lesen (geschützt oder beschädigt?): " + Programm.Kurz(ex));
                            continue;
                        }

                        try
                        {
                            // NeueSeite receives the original file path and the attachment flag
                            // along with the rendered images. The returned id is kept for sorting
                            // later.
                            zuSortieren.Add(on.NeueSeite(abschnittId, titel, datei, seiten, anlage));
                            e.Neu++;
                            e.Protokoll.Add("   + " + titel + nebendran);
                        }
                        catch (Exception ex)
                        {
                            e.Fehler++;
                            e.Protokoll.Add("   ! " + titel + " – OneNote: " + Programm.Kurz(ex));
                        }
                    }
                    finally
                    {
                        // pro Datei: auch nach einem Fehler bleibt keine PDF in %TEMP% liegen
                        Loeschen(weg);
                    }
                }

                // erst am Ende einsortieren
                if (zuSortieren.Count > 0)
                {
                    // Pages are moved under the top page once per topic, after all of its files
                    // are done. A failure here is only logged: the pages stay in the section and
                    // are not counted in Fehler.
                    try { on.Einordnen(abschnittId, oberseiteId, zuSortieren); }
                    catch (Exception ex) { e.Protokoll.Add("   ! Einsortieren fehlgeschlagen: " + Programm.Kurz(ex)); }
                }
            }
            return e;
        }

        /// <summary>
        /// Each call yields a fresh GUID-named file in a fixed folder under the temp directory,
        /// creating that folder if it is missing, so names never collide between files.
        /// </summary>
        private static string Wegwerfpfad()
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Belmeza-OneNote-Import");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, Guid.NewGuid().ToString("N") + ".pdf");
        }

        private static void Loeschen(string pfad)
        {
            if (pfad == null) return;
            // A null path and any delete error are both ignored, so cleanup never replaces the
            // result of the import.
            try { System.IO.File.Delete(pfad); } catch { }
        }
    }
}

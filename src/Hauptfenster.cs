/*
 * This window lets the user pick a OneNote section on the left and collect PDF and Word files on
 * the right, then hands both to Importer.Einfuegen. Starten runs once after the first render: it
 * connects, builds the tree from the OneNote hierarchy XML, adds the start paths and looks for
 * updates. After that, every selection change, added file or edited name goes through Vorschau,
 * which labels each row against the pages of the chosen section, and then through Zustand, which
 * sets which controls are enabled. The shared flag laeuft blocks input, drops and closing while an
 * import runs; unterdruecken stops selection changes made from code from re-entering
 * AuswahlGeaendert. When a screenshot path is given, the window renders itself to a PNG and closes
 * instead of waiting for the user.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using Path = System.IO.Path;

namespace MelneTro
{
    // Das Fenster. Links wählst du, wo die PDFs hin sollen, rechts kommen die PDFs rein.
    public class Hauptfenster : Window
    {
        /// <summary>
        /// The paths passed to the constructor. They are only added in Starten, once the OneNote
        /// connection exists.
        /// </summary>
        private readonly List<string> eingaben;
        /// <summary>
        /// If this is not null, Starten saves a PNG of the window to this path after 1.5 seconds
        /// and closes the window. The automatic update check is skipped in that case.
        /// </summary>
        private readonly string bildschirmfoto;
        private readonly FrameworkElement wurzel;

        /// <summary>
        /// Items for the tree. Each one is a notebook node at level 0, with groups and sections
        /// below it.
        /// </summary>
        private readonly ObservableCollection<Knoten> notizbuecher = new ObservableCollection<Knoten>();
        /// <summary>
        /// One row per topic in themen. Rows are only added, never rebuilt, so names the user typed
        /// into existing rows are kept.
        /// </summary>
        private readonly ObservableCollection<ThemaZeile> zeilen = new ObservableCollection<ThemaZeile>();
        /// <summary>
        /// The collected topics, which ThemenSammler.Hinzufuegen fills. Importer.Einfuegen receives
        /// this list, not the rows.
        /// </summary>
        private readonly List<Thema> themen = new List<Thema>();
        /// <summary>
        /// Debounce for typed names. Each edit restarts the timer, so Vorschau runs only once, 500
        /// ms after the last keystroke.
        /// </summary>
        private readonly DispatcherTimer namensPause = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        private OneNoteZugriff on;
        private Ziele ziele = new Ziele();
        private Knoten gewaehlt;
        /// <summary>
        /// The folder of the first path ever added. It is used as the key for the remembered target
        /// in ziele, and it is set only while it is still empty.
        /// </summary>
        private string ausgang = "";
        /// <summary>
        /// laeuft is true during an import. unterdruecken mutes AuswahlGeaendert. gestartet makes
        /// sure Starten runs on the first ContentRendered only.
        /// </summary>
        private bool laeuft, unterdruecken, gestartet;
        /// <summary>
        /// Stops a second update query from starting while one is still pending.
        /// </summary>
        private bool pruefeGerade;
        private UpdateInfo neueVersion;

        // Die Bedienelemente aus Fenster.xaml.
        private TreeView baum;
        private ItemsControl liste;
        private FrameworkElement inhalt, ablage, spalten;
        private Rectangle ablageRand;
        private TextBlock status, baumHinweis;
        private Button einfuegen, schliessen, sendenAn;
        private CheckBox anlage, pdfNeben;
        private ProgressBar balken;

        /// <summary>
        /// Looks up a named element in the loaded XAML. If the element has the wrong type, the cast
        /// throws; if the name is missing, the result is null and fails at first use.
        /// </summary>
        private T E<T>(string name) where T : class
        {
            return (T)wurzel.FindName(name);
        }

        public Hauptfenster(List<string> pfade, string bildschirmfoto)
        {
            eingaben = pfade;
            this.bildschirmfoto = bildschirmfoto;

            Title = "PDFs nach OneNote – Belmeza";
            Width = 1060;
            Height = 720;
            MinWidth = 900;
            MinHeight = 580;

            // Höchstens auf den Platz passen, den der Rechner wirklich übrig lässt.
            var bereich = SystemParameters.WorkArea;
            if (Width > bereich.Width) Width = bereich.Width;
            if (Height > bereich.Height) Height = bereich.Height;

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            UseLayoutRounding = true;
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            FontSize = 13.5;
            Foreground = Oberflaeche.Pinsel("#1E293B");
            Background = Oberflaeche.Pinsel("#F4F7F8");

            // The icon is optional. If loading it fails, the window simply has no icon.
            try { Icon = Oberflaeche.Bild("belmeza.ico"); } catch { }

            // All controls come from Fenster.xaml. Every E lookup below depends on the names used
            // in that file.
            wurzel = (FrameworkElement)System.Windows.Markup.XamlReader.Load(Oberflaeche.Ressource("Fenster.xaml"));
            Content = wurzel;
            E<System.Windows.Controls.Image>("Logo").Source = Oberflaeche.Bild("logo.png");
            baum = E<TreeView>("Baum");
            liste = E<ItemsControl>("Liste");
            inhalt = E<FrameworkElement>("Inhalt");
            ablage = E<FrameworkElement>("Ablage");
            ablageRand = E<Rectangle>("AblageRand");
            spalten = E<FrameworkElement>("Spalten");
            status = E<TextBlock>("Status");
            baumHinweis = E<TextBlock>("BaumHinweis");
            einfuegen = E<Button>("Einfuegen");
            schliessen = E<Button>("Schliessen");
            sendenAn = E<Button>("SendenAn");
            anlage = E<CheckBox>("Anlage");
            pdfNeben = E<CheckBox>("PdfNeben");
            balken = E<ProgressBar>("Balken");
            E<TextBlock>("Version").Text = "Version 0.4 · ein Werkzeug von ";

            baum.ItemsSource = notizbuecher;
            liste.ItemsSource = zeilen;
            baum.SelectedItemChanged += AuswahlGeaendert;
            // Scrolls each newly selected item into view. This also covers selections set from
            // code by ZielWaehlen.
            baum.AddHandler(TreeViewItem.SelectedEvent,
                new RoutedEventHandler((s, e) => ((TreeViewItem)e.OriginalSource).BringIntoView()));

            E<Button>("NeuLaden").Click += (_, __) => NotizbuecherLaden();
            E<Button>("OrdnerKnopf").Click += (_, __) => OrdnerWaehlen();
            E<Button>("PdfKnopf").Click += (_, __) => PdfsWaehlen();

            E<Button>("Webseite").Click += (_, __) => { try { Process.Start("https://belmeza.de"); } catch { } };
            E<Button>("UpdatesPruefen").Click += (_, __) => UpdatePruefen(true);
            E<Button>("UpdateHinweis").Click += (_, __) => { if (neueVersion != null) Oeffnen(neueVersion.Seite); };

            einfuegen.Click += (_, __) => Einfuegen();
            schliessen.Click += (_, __) => Close();
            sendenAn.Click += (_, __) => SendenAnEinrichten();

            // The timer is stopped first so that each pause in typing triggers exactly one
            // Vorschau.
            namensPause.Tick += (_, __) => { namensPause.Stop(); Sicher(Vorschau); };

            AllowDrop = true;
            PreviewDragOver += (s, e) =>
            {
                // A drop is allowed only while no import runs, OneNote is connected, and the data
                // is a file list. The border brush shows whether the drop would be accepted.
                e.Effects = !laeuft && on != null && e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? DragDropEffects.Copy : DragDropEffects.None;
                ablageRand.Stroke = e.Effects == DragDropEffects.Copy ? Oberflaeche.Pinsel("#006C84") : Oberflaeche.Pinsel("#A9CFD7");
                e.Handled = true;
            };
            PreviewDragLeave += (_, __) => ablageRand.Stroke = Oberflaeche.Pinsel("#A9CFD7");
            PreviewDrop += (s, e) =>
            {
                ablageRand.Stroke = Oberflaeche.Pinsel("#A9CFD7");
                var dateien = e.Data.GetData(DataFormats.FileDrop) as string[];
                // The drop checks the same conditions again, so files dropped during an import or
                // before connecting are ignored.
                if (dateien != null && !laeuft && on != null)
                    Sicher(() => PfadeHinzufuegen(dateien));
                e.Handled = true;
            };

            // Closing is refused while an import runs, because the progress callback still writes
            // to the controls.
            Closing += (s, e) => { if (laeuft) e.Cancel = true; };
            ContentRendered += (_, __) =>
            {
                // Connecting happens after the window is rendered, so the window and the status
                // text are visible during the blocking connect.
                if (!gestartet) { gestartet = true; Starten(); }
            };

            Zustand();
        }

        // ---------------------------------------------------------------------- Start

        private void Sicher(Action a)
        {
            // Runs an action and shows any exception in the error dialog instead of letting it
            // escape the event handler.
            try { a(); }
            catch (Exception e) { Programm.FehlerZeigen(e, this); }
        }

        private void Starten()
        {
            Mauszeiger(true);
            status.Text = "Verbinde mit OneNote …";
            Oberflaeche.Pumpen();
            // Without a connection the window is useless. The error is shown, the window closes,
            // and nothing after this block runs.
            try
            {
                on = OneNoteZugriff.Verbinden();
                on.AbschnitteLesen();
            }
            catch (Exception e)
            {
                Mauszeiger(false);
                Programm.FehlerZeigen(e, this);
                Close();
                return;
            }
            // The remembered targets are loaded only after a successful connect. Until then ziele
            // is an empty default.
            ziele = Ziele.Laden();
            status.Text = "";

            BaumFuellen();
            if (eingaben.Count > 0) Sicher(() => PfadeHinzufuegen(eingaben));
            Mauszeiger(false);
            SendenAnAnzeigen();
            Zustand();

            bool fehlgeschlagen;
            // Uses a remembered update result first. A fresh background check starts only if the
            // remembered one failed, and never in screenshot mode.
            var neu = Updates.Gemerkt(out fehlgeschlagen);
            if (neu != null) UpdateAnzeigen(neu);
            if (fehlgeschlagen && bildschirmfoto == null) UpdatePruefen(false);

            if (bildschirmfoto != null)
            {
                // A one-shot timer. It fires once, writes the image, then closes the window.
                var warten = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                warten.Tick += (_, __) =>
                {
                    warten.Stop();
                    Aufnehmen(bildschirmfoto);
                    Close();
                };
                warten.Start();
            }
        }

        private void Mauszeiger(bool warten)
        {
            Mouse.OverrideCursor = warten ? Cursors.Wait : null;
        }

        // ------------------------------------------------------------------ Abschnittsbaum

        private void BaumFuellen()
        {
            notizbuecher.Clear();
            // Each Notebook element anywhere in the hierarchy becomes a top-level node, and its
            // groups and sections are added by Kinder.
            foreach (XmlNode nb in on.Baum.SelectNodes("//one:Notebook", on.BaumNs))
            {
                var k = new Knoten { Name = OneNoteZugriff.A(nb, "name"), Art = "notizbuch", Ebene = 0, Farbe = FarbeVon(nb) };
                Kinder(nb, k);
                notizbuecher.Add(k);
            }

            baumHinweis.Visibility = notizbuecher.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            baumHinweis.Text = "In OneNote ist kein Notizbuch geöffnet. Bitte das Notizbuch dort öffnen " +
                               "und dann unten „Notizbücher neu laden“.";

            // Das neueste Schuljahres-Notizbuch aufklappen, falls es eins gibt.
            var aktuell = notizbuecher.Where(n => n.Name.StartsWith("Schuljahr", StringComparison.OrdinalIgnoreCase))
                                      .OrderByDescending(n => n.Name).FirstOrDefault();
            if (aktuell == null && notizbuecher.Count == 1) aktuell = notizbuecher[0];
            if (aktuell != null) Aufklappen(aktuell);
        }

        /// <summary>
        /// Opens the node and, recursively, every section group below it. Sections are leaves and
        /// are left as they are.
        /// </summary>
        private static void Aufklappen(Knoten k)
        {
            k.Offen = true;
            foreach (var kind in k.Kinder)
                if (kind.Art == "gruppe") Aufklappen(kind);
        }

        /// <summary>
        /// Uses the color attribute only if it starts with "#" and can be parsed. Anything else
        /// gives a fixed default brush.
        /// </summary>
        private static Brush FarbeVon(XmlNode n)
        {
            var c = OneNoteZugriff.A(n, "color");
            try { if (c.StartsWith("#")) return Oberflaeche.Pinsel(c); } catch { }
            return Oberflaeche.Pinsel("#B6C2CC");
        }

        private void Kinder(XmlNode xml, Knoten eltern)
        {
            foreach (XmlNode kind in xml.ChildNodes)
            {
                Knoten k = null;
                // Section groups and sections inside the recycle bin are skipped. Any other child
                // element is ignored as well. Only sections get a Pfad, so groups and notebooks
                // keep a null Pfad, which AuswahlGeaendert uses to tell them apart.
                if (kind.LocalName == "SectionGroup" && OneNoteZugriff.A(kind, "isRecycleBin") != "true")
                {
                    k = new Knoten { Name = OneNoteZugriff.A(kind, "name"), Art = "gruppe" };
                    k.Ebene = eltern.Ebene + 1;
                    Kinder(kind, k);
                }
                else if (kind.LocalName == "Section" && OneNoteZugriff.A(kind, "isInRecycleBin") != "true")
                {
                    k = new Knoten
                    {
                        Name = OneNoteZugriff.A(kind, "name"),
                        Art = "abschnitt",
                        Pfad = OneNoteZugriff.PfadVon(kind),
                        Farbe = FarbeVon(kind),
                        Ebene = eltern.Ebene + 1,
                    };
                }
                if (k != null)
                {
                    k.Eltern = eltern;
                    eltern.Kinder.Add(k);
                }
            }
        }

        /// <summary>
        /// Walks the whole tree depth-first, each parent before its children. It is lazy, so
        /// FirstOrDefault stops at the first match.
        /// </summary>
        private IEnumerable<Knoten> Alle(IEnumerable<Knoten> knoten)
        {
            foreach (var k in knoten)
            {
                yield return k;
                foreach (var kind in Alle(k.Kinder))
                    yield return kind;
            }
        }

        private void AuswahlGeaendert(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (unterdruecken) return;
            var knoten = e.NewValue as Knoten;
            if (knoten == null) return;

            // Clicking a notebook or group only toggles whether it is open. The selection mark
            // goes back to the previously chosen section, and unterdruecken blocks the events this
            // causes.
            if (knoten.Pfad == null)
            {
                unterdruecken = true;
                knoten.Offen = !knoten.Offen;
                knoten.Gewaehlt = false;
                if (gewaehlt != null) gewaehlt.Gewaehlt = true;
                unterdruecken = false;
                return;
            }
            // Selecting the current section again skips the page lookup in Vorschau.
            if (knoten == gewaehlt) return;

            gewaehlt = knoten;
            status.Text = "Ziel: " + knoten.Pfad;
            Mauszeiger(true);
            Sicher(Vorschau);
            Mauszeiger(false);
            Zustand();
        }

        /// <summary>
        /// Selects a section from code by its path. Its ancestors are opened first so the item
        /// exists in the tree. gewaehlt is set directly because the handler is muted. The caller
        /// has to run Vorschau itself.
        /// </summary>
        private void ZielWaehlen(string pfad, bool gemerkt)
        {
            var knoten = Alle(notizbuecher).FirstOrDefault(k => k.Pfad == pfad);
            if (knoten == null) return;
            for (var e = knoten.Eltern; e != null; e = e.Eltern)
                e.Offen = true;
            knoten.Gemerkt = gemerkt;
            gewaehlt = knoten;
            unterdruecken = true;
            knoten.Gewaehlt = true;
            unterdruecken = false;
            status.Text = (gemerkt ? "Zuletzt verwendet: " : "Ziel: ") + pfad;
        }

        private void NotizbuecherLaden()
        {
            // The path is saved before reloading because the nodes are rebuilt. The section is
            // only selected again if its path still exists after the reload.
            var pfad = gewaehlt != null ? gewaehlt.Pfad : null;
            try { on.AbschnitteLesen(); }
            catch (Exception e) { Programm.FehlerZeigen(e, this); return; }
            gewaehlt = null;
            BaumFuellen();
            if (pfad != null && on.Abschnitte.ContainsKey(pfad)) ZielWaehlen(pfad, false);
            Sicher(Vorschau);
            Zustand();
        }

        // --------------------------------------------------------------- Dateien auswählen

        private void OrdnerWaehlen()
        {
            string[] wahl = null;
            try { wahl = Ordnerwahl.Zeigen(this); }
            catch (Exception e) { Programm.FehlerZeigen(e, this); }
            if (wahl != null && wahl.Length > 0)
                Sicher(() => PfadeHinzufuegen(wahl));
        }

        private void PdfsWaehlen()
        {
            var d = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "PDF- und Word-Dateien|*.pdf;*.docx;*.doc",
                Multiselect = true,
                Title = "Dateien wählen",
            };
            if (d.ShowDialog(this) == true) Sicher(() => PfadeHinzufuegen(d.FileNames));
        }

        private void PfadeHinzufuegen(IEnumerable<string> pfade)
        {
            // Blank entries are dropped, and whitespace and surrounding quotes are trimmed, so "
            // \"C:\\a b\\x.pdf\" " becomes C:\a b\x.pdf. neu is the number of new files that
            // ThemenSammler reports.
            var aufgenommen = new List<string>(pfade.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim().Trim('"')));
            int neu = ThemenSammler.Hinzufuegen(aufgenommen, themen);

            foreach (var t in themen)
            {
                // Skips topics that already have a row, so only new topics get one.
                if (zeilen.Any(zeile => zeile.Thema == t)) continue;
                var z = new ThemaZeile(t);
                // Every change to a row refreshes the buttons. Only hand edits restart the
                // debounce for the preview.
                z.Geaendert = () =>
                {
                    Zustand();
                    if (z.HandEditiert) { namensPause.Stop(); namensPause.Start(); }
                };
                zeilen.Add(z);
            }
            foreach (var z in zeilen)
                z.AnzahlAktualisieren();

            // If the first path is a file, its folder is used; otherwise the path itself without
            // trailing backslashes. For example, C:\Kurs\a.pdf gives C:\Kurs, and C:\Kurs\ also
            // gives C:\Kurs.
            if (ausgang == "" && aufgenommen.Count > 0)
                ausgang = File.Exists(aufgenommen[0])
                    ? Path.GetDirectoryName(Path.GetFullPath(aufgenommen[0]))
                    : Path.GetFullPath(aufgenommen[0]).TrimEnd('\\');

            if (neu == 0) status.Text = "In der Auswahl wurden keine neuen PDF- oder Word-Dateien gefunden.";

            // A remembered target is suggested only while nothing is selected. An empty string
            // means there is no suggestion.
            var vorschlag = gewaehlt == null && ausgang != "" ? ziele.Vorschlag(ausgang, on.Abschnitte) : "";
            if (vorschlag != "") ZielWaehlen(vorschlag, true);
            else if (gewaehlt == null && neu > 0) status.Text = "Jetzt links den Abschnitt wählen.";

            // The Word notice comes last so it replaces any earlier status text.
            if (themen.Any(t => t.WordAnzahl > 0) && !WordUmwandler.Vorhanden)
                status.Text = "Hinweis: Word ist auf diesem Rechner nicht installiert – die Word-Dateien werden übersprungen.";

            Vorschau();
            Zustand();
        }

        // -------------------------------------------------------------------- Vorschau

        private void Vorschau()
        {
            // Without a valid target, every row is reset to an empty label with state 0.
            if (gewaehlt == null || on == null || !on.Abschnitte.ContainsKey(gewaehlt.Pfad))
            {
                foreach (var z in zeilen) z.StandSetzen("", 0);
                return;
            }
            var seiten = on.SeitenVon(on.Abschnitte[gewaehlt.Pfad]);
            foreach (var z in zeilen)
            {
                Seite oberseite;
                // A name the user typed is searched as it is. Otherwise the topic's suggestion is
                // searched, and the row takes the name of the existing top page if one is found,
                // or else the suggestion.
                if (z.HandEditiert) oberseite = OneNoteZugriff.FindeOberseite(seiten, z.Name);
                else
                {
                    oberseite = OneNoteZugriff.FindeOberseite(seiten, z.Thema.Vorschlag);
                    z.NameSetzen(oberseite != null ? oberseite.Name : z.Thema.Vorschlag);
                }

                // The names of the pages in the top page's group, compared without case. A file
                // counts as already present when its name without extension is in this set.
                var namen = new HashSet<string>(oberseite != null
                    ? OneNoteZugriff.GruppeVon(seiten, oberseite.Id).Select(s => s.Name)
                    : Enumerable.Empty<string>(), StringComparer.CurrentCultureIgnoreCase);
                var vorhanden = z.Thema.Dateien.Count(d => namen.Contains(Path.GetFileNameWithoutExtension(d)));
                var neu = z.Thema.Dateien.Count - vorhanden;

                // Example: 5 files, 2 of them with matching page names, gives "Oberseite vorhanden
                // · 3 neu, 2 da" with state 2. If all 5 match, the label is "Alles schon
                // vorhanden" with state 3.
                if (oberseite == null) z.StandSetzen("Neue Oberseite · " + neu + " neu", 1);
                else if (neu == 0) z.StandSetzen("Alles schon vorhanden", 3);
                else z.StandSetzen("Oberseite vorhanden · " + neu + " neu" + (vorhanden > 0 ? ", " + vorhanden + " da" : ""), 2);
            }
        }

        // ---------------------------------------------------------------------- Zustand

        private void Zustand()
        {
            bool frei = !laeuft && on != null;
            // The insert button needs: no import running, a connection, a chosen section, and at
            // least one active row with a non-blank name.
            bool daEtwas = zeilen.Any(z => z.Aktiv && !string.IsNullOrWhiteSpace(z.Name));
            einfuegen.IsEnabled = frei && gewaehlt != null && daEtwas;
            inhalt.IsEnabled = frei;
            schliessen.IsEnabled = !laeuft;
            sendenAn.IsEnabled = !laeuft;

            bool leer = zeilen.Count == 0;
            ablage.Visibility = leer ? Visibility.Visible : Visibility.Collapsed;
            spalten.Visibility = leer ? Visibility.Collapsed : Visibility.Visible;
            pdfNeben.Visibility = themen.Any(t => t.WordAnzahl > 0) ? Visibility.Visible : Visibility.Collapsed;
            // The status is filled only when it is empty, so more specific messages stay visible.
            if (frei && status.Text == "")
                status.Text = gewaehlt == null
                    ? "Links den Abschnitt wählen, rechts die Ordner hinzufügen."
                    : "Ziel: " + gewaehlt.Pfad;
        }

        // ------------------------------------------------------------------- Einfügen

        private void Einfuegen()
        {
            // Stops if nothing is selected or the selected section has disappeared from the last
            // read of OneNote.
            if (gewaehlt == null || !on.Abschnitte.ContainsKey(gewaehlt.Pfad)) return;

            Keyboard.ClearFocus();
            // The target is remembered for this source folder before the import starts, so it is
            // saved even if the import later fails. Errors while saving are ignored.
            try { if (ausgang != "") ziele.Merken(ausgang, gewaehlt.Pfad); } catch { }

            laeuft = true;
            Zustand();
            balken.Value = 0;
            balken.Visibility = Visibility.Visible;
            Mauszeiger(true);

            Ergebnis erg;
            try
            {
                // The callback reports item i of n. Maximum is at least 1, so n = 0 still gives a
                // valid bar, and the value is clamped to n.
                erg = Importer.Einfuegen(on, gewaehlt.Pfad, themen, anlage.IsChecked == true, pdfNeben.IsChecked == true,
                    (i, n, was) =>
                    {
                        status.Text = "Füge ein (" + i + " von " + n + "): " + was;
                        balken.Maximum = Math.Max(1, n);
                        balken.Value = Math.Min(i, n);
                        Oberflaeche.Pumpen();
                    });
            }
            catch (Exception e)
            {
                laeuft = false;
                balken.Visibility = Visibility.Hidden;
                Mauszeiger(false);
                Zustand();
                Programm.FehlerZeigen(e, this);
                return;
            }

            // The log file is written only after the import returned a result. Its path appears in
            // the error text of the dialog.
            var datei = Programm.ProtokollSchreiben(erg.Protokoll);
            laeuft = false;
            Mauszeiger(false);
            balken.Value = balken.Maximum;
            status.Text = "Fertig.";

            var titel = erg.Neu == 1 ? "1 Seite eingefügt" : erg.Neu + " Seiten eingefügt";
            var text = new StringBuilder("in " + gewaehlt.Pfad);
            if (erg.Vorhanden > 0)
                text.Append("\n" + erg.Vorhanden + (erg.Vorhanden == 1 ? " Seite war" : " Seiten waren") +
                            " schon da und " + (erg.Vorhanden == 1 ? "blieb" : "blieben") + " unverändert.");
            if (erg.Fehler > 0)
                text.Append("\n" + erg.Fehler + " mit Fehler – Einzelheiten unten und in " + datei);

            bool ohne = erg.Fehler == 0;
            // The dialog lists every log line except the first. The first button is labelled "In
            // OneNote ansehen" only if a last top page exists.
            bool zeigen = Dialog.Zeigen(this, ohne ? "FERTIG" : "FERTIG MIT HINWEISEN", titel, text.ToString(),
                ohne ? "\uE73E" : "\uE7BA", ohne ? "#1F8A4C" : "#B45309",
                ohne ? "#E7F6EC" : "#FEF3C7",
                erg.Protokoll.Skip(1).ToList(),
                erg.LetzteOberseite != null ? "In OneNote ansehen" : "Schließen",
                erg.LetzteOberseite != null ? "Schließen" : null);
            // The last top page is opened only when Dialog.Zeigen returns true and such a page
            // exists. The window closes either way.
            if (zeigen && erg.LetzteOberseite != null)
                try { on.Zeigen(erg.LetzteOberseite); } catch { }

            Close();
        }

        // --------------------------------------------------------- Senden an

        private void SendenAnAnzeigen()
        {
            // The button text has three states: the entry points to this exe, there is no entry,
            // or the entry points to another file. Tag records the first case so a click then does
            // nothing.
            var ziel = SendenAn.Ziel();
            bool dieseDatei = ziel != null && string.Equals(ziel, Oberflaeche.ExePfad(), StringComparison.OrdinalIgnoreCase);
            sendenAn.Content = dieseDatei ? "✓ Im Explorer unter „Senden an“ eingerichtet"
                : ziel == null ? "Zu „Senden an“ im Explorer hinzufügen"
                : "„Senden an“ auf diese Datei umstellen";
            sendenAn.Foreground = dieseDatei ? Oberflaeche.Pinsel("#64748B") : Oberflaeche.Pinsel("#006C84");
            sendenAn.Cursor = dieseDatei ? Cursors.Arrow : Cursors.Hand;
            sendenAn.Tag = dieseDatei;
        }

        private void SendenAnEinrichten()
        {
            if (sendenAn.Tag is bool && (bool)sendenAn.Tag) return;
            try { SendenAn.Anlegen(Oberflaeche.ExePfad()); }
            catch (Exception e) { Programm.FehlerZeigen(e, this); return; }
            SendenAnAnzeigen();
            Dialog.Zeigen(this, "EINGERICHTET", "„Senden an“ ist bereit",
                "Ab jetzt: Rechtsklick auf einen Ordner oder auf PDFs → „Senden an“ → „OneNote-Import (Belmeza)“.\n\n" +
                "Unter Windows 11 steht „Senden an“ unter „Weitere Optionen anzeigen“.\n\n" +
                "Der Eintrag zeigt auf genau diese Datei. Wenn du sie verschiebst, hier einfach noch einmal klicken.",
                "\uE73E", "#006C84", "#E6F2F4", null, "Verstanden", null);
        }

        // ------------------------------------------------------------------ Updates

        // Fragt nach der neuesten Version. Nur ein Hinweis, geladen wird von Hand.
        private void UpdatePruefen(bool vonHand)
        {
            if (pruefeGerade) return;
            pruefeGerade = true;
            var vorher = status.Text;
            if (vonHand) { status.Text = "Suche nach Updates …"; Mauszeiger(true); }

            // The query runs on a pool task. The continuation runs on the UI context, so it may
            // touch controls and reset pruefeGerade there.
            System.Threading.Tasks.Task.Factory.StartNew(() => Updates.Abfragen()).ContinueWith(t =>
            {
                pruefeGerade = false;
                // The automatic check stays silent: if it fails, nothing is shown; if it succeeds,
                // only the hint button is updated.
                if (!vonHand) { if (!t.IsFaulted) UpdateAnzeigen(t.Result); return; }
                Mauszeiger(false);
                status.Text = vorher;
                if (t.IsFaulted)
                {
                    Dialog.Zeigen(this, "UPDATES", "belmeza.de ist gerade nicht erreichbar",
                        "Vielleicht fehlt die Internetverbindung oder das Schulnetz lässt die Abfrage nicht durch. Die aktuelle Version gibt es immer auf belmeza.de/downloads/onenote-import.",
                        "\uE7BA", "#B45309", "#FEF3C7", null, "OK", null);
                    return;
                }
                UpdateAnzeigen(t.Result);
                // The result is compared against the version number written into this method. A
                // dialog offers the download page or confirms that no newer version exists.
                if (Updates.IstNeuer(t.Result.Version, "0.4"))
                {
                    if (Dialog.Zeigen(this, "NEUE VERSION", "Version " + t.Result.Version + " ist da",
                        "Du hast Version 0.4. Lade die neue Version auf der Download-Seite herunter und ersetze damit diese Datei – deine Einstellungen bleiben erhalten.",
                        "\uE896", "#006C84", "#E6F2F4", null, "Zur Download-Seite", "Später"))
                        Oeffnen(t.Result.Seite);
                }
                else Dialog.Zeigen(this, "UPDATES", "Du hast die neueste Version", "Version 0.4 ist aktuell.",
                    "\uE73E", "#1F8A4C", "#E7F6EC", null, "OK", null);
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void UpdateAnzeigen(UpdateInfo info)
        {
            // The hint button appears only for a version newer than the built-in one. A null
            // result hides it and clears neueVersion.
            bool neuer = info != null && Updates.IstNeuer(info.Version, "0.4");
            neueVersion = neuer ? info : null;
            E<TextBlock>("UpdateText").Text = neuer ? "Version " + info.Version + " herunterladen" : "";
            E<Button>("UpdateHinweis").Visibility = neuer ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void Oeffnen(string adresse)
        {
            try { Process.Start(adresse); } catch { }
        }

        private void Aufnehmen(string datei)
        {
            UpdateLayout();
            var dpi = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            // The pixel size is the size in device-independent units times the screen scale. For
            // example, a root 1000 units wide at a scale of 1.5 gives 1500 pixels at 144 dpi.
            var bild = new RenderTargetBitmap((int)Math.Round(wurzel.ActualWidth * dpi.M11),
                                              (int)Math.Round(wurzel.ActualHeight * dpi.M22),
                                              96.0 * dpi.M11, 96.0 * dpi.M22, PixelFormats.Pbgra32);
            bild.Render(wurzel);
            PngBitmapEncoder png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bild));
            // File.Create replaces an existing file at this path.
            using (var f = File.Create(datei)) png.Save(f);
        }
    }
}

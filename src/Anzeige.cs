/*
 * Provides the data that the WPF window binds to, plus static helpers for resources, brushes and
 * redrawing. Melder raises PropertyChanged. Knoten is one entry in the left-hand tree, and its
 * indent, bar, symbol and font are all derived from Art and Ebene. ThemaZeile wraps a Thema,
 * writes Aktiv and Name straight through to it, and calls Geaendert after those changes. Both
 * classes get their brushes from Oberflaeche.Pinsel, so they share one cache of frozen brushes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MelneTro
{
    /// <summary>
    /// Grundlage für alles, was der Oberfläche geänderte Eigenschaften meldet.
    /// </summary>
    public abstract class Melder : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises one PropertyChanged for each name, in the given order. When nothing is subscribed
        /// it returns before creating any event args, and an empty name list raises nothing.
        /// </summary>
        protected void Melde(params string[] namen)
        {
            if (PropertyChanged == null) return;
            foreach (var n in namen) PropertyChanged(this, new PropertyChangedEventArgs(n));
        }
    }

    /// <summary>
    /// Ein Eintrag links: Notizbuch, Abschnittsgruppe oder Abschnitt <b>mit seinem Inhalt</b>.
    /// </summary>
    public class Knoten : Melder
    {
        public string Name { get; set; }
        /// <summary>
        /// Pfad, Eltern and Ebene are plain fields that raise no notification, so changing Ebene
        /// after binding does not refresh Einzug.
        /// </summary>
        public string Pfad;
        public Knoten Eltern;
        public int Ebene;
        public ObservableCollection<Knoten> Kinder { get; private set; }

        /// <summary>notizbuch | gruppe | abschnitt</summary>
        public string Art;

        /// <summary>
        /// Kinder is created once and its setter is private, so a binding always sees this same
        /// collection and only its contents change.
        /// </summary>
        public Knoten() { Kinder = new ObservableCollection<Knoten>(); }

        /// <summary>
        /// The indent grows by 18 per level, starting from 4. For example, Ebene 0 gives a left
        /// margin of 4 and Ebene 2 gives 40; the right margin is always 8.
        /// </summary>
        public Thickness Einzug { get { return new Thickness(4 + Ebene * 18, 0, 8, 0); } }
        /// <summary>
        /// Art is compared to exact lowercase literals. "notizbuch" gets a bar 14 wide with radius
        /// 3, and any other value, including an unknown one, gets width 4 and radius 2.
        /// </summary>
        public double BalkenBreite { get { return Art == "notizbuch" ? 14 : 4; } }
        public CornerRadius BalkenRundung { get { return new CornerRadius(Art == "notizbuch" ? 3 : 2); } }
        /// <summary>
        /// A "gruppe" shows its symbol instead of the bar, and every other kind shows the bar.
        /// Exactly one of the two is visible at any time.
        /// </summary>
        public Visibility BalkenSichtbar { get { return Art == "gruppe" ? Visibility.Collapsed : Visibility.Visible; } }
        public Visibility SymbolSichtbar { get { return Art == "gruppe" ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility GemerktSichtbar { get { return gemerkt ? Visibility.Visible : Visibility.Collapsed; } }
        public FontWeight Gewicht { get { return Art == "notizbuch" ? FontWeights.SemiBold : FontWeights.Normal; } }
        public Brush Schrift { get { return Oberflaeche.Pinsel(Art == "gruppe" ? "#64748B" : "#1E293B"); } }
        public Brush Farbe { get; set; }

        private bool offen;
        /// <summary>
        /// Offen and Gewaehlt notify only when the value really changes.
        /// </summary>
        public bool Offen { get { return offen; } set { if (offen != value) { offen = value; Melde("Offen"); } } }

        private bool gewaehlt;
        public bool Gewaehlt { get { return gewaehlt; } set { if (gewaehlt != value) { gewaehlt = value; Melde("Gewaehlt"); } } }

        private bool gemerkt;
        /// <summary>
        /// Unlike Offen, this setter notifies on every assignment, even of the same value, and it
        /// also refreshes GemerktSichtbar, which is derived from it.
        /// </summary>
        public bool Gemerkt { get { return gemerkt; } set { gemerkt = value; Melde("Gemerkt", "GemerktSichtbar"); } }
    }

    /// <summary>Eine Thema-Zeile rechts – mit Namen, Aktiv-Schalter und dem Hinweis auf Stand und Ergebnis.</summary>
    public class ThemaZeile : Melder
    {
        /// <summary>
        /// Every data value lives on the Thema. The row itself keeps only the chip text, the chip
        /// kind and the edit flags.
        /// </summary>
        public readonly Thema Thema;

        /// <summary>
        /// HandEditiert becomes true when Name is set outside NameSetzen. Nothing in this class
        /// resets it.
        /// </summary>
        public bool HandEditiert;
        /// <summary>Wird gerufen, wenn sich Aktiv oder Name ändert.</summary>
        public Action Geaendert;
        private bool intern;
        public string Ordner { get { return Thema.Ordner; } }
        public string Anzahl
        {
            get
            {
                var word = Thema.WordAnzahl;
                var kann = Thema.Dateien.Count - word;
                // Word files are counted among Dateien. For example, 5 files with 2 Word give "3 +
                // 2 Word", 2 files that are both Word give "2 Word", and 5 files with no Word give
                // "5".
                return word == 0 ? kann.ToString()
                    : (kann == 0 ? word + " Word" : kann + " + " + word + " Word");
            }
        }
        /// <summary>
        /// Rows whose topic is inactive are drawn at 45% opacity.
        /// </summary>
        public double Deckkraft { get { return Thema.Aktiv ? 1 : 0.45; } }

        private string stand = "";
        /// <summary>
        /// art picks the chip colors. Value 1 has its own background; 2 and any other value share a
        /// background but differ in text color.
        /// </summary>
        private int art;
        public string Stand { get { return stand; } }
        /// <summary>
        /// The chip stays hidden while stand is empty, which is its starting value.
        /// </summary>
        public Visibility ChipSichtbar { get { return stand == "" ? Visibility.Collapsed : Visibility.Visible; } }
        public Brush ChipFlaeche { get { return Oberflaeche.Pinsel(art == 1 ? "#E6F2F4" : "#F1F5F9"); } }
        public Brush ChipSchrift { get { return Oberflaeche.Pinsel(art == 1 ? "#004E60" : art == 2 ? "#334155" : "#94A3B8"); } }

        /// <summary>
        /// All four chip properties derive from stand and art, so all four are notified together.
        /// </summary>
        public void StandSetzen(string text, int a) { stand = text; art = a; Melde("Stand", "ChipSichtbar", "ChipFlaeche", "ChipSchrift"); }

        /// <summary>
        /// Aktiv notifies and calls Geaendert on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public bool Aktiv { get { return Thema.Aktiv; } set { Thema.Aktiv = value; Melde("Aktiv", "Deckkraft"); if (Geaendert != null) Geaendert(); } }

        public string Name
        {
            get { return Thema.Name; }
            // When the value is equal, the setter returns early: no notification, no Geaendert,
            // and HandEditiert is left as it was.
            set { if (Thema.Name == value) return; Thema.Name = value; if (!intern) HandEditiert = true; Melde("Name"); if (Geaendert != null) Geaendert(); }
        }
        /// <summary>Setzt den Namen, ohne ihn als von Hand bearbeitet zu markieren.</summary>
        public void NameSetzen(string n) { intern = true; Name = n; intern = false; }

        /// <summary>Meldet der Oberfläche eine geänderte Anzahl.</summary>
        public void AnzahlAktualisieren() { Melde("Anzahl"); }

        public ThemaZeile(Thema t) { this.Thema = t; }
    }

    /// <summary>Grafik, Farben und Pinsel für die Oberfläche.</summary>
    public static class Oberflaeche
    {
        /// <summary>Eingebettete Ressource aus der eigenen Assembly.</summary>
        public static Stream Ressource(string name)
        {
            // Resource names carry the prefix "MelneTro.", for example "MelneTro.Stile.xaml".
            return typeof(Oberflaeche).Assembly.GetManifestResourceStream("MelneTro." + name);
        }

        public static BitmapFrame Bild(string name)
        {
            // With BitmapCacheOption.OnLoad the image is decoded completely here, so the resource
            // stream is not read afterwards.
            return BitmapFrame.Create(Ressource(name), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }

        /// <summary>Die Stile der Oberfläche stehen in Stile.xaml, statt jedem Element seine Farbe einzeln mitzugeben.</summary>
        public static void StileLaden(Application app)
        {
            // Only elements that look up their styles after this merge receive them.
            app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(Ressource("Stile.xaml")));
        }

        // je Farbe nur ein Pinsel, eingefroren
        public static SolidColorBrush Pinsel(string farbe)
        {
            SolidColorBrush p;
            // The cache key is the exact color text, so "#fff" and "#FFFFFF" each get their own
            // brush.
            if (!pinsel.TryGetValue(farbe, out p))
            {
                p = new SolidColorBrush((Color)ColorConverter.ConvertFromString(farbe));
                // A frozen brush cannot be modified, and it can be used from any thread and shared
                // by every element that asks for the same color.
                p.Freeze();
                pinsel[farbe] = p;
            }
            return p;
        }

        private static readonly Dictionary<string, SolidColorBrush> pinsel = new Dictionary<string, SolidColorBrush>();

        /// <summary>
        /// Die Oberfläche <b>jetzt</b> zeichnen lassen: wartet, bis der Dispatcher alles
        /// bis hinunter zur Hintergrund-Stufe abgearbeitet hat.
        /// </summary>
        public static void Pumpen()
        {
            var rahmen = new DispatcherFrame();
            // The callback runs at Background priority, after layout and rendering work. It ends
            // the nested frame by setting Continue to false.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(o => { ((DispatcherFrame)o).Continue = false; return null; }), rahmen);
            // PushFrame runs the message loop of the calling thread's dispatcher until that
            // callback has run, so all higher-priority work is done before Pumpen returns.
            Dispatcher.PushFrame(rahmen);
        }

        public static string ExePfad()
        {
            return Process.GetCurrentProcess().MainModule.FileName;
        }
    }
}

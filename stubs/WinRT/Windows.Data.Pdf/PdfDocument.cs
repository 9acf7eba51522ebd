// Ersatz für den PDF-Renderer der Windows Runtime (Windows.Data.Pdf), so weit PdfRenderer ihn braucht.
// Gerendert wird wirklich: Debians poppler-utils geben mit pdfinfo die Seitenzahl und die Größe jeder
// Seite, mit pdftoppm ein PNG je Seite. Nur für die Tests; unter Windows rendert das System.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        private string datei;
        private readonly List<Size> groessen = new List<Size>();

        public uint PageCount { get { return (uint)groessen.Count; } }

        /// <summary>Liest Seitenzahl und Seitengrößen; an einer unlesbaren PDF scheitert der Vorgang.</summary>
        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return new Vorgang<PdfDocument>(Task.Run(() =>
            {
                var dok = new PdfDocument { datei = file.Path };
                // A last page beyond the end makes pdfinfo list the size of every page.
                var info = Encoding.UTF8.GetString(Poppler.Ausfuehren("pdfinfo", "-f 1 -l " + int.MaxValue + " " + Poppler.Pfad(file.Path)));
                foreach (Match m in Regex.Matches(info, @"^Page +\d+ size: +([\d.]+) x ([\d.]+)", RegexOptions.Multiline))
                    dok.groessen.Add(new Size { Width = InZoll96(m.Groups[1]), Height = InZoll96(m.Groups[2]) });
                return dok;
            }));
        }

        // pdfinfo gives points (1/72 inch); the renderer's sizes are in 1/96 inch.
        private static double InZoll96(Group punkte) { return double.Parse(punkte.Value, CultureInfo.InvariantCulture) * 96 / 72; }

        public PdfPage GetPage(uint pageIndex) { return new PdfPage(datei, (int)pageIndex + 1, groessen[(int)pageIndex]); }
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly string datei;
        private readonly int nummer;

        internal PdfPage(string datei, int nummer, Size groesse)
        {
            this.datei = datei;
            this.nummer = nummer;
            Size = groesse;
        }

        public Size Size { get; private set; }

        /// <summary>Schreibt die Seite als PNG in den Strom, DestinationWidth Pixel breit.</summary>
        public IAsyncAction RenderToStreamAsync(InMemoryRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            return new Aktion(Task.Run(() =>
            {
                var png = Poppler.Ausfuehren("pdftoppm", "-png -f " + nummer + " -l " + nummer +
                    " -scale-to-x " + options.DestinationWidth + " -scale-to-y -1 " + Poppler.Pfad(datei));
                outputStream.Inhalt.Write(png, 0, png.Length);
            }));
        }

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }

    /// <summary>Ruft ein Programm der poppler-utils und gibt zurück, was es ausgibt.</summary>
    internal static class Poppler
    {
        public static string Pfad(string pfad) { return "\"" + pfad + "\""; }

        public static byte[] Ausfuehren(string programm, string argumente)
        {
            var start = new ProcessStartInfo(programm, argumente)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(start))
            using (var ausgabe = new MemoryStream())
            {
                // The error output is read alongside, so neither pipe fills up and stalls the tool.
                var fehler = p.StandardError.ReadToEndAsync();
                p.StandardOutput.BaseStream.CopyTo(ausgabe);
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(fehler.Result.Trim());
                return ausgabe.ToArray();
            }
        }
    }
}

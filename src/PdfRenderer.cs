/*
 * Renders each page of a PDF file to image bytes through the Windows Runtime PDF API, reached only
 * by reflection and dynamic calls, so no compile-time WinRT reference is needed. Laden resolves
 * the WinRT types and the AsTask and AsStreamForRead extension methods once into the static
 * fields. Warte and WarteAktion turn WinRT async operations into Tasks and block on them. Seiten
 * calls Laden before using those helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace MelneTro
{
    public static class PdfRenderer
    {
        /// <summary>
        /// Target pixel width for a page 793.7 units wide; narrower or wider pages scale in
        /// proportion.
        /// </summary>
        private const double BreitePx = 1240.0;

        // Windows-Runtime-Typen ohne direkte Abhaengigkeit
        private static Type tDatei, tDokument, tOptionen, tSpeicher;
        private static MethodInfo asOp, asAct, alsStream;

        private static Type WinRT(string typ, string asm)
        {
            // The throw flag makes a missing WinRT type raise an exception instead of returning
            // null.
            return Type.GetType(typ + ", " + asm + ", ContentType=WindowsRuntime", true);
        }

        private static void Laden()
        {
            // tDatei serves as the loaded marker, since it is the first field assigned below.
            if (tDatei != null) return;
            tDatei = WinRT("Windows.Storage.StorageFile", "Windows.Storage");
            tDokument = WinRT("Windows.Data.Pdf.PdfDocument", "Windows.Data.Pdf");
            tOptionen = WinRT("Windows.Data.Pdf.PdfPageRenderOptions", "Windows.Data.Pdf");
            tSpeicher = WinRT("Windows.Storage.Streams.InMemoryRandomAccessStream", "Windows.Storage.Streams");
            var rt = Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            var ext = rt.GetType("System.WindowsRuntimeSystemExtensions").GetMethods();
            // The filters pick the single-parameter AsTask overloads by parameter type name; the
            // IAsyncOperation`1 one is generic and is closed over a result type in Warte.
            asOp = System.Linq.Enumerable.First(ext, delegate(MethodInfo m)
            { return m.Name == "AsTask" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.Name == "IAsyncOperation`1"; });
            asAct = System.Linq.Enumerable.First(ext, delegate(MethodInfo m)
            { return m.Name == "AsTask" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.Name == "IAsyncAction"; });
            alsStream = System.Linq.Enumerable.First(rt.GetType("System.IO.WindowsRuntimeStreamExtensions").GetMethods(),
                delegate(MethodInfo m) { return m.Name == "AsStreamForRead" && m.GetParameters().Length == 1; });
        }

        private static object Warte(object op, Type ergebnis)
        {
            // The Task<T> type is only known at run time, so Result is read by reflection after a
            // blocking Wait, which wraps failures in AggregateException.
            var m = asOp.MakeGenericMethod(ergebnis);
            var task = (Task)m.Invoke(null, new object[] { op });
            task.Wait();
            return task.GetType().GetProperty("Result").GetValue(task, null);
        }

        private static void WarteAktion(object aktion)
        {
            var task = (Task)asAct.Invoke(null, new object[] { aktion });
            task.Wait();
        }

        // Rendert jede Seite einer PDF-Datei als PNG (Windows-Runtime-Renderer)
        public static List<PdfBild> Seiten(string pfad, Action<int, int> fortschritt)
        {
            Laden();
            object datei = Warte(tDatei.GetMethod("GetFileFromPathAsync").Invoke(null, new object[] { pfad }), tDatei);
            dynamic dok = Warte(System.Linq.Enumerable.First(tDokument.GetMethods(),
                delegate(MethodInfo m) { return m.Name == "LoadFromFileAsync" && m.GetParameters().Length == 1; })
                .Invoke(null, new object[] { datei }), tDokument);

            uint n = (uint)dok.PageCount;
            var res = new List<PdfBild>();
            for (uint i = 0; i < n; i++)
            {
                // Progress is reported 1-based before each page is rendered, e.g. (1, 3), (2, 3),
                // (3, 3).
                if (fortschritt != null) fortschritt((int)i + 1, (int)n);
                dynamic seite = dok.GetPage(i);
                try
                {
                    double breite = seite.Size.Width, hoehe = seite.Size.Height;
                    dynamic opt = Activator.CreateInstance(tOptionen);
                    // Example: width 793.7 gives 1240 px; width 396.85 gives 620 px.
                    opt.DestinationWidth = (uint)Math.Round(breite * BreitePx / 793.7);
                    dynamic strom = Activator.CreateInstance(tSpeicher);
                    WarteAktion(seite.RenderToStreamAsync(strom, opt));
                    var ms = new MemoryStream();
                    // The rendered stream is read from offset 0 and copied into a managed buffer.
                    using (Stream eingang = (Stream)alsStream.Invoke(null, new object[] { strom.GetInputStreamAt(0UL) }))
                    {
                        eingang.CopyTo(ms);
                    }
                    strom.Dispose();
                    // Stored size is the page size times 0.75, e.g. 800 by 1000 becomes 600 by
                    // 750.
                    res.Add(new PdfBild { Daten = ms.ToArray(), Breite = Math.Round(breite * 0.75, 2), Hoehe = Math.Round(hoehe * 0.75, 2) });
                }
                finally { seite.Dispose(); }
            }
            return res;
        }
    }
}

// Ersatz für die Ströme der Windows Runtime (Windows.Storage.Streams), die PdfRenderer benutzt: ein
// Speicherstrom, in den der Ersatz-Renderer das PNG schreibt und aus dem PdfRenderer es zurückliest.
// Nur für die Tests; unter Windows kommen die echten Typen aus dem System.
using System;
using System.IO;

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        /// <summary>Der Inhalt; PdfPage.RenderToStreamAsync schreibt hinein.</summary>
        public readonly MemoryStream Inhalt = new MemoryStream();

        public IInputStream GetInputStreamAt(ulong position)
        {
            return new Eingang(Inhalt.ToArray(), (int)position);
        }

        public void Dispose() { Inhalt.Dispose(); }

        private sealed class Eingang : MemoryStream, IInputStream
        {
            public Eingang(byte[] daten, int ab) : base(daten, ab, daten.Length - ab, false) { }
        }
    }
}

// Ersatz für System.Runtime.WindowsRuntime und die Typen der Windows Runtime, die PdfRenderer benutzt:
// ein Vorgang der Windows Runtime hält hier einfach eine Task. Nur für die Tests; unter Windows
// kommen die echten Assemblies aus dem .NET Framework.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Aufgabe { get; }
    }

    public interface IAsyncAction
    {
        Task Aufgabe { get; }
    }

    /// <summary>Eine Task mit Ergebnis als Windows-Runtime-Vorgang.</summary>
    public sealed class Vorgang<TResult> : IAsyncOperation<TResult>
    {
        public Vorgang(Task<TResult> aufgabe) { Aufgabe = aufgabe; }
        public Task<TResult> Aufgabe { get; private set; }
    }

    /// <summary>Eine Task ohne Ergebnis als Windows-Runtime-Aktion.</summary>
    public sealed class Aktion : IAsyncAction
    {
        public Aktion(Task aufgabe) { Aufgabe = aufgabe; }
        public Task Aufgabe { get; private set; }
    }

    /// <summary>Eine Größe in 1/96 Zoll.</summary>
    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>Ein lesbarer Strom; der Ersatz ist zugleich ein .NET-Stream.</summary>
    public interface IInputStream : IDisposable
    {
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) { return source.Aufgabe; }

        public static Task AsTask(this IAsyncAction source) { return source.Aufgabe; }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        // The stand-in input stream already is a .NET stream.
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) { return (Stream)windowsRuntimeStream; }
    }
}

// Ersatz für Windows.Storage.StorageFile der Windows Runtime, so weit PdfRenderer ihn braucht: die
// Datei steht für ihren Pfad. Nur für die Tests; unter Windows kommt der echte Typ aus dem System.
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        public string Path { get; private set; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return new Vorgang<StorageFile>(Task.Run(() => new StorageFile { Path = System.IO.Path.GetFullPath(path) }));
        }
    }
}

namespace Valsafen
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// The data of a streamed model, read from its url.
    /// </summary>
    public interface IDataSource
    {
        string Text { get; }
    }

    public static class DataSourceLoader
    {
        /// <summary>
        /// Reads the model file the url names (a file path, or a file:// URL) asynchronously.
        /// </summary>
        public static async Task<IDataSource> LoadAsync(string url, CancellationToken cancellationToken)
        {
            string path = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : url;
            string text = await File.ReadAllTextAsync(path, cancellationToken);
            return new FileDataSource(text);
        }

        private sealed class FileDataSource : IDataSource
        {
            public FileDataSource(string text)
            {
                this.Text = text;
            }

            public string Text { get; }
        }
    }
}

// Stand-in for the phone's Windows.Web.Http and Windows.Storage.Streams, over System.Net.Http.
using Windows.Storage.Streams;

namespace Windows.Web.Http
{
    public sealed class HttpClient : IDisposable
    {
        internal static readonly System.Net.Http.HttpClient Net = new System.Net.Http.HttpClient();

        /// <summary>Throws on a failed status, as the phone's client does.</summary>
        public Task<string> GetStringAsync(Uri uri) => Net.GetStringAsync(uri);

        /// <summary>Does not throw on a failed status; only a failed connection throws.</summary>
        public async Task<HttpResponseMessage> GetAsync(Uri uri)
            => new HttpResponseMessage(await Net.GetAsync(uri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead));

        /// <summary>All clients share one connection pool, which stays open.</summary>
        public void Dispose() { }
    }

    public sealed class HttpResponseMessage : IDisposable
    {
        private readonly System.Net.Http.HttpResponseMessage response;

        internal HttpResponseMessage(System.Net.Http.HttpResponseMessage response) { this.response = response; }

        public IHttpContent Content => new HttpContent(response.Content);

        /// <summary>Throws on a failed status.</summary>
        public HttpResponseMessage EnsureSuccessStatusCode()
        {
            response.EnsureSuccessStatusCode();
            return this;
        }

        public void Dispose() => response.Dispose();
    }

    public interface IHttpContent
    {
        Task<IInputStream> ReadAsInputStreamAsync();
    }

    internal sealed class HttpContent : IHttpContent
    {
        private readonly System.Net.Http.HttpContent content;

        internal HttpContent(System.Net.Http.HttpContent content) { this.content = content; }

        public async Task<IInputStream> ReadAsInputStreamAsync() => new InputStream(await content.ReadAsStreamAsync());
    }
}

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions { None, Partial }

    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public sealed class Buffer : IBuffer
    {
        internal readonly byte[] Data;

        public Buffer(uint capacity) { Data = new byte[capacity]; }

        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; }
    }

    public interface IInputStream : IDisposable
    {
        Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    internal sealed class InputStream : IInputStream
    {
        private readonly Stream stream;

        internal InputStream(Stream stream) { this.stream = stream; }

        /// <summary>Fills the buffer with what is there (Partial); a length of 0 is the end.</summary>
        public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            // The cast means only this stub's Buffer can be read into, whereas the phone's stream
            // takes any IBuffer. The options argument is ignored, so each call returns what one
            // read of the stream gives, even under None.
            var target = (Buffer)buffer;
            target.Length = (uint)await stream.ReadAsync(target.Data, 0, (int)Math.Min(count, target.Capacity));
            return target;
        }

        public void Dispose() => stream.Dispose();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static void CopyTo(this IBuffer source, byte[] destination)
            => Array.Copy(((global::Windows.Storage.Streams.Buffer)source).Data, destination, source.Length);
    }
}

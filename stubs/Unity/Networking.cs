/*
 * Stand-in for Unity's web requests (UnityEngine.Networking), which are not here. A file URL reads
 * the file; an http(s) URL is fetched with .NET's HttpClient. The request completes within
 * SendWebRequest, so the coroutine that yields it resumes in the next frame. The texture handler
 * decodes the size of PNG data; other data fails as an image that cannot be decoded.
 */
using System;
using System.IO;
using System.Net.Http;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public string url { get; }
        public Result result { get; private set; }
        private readonly DownloadHandlerTexture textureHandler = new DownloadHandlerTexture();

        public DownloadHandler downloadHandler => textureHandler;

        internal UnityWebRequest(string url) => this.url = url;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                Uri uri = new Uri(url);
                textureHandler.data = uri.IsFile ? File.ReadAllBytes(uri.LocalPath) : http.GetByteArrayAsync(uri).GetAwaiter().GetResult();
                textureHandler.texture = Texture2D.FromPng(textureHandler.data);
                result = textureHandler.texture != null ? Result.Success : Result.DataProcessingError;
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri);
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        internal Texture2D texture;

        public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;
    }
}

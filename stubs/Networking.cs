// Stand-in for the engine's UnityWebRequest: real HTTP through HttpClient, finishing on the
// host's main thread (the synchronization context it was sent from), with the engine's error texts.
using System.Net;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new();
        readonly HttpRequestMessage request;

        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new();

        UnityWebRequest(HttpMethod method, string uri) => request = new HttpRequestMessage(method, uri);

        public static UnityWebRequest Get(string uri) => new(HttpMethod.Get, uri);

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new(HttpMethod.Post, uri) { request = { Content = new StringContent(postData, Encoding.UTF8, contentType) } };

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value) => request.Headers.TryAddWithoutValidation(name, value);

        public AsyncOperation SendWebRequest()
        {
            var operation = new AsyncOperation();
            var mainThread = SynchronizationContext.Current;
            // The request runs on the thread pool, and its completion is posted to the context
            // that was current at send. So handlers resume in the host's Frame, or on a pool
            // thread when there is no context, whereas the engine always uses its main thread.
            Task.Run(Send).ContinueWith(_ =>
            {
                if (mainThread == null) operation.Complete();
                else mainThread.Post(__ => operation.Complete(), null);
            });
            return operation;
        }

        async Task Send()
        {
            try
            {
                using var response = await client.SendAsync(request);
                downloadHandler.text = await response.Content.ReadAsStringAsync();
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (result == Result.ProtocolError)
                    error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (HttpRequestException)
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
        }

        public void Dispose() => request.Dispose();
    }

    public class DownloadHandler
    {
        public string text { get; internal set; }
    }
}

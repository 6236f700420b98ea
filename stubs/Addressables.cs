// Stand-in for the Addressables package: loads an address from the remote load path with
// UnityWebRequest; a loaded asset is a GameObject named after its address.
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.Exceptions;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static string RemoteLoadPath; // the profile's remote load path

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            var handle = new AsyncOperationHandle<T>();
            var www = UnityWebRequest.Get(RemoteLoadPath + "/" + key);
            www.SendWebRequest().completed += _ =>
            {
                if (www.result == UnityWebRequest.Result.Success)
                    handle.Finish(new GameObject(key.ToString()) as T, null);
                else
                    handle.Finish(null, new Exception("Unable to load " + key,
                        new RemoteProviderException(www.error, new UnityWebRequestResult { Error = www.error })));
                www.Dispose();
            };
            return handle;
        }

        public static void Release<T>(AsyncOperationHandle<T> handle) where T : Object
        {
            // Destroys the result at once, whereas the real package only drops a reference.
            if (handle?.Result != null)
                Object.Destroy(handle.Result);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public class AsyncOperationHandle
    {
        public AsyncOperationStatus Status { get; protected set; }
        public Exception OperationException { get; protected set; }
        public bool IsDone { get; protected set; }
        /// <summary>
        /// Only 0 or 1 here, whereas the real handle also reports progress in between.
        /// </summary>
        public float PercentComplete => IsDone ? 1 : 0;
    }

    public static class AsyncOperationHandleExtensions
    {
        // The engine's handle is a struct, invalid until a load assigns it.
        public static bool IsValid(this AsyncOperationHandle handle) => handle != null;
    }

    public class AsyncOperationHandle<T> : AsyncOperationHandle
    {
        public T Result { get; private set; }
        public event Action<AsyncOperationHandle<T>> Completed;

        // Completed handlers run before IsDone turns true, as in the engine.
        internal void Finish(T result, Exception exception)
        {
            Result = result;
            OperationException = exception;
            Status = exception == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            Completed?.Invoke(this);
            IsDone = true;
        }
    }
}

namespace UnityEngine.ResourceManagement.Exceptions
{
    public class UnityWebRequestResult
    {
        public string Error { get; set; }
    }

    public class RemoteProviderException : Exception
    {
        public UnityWebRequestResult WebRequestResult { get; }
        public RemoteProviderException(string message, UnityWebRequestResult result) : base(message) => WebRequestResult = result;
    }
}

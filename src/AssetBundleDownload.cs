/*
 * Loads an addressable prefab by key, shows progress and error messages in a loading panel,
 * instantiates the result under this transform and then fades the panel out. Awake starts the
 * download. On failure the retry button is shown, and calling DownloadAssetBundle again releases
 * the earlier handle before loading anew. Remote download failures are read from the exception
 * chain and turned into user messages in the Completed callback, while other failures are reported
 * after the polling loop. The extension method lets Unity AsyncOperation instances be awaited.
 */
using System.IO;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.Exceptions;
using UnityEngine.SceneManagement;

public static class ExtensionMethods
{
    /// <summary>
    /// Completes a task when the operation's completed event fires, so await works on web requests
    /// and instantiation; no result is carried.
    /// </summary>
    public static System.Runtime.CompilerServices.TaskAwaiter GetAwaiter(this AsyncOperation asyncOp)
    {
        var tcs = new TaskCompletionSource<object>();
        asyncOp.completed += obj => { tcs.SetResult(null); };
        return ((Task) tcs.Task).GetAwaiter();
    }
}

public class AssetBundleDownload : MonoBehaviour
{
    private string labelText;
    private AssetBundle assetBundle;
    [SerializeField] private string bundleName;
    [SerializeField] private string assetName;
    
    [Header("Loading Panel")]
    [SerializeField] private CanvasGroup panelCanvasGroup;
    [SerializeField] private TMP_Text infoText;
    [SerializeField] private GameObject buttonRetry;
    
    private AsyncOperationHandle<GameObject> opHandle;

    private void Awake()
    {
        DownloadAssetBundle();
    }

    private void OnDisable()
    {
        try
        {
            assetBundle.Unload(true);
        }catch { }

    }

    private void OnDestroy()
    {
        // Releases the handle taken in DownloadAssetBundle; a retry releases the one before.
        Addressables.Release(opHandle);
    }

    private void OnGUI()
    {
        
        GUIStyle labelStyle = new GUIStyle();
        labelStyle.fontSize = 15;

        GUI.Label(new Rect(20,20,500,600),labelText,labelStyle);
    }

    public async void DownloadAssetBundle()
    {
        buttonRetry.SetActive(false);
        SetInfoText("Attesa download...");

        // A default handle is not valid, so the first call skips the release.
        if (opHandle.IsValid())
            Addressables.Release(opHandle);
        opHandle = Addressables.LoadAssetAsync<GameObject>(assetName);
        // Handles only remote failures, for which GetHeader returns the web request error text;
        // success and other failures are left to the code after the loop.
        opHandle.Completed += (handle) =>
        {
            string header = GetHeader(opHandle);
            if (string.IsNullOrEmpty(header))
                return;

            switch (header)
            {
                case "Out of memory":
                    SetInfoText("Spazio disponibile del dispositivo esaurito. Liberare spazio nel dispositivo e riprovare.");
                    buttonRetry.SetActive(true);
                    return;
                case "No Internet Connection":
                    SetInfoText(
                        "È richiesta una connessione Internet per poter procedere. Collegarsi a una rete e riprovare.");
                    buttonRetry.SetActive(true);
                    return;
                default:
                    SetInfoText(
                        $"Si è verificato un errore di rete. Non è stato possibile scaricare l'asset. ({header})");
                    buttonRetry.SetActive(true);
                    return;
            }
        };
        // Polls once per frame. Progress is shown as a whole percentage, e.g. 0.457 is shown as
        // 45%.
        while (opHandle.IsDone == false)
        {
            SetInfoText($"Download in corso... {(int) (opHandle.PercentComplete * 100)}%");
            await Task.Yield();
        }

        if (opHandle.Status == AsyncOperationStatus.Succeeded)
        {
            SetInfoText("Ultimi ritocchi...");
            var opInstHandle =
                InstantiateAsync(opHandle.Result, transform);
            // The panel fades out only when instantiation has finished.
            opInstHandle.completed += operation =>
            {
                FadePanel(false);
            };
        }
        // A remote failure's text is set in Completed.
        else if (opHandle.Status == AsyncOperationStatus.Failed && string.IsNullOrEmpty(GetHeader(opHandle)))
        {
            SetInfoText("Si è verificato un errore di rete. Non è stato possibile scaricare l'asset.");
            buttonRetry.SetActive(true);
        }
    }

    /// <summary>
    /// Reads registry text from a URL or a local file and finds the first case-insensitive match of
    /// bundleName. It returns the text after the first colon on that line, e.g. the line "env:1234"
    /// yields "1234". It returns null when the name is absent or when no newline follows it.
    /// </summary>
    async Task<string> FindBundleInReg(string pathToReg, bool useWWW = false)
    {
        string regAsString = "";

        if (useWWW)
        {
            using (UnityWebRequest www = UnityWebRequest.Get(pathToReg))
            {
                await www.SendWebRequest();
                regAsString = www.downloadHandler.text;
            }
        }
        else
        {
            StreamReader reader = new StreamReader(pathToReg);
            regAsString = reader.ReadToEnd();
            reader.Close();
        }

        var indexBundleInfo = regAsString.IndexOf(bundleName, System.StringComparison.OrdinalIgnoreCase);
        if (indexBundleInfo != -1)
        {
            var indexNewLine = regAsString.IndexOf("\n", indexBundleInfo, System.StringComparison.OrdinalIgnoreCase);
            if (indexNewLine != -1)
            {
                var subString = regAsString.Substring(indexBundleInfo, indexNewLine - indexBundleInfo);
                var split = subString.Split(":");
                return split[1];
            }
        }

        return null;
    }
    
    /// <summary>
    /// Rewrites localCrcReg.txt in persistent data. Every occurrence of oldValue is replaced with
    /// newValue when present; otherwise newValue is appended as a new line. The file must already
    /// exist because it is read first.
    /// </summary>
    void WriteNewToLocalCrcReg(string newValue, string oldValue = null)
    {
        StreamReader reader = new StreamReader(Application.persistentDataPath + "/localCrcReg.txt");
        var regAsString = reader.ReadToEnd();
        reader.Close();

        if (!string.IsNullOrEmpty(oldValue) && regAsString.Contains(oldValue))
        {
            regAsString = regAsString.Replace(oldValue, newValue);
        }
        else
        {
            regAsString = regAsString + newValue + "\n";
        }

        var writer = new StreamWriter(Application.persistentDataPath + "/localCrcReg.txt", false);
        writer.Write(regAsString);
        writer.Close();

    }
    
    private void SetInfoText(string text)
    {
        infoText.SetText(text);
    }
    
    private void FadePanel(bool fadeIn)
    {
        NormelorUtility.Utility.FadeCanvasGroup(panelCanvasGroup, fadeIn ? 1 : 0, 0.2f, this,
            animateInteractivity:fadeIn);
    }
    
    /// <summary>
    /// Walks the exception chain of a failed handle and returns the web request error of the first
    /// RemoteProviderException. It returns null for handles that did not fail and for failures of
    /// any other kind, which is how the two failure paths are told apart.
    /// </summary>
    internal static string GetHeader(AsyncOperationHandle fromHandle)
    {
        if (fromHandle.Status != AsyncOperationStatus.Failed)
            return null;
        for (var e = fromHandle.OperationException; e != null; e = e.InnerException)
        {
            if (e is RemoteProviderException remoteException)
                return remoteException.WebRequestResult.Error;
        }

        return null;
    }
}

/*
 * Drives a chatbot quiz against a course API. It fetches course names, builds a cloned selection
 * context in which each "[name]" response switches to that course's quiz, and sends "[start]" with
 * the course list. Choosing a course fetches its questions, strips the course and area
 * identifiers, and restarts the chatbot in quiz context with the questions as extra context. Nuova
 * uses path-style endpoints with a bearer header, and Legacy uses query strings without
 * authentication. Start registers "[change]" and "[redo]" on the quiz context so a quiz can go
 * back to selection or repeat the current course.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ChatGptNpc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class GalriroQuizManager : MonoBehaviour
{
    public enum ApiVersion
    {
        Nuova,
        Legacy,
    }

    public enum ItsId
    {
        /// <summary>
        /// These numbers go into Nuova endpoint paths, e.g. Briledor gives /api/corsi/2.
        /// </summary>
        Galriro = 1,
        Briledor = 2,
    }

    [Tooltip("Usato solo dalla API Nuova: identifica l'istituto negli endpoint e seleziona il Bearer token")]
    public ItsId idITS = ItsId.Galriro;

    [Tooltip("Base URL del server API, senza slash finale (es. https://esempio.it)")]
    public string baseUrl;

    private const string GalriroBearerToken = "YOUR_FIRST_BEARER_TOKEN";
    private const string BriledorBearerToken = "YOUR_SECOND_BEARER_TOKEN";
    [Tooltip("Nuova: endpoint /api/corsi e /api/simulatore-test con Bearer token. Legacy: vecchio server.php senza autenticazione")]
    public ApiVersion apiVersion = ApiVersion.Nuova;

    [SerializeField] ChatGptContextInfo selezioneCorsoContextInfo;

    [SerializeField]
    int numDomandePerArea = 2;

    ChatGptHandler chatGptHandler;
    ChatBotNpcInteractions chatBotNpcInteractions;
    string currentCorso;

    /// <summary>
    /// Any value other than Briledor falls back to the Galriro token.
    /// </summary>
    string BearerToken => idITS == ItsId.Briledor ? BriledorBearerToken : GalriroBearerToken;
    /// <summary>
    /// Trailing slashes are trimmed because the URL builders always append "/api/...".
    /// </summary>
    string BaseUrl => baseUrl.TrimEnd('/');

    void Start()
    {
        string errorText = "";
        if (string.IsNullOrEmpty(baseUrl))
            errorText += "baseUrl is empty\n";

        if (selezioneCorsoContextInfo == null)
        {
            errorText += "selezioneCorsoContextInfo is empty";
        }

        if (!string.IsNullOrEmpty(errorText))
        {
            Debug.LogError("GalriroQuizManager: " + errorText);
        }

        if (apiVersion == ApiVersion.Legacy && numDomandePerArea < 2)
            Debug.LogWarning("GalriroQuizManager: la API Legacy non restituisce domande con numDomandePerArea < 2");

        chatGptHandler = GetComponent<ChatGptHandler>();
        chatBotNpcInteractions = GetComponent<ChatBotNpcInteractions>();
        // Both actions depend on ChatBotNpcInteractions being on this same object.
        chatBotNpcInteractions.quizModeContextInfo.AddResponseAction("[change]", StartQuizSelection);
        chatBotNpcInteractions.quizModeContextInfo.AddResponseAction("[redo]", () => SwitchToQuiz(currentCorso));
    }

    public async void StartQuizSelection()
    {
        // Each call works on a fresh clone, so course actions never pile up on the serialized
        // asset.
        ChatGptContextInfo selezioneCorsoContextInfoClone = Instantiate(selezioneCorsoContextInfo);

        string[] corsi = await GetCorsi();
        if (corsi == null)
        {
            Debug.LogError("GalriroQuizManager: nessun corso ricevuto, selezione quiz annullata");
            return;
        }

        foreach (string corso in corsi)
        {
            // The foreach variable is captured separately on each pass, so each tag switches to
            // its own course.
            selezioneCorsoContextInfoClone.AddResponseAction("[" + corso + "]", () => SwitchToQuiz(corso));
        }
        
        if (selezioneCorsoContextInfoClone && selezioneCorsoContextInfoClone.ResponseActionExists("[stop]"))
        {
            selezioneCorsoContextInfoClone.AddResponseAction("[stop]", chatBotNpcInteractions.StartChatMode);
        }

        selezioneCorsoContextInfoClone.AddResponseAction("[wrong]", StartQuizSelection);

        chatGptHandler.SwitchContextInfo(selezioneCorsoContextInfoClone);
        chatGptHandler.ClearPayloadCache();

        string corsiText = string.Join(", ", corsi);
        chatGptHandler.SendQuestion("[start]", false, additionalChatGptContext: corsiText);
    }

    string CorsiUrl() => apiVersion == ApiVersion.Legacy
        ? $"{BaseUrl}/api/server.php?query=corsi"
        : $"{BaseUrl}/api/corsi/{(int)idITS}";

    /// <summary>
    /// The course name is escaped as a query value for Legacy and as a path segment for Nuova.
    /// </summary>
    string DomandeUrl(string corso) => apiVersion == ApiVersion.Legacy
        ? $"{BaseUrl}/api/server.php?query=domande_test_attitudinale&corso={UnityWebRequest.EscapeURL(corso)}&num_domande_area={numDomandePerArea}"
        : $"{BaseUrl}/api/simulatore-test/{(int)idITS}/{System.Uri.EscapeDataString(corso)}/{numDomandePerArea}";

    /// <summary>
    /// Returns the response body, or logs and returns null on any non-success result; callers treat
    /// null as failure.
    /// </summary>
    async Task<string> Get(string url)
    {
        using UnityWebRequest www = UnityWebRequest.Get(url);
        if (apiVersion == ApiVersion.Nuova)
            www.SetRequestHeader("Authorization", "Bearer " + BearerToken);
        await www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("GalriroQuizManager: errore nella richiesta " + url + ": " + www.error);
            return null;
        }

        return www.downloadHandler.text;
    }

    /// <summary>
    /// Accepts a bare JSON array or an object that wraps one under "data". It returns null when
    /// "data" is missing or is not an array.
    /// </summary>
    static JArray ExtractItems(string json)
    {
        JToken root = JToken.Parse(json);
        if (root is JArray items)
            return items;

        return root["data"] as JArray;
    }

    async Task<string[]> GetCorsi()
    {
        string json = await Get(CorsiUrl());
        if (json == null)
            return null;

        JArray items = ExtractItems(json);
        if (items == null)
        {
            Debug.LogError("GalriroQuizManager: formato inatteso nella risposta corsi: " + json);
            return null;
        }

        List<string> corsi = new List<string>();
        foreach (JToken item in items)
        {
            // Items without a non-empty "nome" are skipped, so the list can be shorter than the
            // array or empty.
            string nome = item["nome"]?.ToString();
            if (!string.IsNullOrEmpty(nome))
                corsi.Add(nome);
        }

        return corsi.ToArray();
    }

    async void SwitchToQuiz(string corso)
    {
        // un tag risposta "[CORSO]" generato dall'NPC arriva con le parentesi quadre: vanno tolte
        corso = corso.TrimStart('[').TrimEnd(']');

        // currentCorso changes only after questions load, so "[redo]" repeats the last course that
        // loaded.
        string domande = await GetDomande(corso);
        if (domande == null)
        {
            // In the selection context this tag restarts StartQuizSelection.
            chatGptHandler.SendQuestion("[wrong]");
            return;
        }

        chatGptHandler.SwitchContextInfo(chatBotNpcInteractions.quizModeContextInfo);
        chatGptHandler.ClearPayloadCache();
        chatGptHandler.SendQuestion("[start]", false, additionalChatGptContext: domande);
        currentCorso = corso;
    }

    // Restituisce un JSON array di domande (con risposte e area) per il corso scelto, oppure null se non disponibili.
    async Task<string> GetDomande(string corso)
    {
        string json = await Get(DomandeUrl(corso));
        if (json == null) return null;

        JArray tests = ExtractItems(json);
        if (tests == null)
        {
            Debug.LogError("GalriroQuizManager: formato inatteso nella risposta domande: " + json);
            return null;
        }

        // An empty list counts as unavailable, like a failed request.
        if (tests.Count == 0)
        {
            Debug.LogWarning("GalriroQuizManager: nessuna domanda disponibile per il corso '" + corso + "'");
            return null;
        }

        List<Dictionary<string, object>> domande = new List<Dictionary<string, object>>();

        foreach (JToken obj in tests)
        {
            // Each item goes through a dictionary so the four identifier keys can be removed;
            // absent keys are ignored and all other keys are kept.
            Dictionary<string, object> domanda = JsonConvert.DeserializeObject<Dictionary<string, object>>(obj.ToString());
            domanda.Remove("corso");
            domanda.Remove("id_area");
            domanda.Remove("area");
            domanda.Remove("id_domanda");

            domande.Add(domanda);
        }

        return JsonConvert.SerializeObject(domande);
    }
}

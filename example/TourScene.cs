// The engine's part, for the example and the tests: builds the tour's scene as its scene file
// would, delivers what the engine delivers (messages, triggers, held keys, button clicks) and runs
// frames, as the main thread's synchronization context.
using System.Collections.Concurrent;
using System.Reflection;
using ChatGptNpc;
using MetaversePack.Runtime;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class TourScene : SynchronizationContext
{
    /// <summary>
    /// Static, so every TourScene in a process shares one listener and one record of chat requests.
    /// </summary>
    public static readonly StandInServers Servers = new();

    readonly ConcurrentQueue<Action> posted = new();
    /// <summary>
    /// Counts async void methods still in flight. Each such method calls OperationStarted when it
    /// starts and OperationCompleted when it ends.
    /// </summary>
    int running;

    public readonly GameObject Guide, Player;
    public readonly AIRoom[] Rooms;
    public AssetBundleDownload LoadingPanel;
    public GameObject RetryButton;

    public TourScene(bool water = true)
    {
        // The scene list and the held keys are static, so they are emptied first. Otherwise
        // objects of an earlier scene would keep getting messages.
        GameObject.scene.Clear();
        Input.held.Clear();
        // From here on this is the current context, so requests sent and async methods started on
        // this thread resume through Post, in a later Frame.
        SetSynchronizationContext(this);
        Addressables.RemoteLoadPath = Servers.Url + "/assets";

        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        if (water)
            new GameObject("Water").AddComponent<NVWaterShaders>();
        new GameObject("BuildTargets").AddComponent<BuildTargets_ITSTour>();
        new GameObject("Exit").AddComponent<Exit>();

        // The same context object is given to the handler as its starting context and to the rooms
        // manager.
        var sede = Context("Sede", "Sei la guida della sede.");
        Guide = new GameObject("Guide");
        Set(Guide.AddComponent<ChatBotNpc>(), ("answerText", Guide.AddComponent<TMP_Text>()));
        Set(Guide.AddComponent<ChatGptHandler>(), ("apiUrl", Servers.Url + "/v1/chat/completions"), ("apiKey", "chiave-di-prova"), ("currentContextInfo", sede));
        Set(Guide.AddComponent<ChatBotNpcInteractions>(),
            ("quizModeContextInfo", Context("QuizMode", "Fai le domande del test; [redo] lo ripete, [change] cambia corso.")),
            ("chatModeContextInfo", Context("ChatMode", "Rispondi sull'ITS.")));
        Set(Guide.AddComponent<GalriroQuizManager>(), ("baseUrl", Servers.Url),
            ("selezioneCorsoContextInfo", Context("SelezioneCorso", "Scegli un corso: [NOME CORSO], o [stop].", "[stop]")));
        Guide.AddComponent<LocomotionSimpleAgent>();

        Rooms = new[]
        {
            Room("Laboratorio", 10, ("Stampanti", "Tre stampanti 3D."), ("Banchi", "Dodici postazioni.")),
            Room("Aula", -10, ("Proiettore", "Per le lezioni."), ("Scaffali", "I libri di testo.")),
        };
        Set(new GameObject("AIRoomsManager").AddComponent<AIRoomsManager>(), ("sedeContextInfo", sede), ("aiRooms", Rooms));

        Player = AddPlayer(true);
        // Runs only after every field is set, so Awake and Start see a fully wired scene.
        Wake(GameObject.scene);
    }

    public GameObject AddPlayer(bool isMine)
    {
        var player = new GameObject("Player");
        player.AddComponent<PhotonView>().IsMine = isMine;
        player.AddComponent<AIRoomsActor>();
        return player;
    }

    public Collider Room(string name) => Rooms.First(room => room.roomArea.gameObject.name == name).roomArea;

    // A loading panel for the address wakes, as when its scene loads.
    public void Download(string address)
    {
        var panel = new GameObject("LoadingPanel");
        RetryButton = new GameObject("Retry");
        LoadingPanel = Set(panel.AddComponent<AssetBundleDownload>(), ("assetName", address),
            ("panelCanvasGroup", panel.AddComponent<CanvasGroup>()), ("infoText", panel.AddComponent<TMP_Text>()), ("buttonRetry", RetryButton));
        // Only the two new objects wake, because the rest of the scene already has.
        Wake(new[] { panel, RetryButton });
    }

    public GameObject ChildOf(Component parent) => GameObject.scene.FirstOrDefault(g => g.transform.parent == parent.transform);

    public void HoldForOneFrame(KeyCode key)
    {
        Input.held.Add(key);
        // Update sees the key during this single frame, and it is released before any later frame.
        Frame();
        Input.held.Remove(key);
    }

    // Update and OnGUI on every object, then the work posted to the main thread.
    public void Frame()
    {
        // Iterates over a copy, so objects made or destroyed during Update don't break the loop.
        // New objects get their first Update next frame.
        foreach (var gameObject in GameObject.scene.ToArray())
        {
            gameObject.SendMessage("Update");
            gameObject.SendMessage("OnGUI");
        }

        // Only work queued before this loop runs now. Work posted while it runs waits for the next
        // frame, so a chain of continuations advances one step per frame.
        for (int count = posted.Count; count > 0 && posted.TryDequeue(out var work); count--)
        {
            try { work(); }
            catch (Exception e) { Debug.LogError(e); }
        }
    }

    // Runs frames until no async work is left (ten seconds at most).
    public void RunFrames(Action afterFrame = null)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        do
        {
            Frame();
            afterFrame?.Invoke();
            Thread.Sleep(1);
        } while ((running > 0 || !posted.IsEmpty) && DateTime.UtcNow < end);
    }

    public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue(() => callback(state));
    public override void OperationStarted() => Interlocked.Increment(ref running);
    public override void OperationCompleted() => Interlocked.Decrement(ref running);

    static void Wake(IEnumerable<GameObject> objects)
    {
        // Every Awake runs before any Start, so Start can use singletons such as
        // ChatGptHandler.Instance that another object sets in its Awake.
        var awake = objects.ToArray();
        foreach (var gameObject in awake) gameObject.SendMessage("Awake");
        foreach (var gameObject in awake) gameObject.SendMessage("Start");
    }

    // A serialized field, as the scene file and the inspector see it.
    public static FieldInfo Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Sets private serialized fields by name and returns the target for chaining. An unknown name
    /// gives a null FieldInfo, and the call then throws.
    /// </summary>
    static T Set<T>(T target, params (string field, object value)[] fields)
    {
        foreach (var (field, value) in fields)
            Field(target, field).SetValue(target, value);
        return target;
    }

    static ChatGptContextInfo Context(string name, string text, params string[] tags) =>
        Set(new ChatGptContextInfo { name = name, contextText = text }, ("responseTags", tags.ToList()));

    static AIRoom Room(string name, float x, params (string title, string description)[] infos)
    {
        // The rooms lie along x, Laboratorio at 10 and Aula at -10. Each has a collider tagged
        // AIRoom, and the trigger messages pass that collider as the room.
        var area = new GameObject(name) { tag = "AIRoom" };
        area.transform.position = new Vector3(x, 0, 0);
        return new AIRoom
        {
            roomArea = area.AddComponent<Collider>(),
            roomDatas = infos.Select(info => Set(new InfoboxData { name = info.title }, ("title", info.title), ("description", info.description))).ToArray(),
        };
    }
}

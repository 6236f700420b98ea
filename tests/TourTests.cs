using ChatGptNpc;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in has static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TourTests
{
    // Built in the test's body, where the scene can become the main thread's synchronization context.
    TourScene built;
    /// <summary>
    /// Created lazily on first access, so a test that never touches the scene builds none.
    /// </summary>
    TourScene scene => built ??= new TourScene();
    GalriroQuizManager Quiz => scene.Guide.GetComponent<GalriroQuizManager>();
    static JArray LastReceived => TourScene.Servers.ChatReceived.Last();
    /// <summary>
    /// Index 0 is the first message of the request, which here carries the context prompt, as the
    /// assertions below rely on.
    /// </summary>
    static string Sent(int index) => (string)LastReceived[index]["content"];
    static string Context => ChatGptHandler.Instance.currentContextInfo.name;

    void Ask(string question)
    {
        ChatGptHandler.Instance.SendQuestion(question);
        scene.RunFrames();
    }

    void StartQuiz()
    {
        Quiz.StartQuizSelection();
        scene.RunFrames();
    }

    [Fact]
    public void EscapeQuitsOnlyWhileHeld()
    {
        int quits = 0;
        Action quit = () => quits++;
        Application.quitting += quit;
        // One plain frame first proves that merely running does not quit.
        scene.Frame();
        Assert.Equal(0, quits);
        scene.HoldForOneFrame(KeyCode.Escape);
        // The handler is detached before asserting because Application.quitting is static and
        // would otherwise count quits in later tests.
        Application.quitting -= quit;
        Assert.Equal(1, quits);
    }

    [Fact]
    public void DepthTextureOnlyWithTheWaterShader()
    {
        // Scenes are built directly rather than through the scene property, so that each
        // constructor reconfigures Camera.main in turn.
        new TourScene();
        Assert.Equal(DepthTextureMode.Depth, Camera.main.depthTextureMode);
        new TourScene(water: false);
        Assert.Equal(DepthTextureMode.None, Camera.main.depthTextureMode);
    }

    [Fact]
    public void EnteringARoomMakesTheGuideExplainIt()
    {
        var laboratorio = scene.Room("Laboratorio");
        AIRoomsManager.Instance.StartTour();
        scene.Player.SendMessage("OnTriggerEnter", laboratorio);
        scene.RunFrames();
        Assert.EndsWith("Stampanti: Tre stampanti 3D.\nBanchi: Dodici postazioni.\n", Sent(0));
        Assert.Equal("[room]", Sent(2));
        Assert.Equal(new Vector3(10, 0, 0), scene.Guide.transform.position);
        Assert.Equal(new Vector3(-1, 0, 0), scene.Guide.transform.forward);

        // After leaving the room, a plain question is sent with only the base guide prompt, so the
        // room text no longer leaks into the request.
        scene.Player.SendMessage("OnTriggerExit", laboratorio);
        Ask("ciao");
        Assert.Equal(new[] { "Sei la guida della sede.", "ciao" }, LastReceived.Select(m => (string)m["content"]));
    }

    [Fact]
    public void NoRoomPromptWithTheTourOffOrOutsideTheRooms()
    {
        // Counted first so the final check shows that nothing at all was sent.
        int sent = TourScene.Servers.ChatReceived.Count;
        // Entered before StartTour, so the tour is still off.
        scene.Player.SendMessage("OnTriggerEnter", scene.Room("Aula"));
        AIRoomsManager.Instance.StartTour();
        var corridor = new GameObject("Corridoio") { tag = "AIRoom" }.AddComponent<Collider>();
        // A collider tagged AIRoom that matches no configured room yields false.
        Assert.False(AIRoomsManager.Instance.FireRoomPromptIfExists(corridor).Result);
        scene.RunFrames();
        Assert.Equal(sent, TourScene.Servers.ChatReceived.Count);
        Assert.Equal(default, scene.Guide.transform.position);
    }

    [Fact]
    public void OnlyTheLocalPlayerKeepsItsRoomsActor()
    {
        // The false argument adds a non-local player.
        var other = scene.AddPlayer(false);
        other.SendMessage("Start");
        Assert.Null(other.GetComponent<AIRoomsActor>());
        Assert.NotNull(scene.Player.GetComponent<AIRoomsActor>());
    }

    [Fact]
    public void ChoosingACourseStartsItsQuiz()
    {
        StartQuiz();
        Assert.Equal("Sviluppo Web, Robotica", Sent(1));
        Ask("[Sviluppo Web]");
        Assert.Equal("QuizMode", Context);
        // The second message holds the quiz as JSON: four questions, each with exactly the keys
        // domanda and risposte in that order.
        var domande = JArray.Parse(Sent(1));
        Assert.Equal(4, domande.Count);
        Assert.All(domande, d => Assert.Equal(new[] { "domanda", "risposte" }, ((JObject)d).Properties().Select(p => p.Name)));

        // Redo must resend the same questions, while change returns to course selection.
        Ask("[redo]");
        Assert.Equal(domande, JArray.Parse(Sent(1)));
        Ask("[change]");
        Assert.Equal("SelezioneCorso(Clone)", Context);
    }

    [Fact]
    public void LegacyApiWithTooFewQuestionsRestartsTheSelection()
    {
        Quiz.apiVersion = GalriroQuizManager.ApiVersion.Legacy;
        // The private question count per area is set through reflection.
        TourScene.Field(Quiz, "numDomandePerArea").SetValue(Quiz, 1);
        StartQuiz();
        Assert.Equal("Sviluppo Web, Robotica, Turismo", Sent(1));
        int sent = TourScene.Servers.ChatReceived.Count;
        Ask("[Sviluppo Web]");
        // The final message of every request made since the count, in order.
        var asked = TourScene.Servers.ChatReceived.Skip(sent).Select(m => (string)m.Last["content"]);
        Assert.Equal(new[] { "[Sviluppo Web]", "[wrong]", "[start]" }, asked);
        Assert.Equal("SelezioneCorso(Clone)", Context);
    }

    [Fact]
    public void BriledorGetsItsOwnCourses()
    {
        Quiz.idITS = GalriroQuizManager.ItsId.Briledor;
        StartQuiz();
        Assert.Equal("Turismo", Sent(1));
    }

    [Fact]
    public void UnreachableApiIsLoggedAndKeepsTheContext()
    {
        var log = new StringWriter();
        Console.SetOut(log);
        // Port 9 on loopback is expected to refuse the connection, so the request fails and the
        // error is logged.
        Quiz.baseUrl = "http://127.0.0.1:9";
        StartQuiz();
        Assert.Contains("errore nella richiesta http://127.0.0.1:9/api/corsi/1: Cannot connect to destination host", log.ToString());
        Assert.Equal("Sede", Context);
    }

    [Fact]
    public void StopInTheSelectionStartsChatMode()
    {
        StartQuiz();
        Ask("[stop]");
        Assert.Equal("ChatMode", Context);
    }

    [Fact]
    public void DownloadInstantiatesTheAssetAndFadesThePanel()
    {
        // A successful download parents the clone under the panel, fades the panel out and keeps
        // retry hidden.
        scene.Download("Sede");
        scene.RunFrames();
        Assert.Equal("Sede(Clone)", scene.ChildOf(scene.LoadingPanel)?.name);
        Assert.Equal(0, scene.LoadingPanel.GetComponent<CanvasGroup>().alpha);
        Assert.False(scene.RetryButton.activeSelf);
    }

    [Fact]
    public void MissingAssetShowsTheErrorAndTheRetryButton()
    {
        scene.Download("nope");
        scene.RunFrames();
        Assert.Equal("Si è verificato un errore di rete. Non è stato possibile scaricare l'asset. (HTTP/1.1 404 Not Found)", scene.LoadingPanel.GetComponent<TMPro.TMP_Text>().text);
        Assert.True(scene.RetryButton.activeSelf);
        Assert.Null(scene.ChildOf(scene.LoadingPanel));
    }
}

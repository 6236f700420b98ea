// The start: builds the tour's scene, then reads typed commands until end of input or until the
// application quits, runs frames after each and prints what changed.
using ChatGptNpc;
using UnityEngine;

var scene = new TourScene();
var quiz = scene.Guide.GetComponent<GalriroQuizManager>();
// Holds the last printed value of each report line by name. Report prints a line only when it
// differs from this, so the first Report prints them all.
var shown = new Dictionary<string, string>();
bool quit = false;
// The flag is checked before each read, so a command that makes the application quit still
// finishes its turn before the loop ends.
Application.quitting += () =>
{
    Console.WriteLine("application quits");
    quit = true;
};

Report();
while (!quit && Console.ReadLine() is string line)
{
    // Splitting at the first space only keeps spaces in the argument: "say hello there" gives
    // "say" and "hello there". A blank line gives an empty command, which falls to default.
    string[] words = line.Trim().Split(' ', 2);
    string argument = words.Length > 1 ? words[1] : "";
    try
    {
        switch (words[0])
        {
            // Escape is held for exactly one frame, and continue skips the report and the frame
            // run below.
            case "esc": scene.HoldForOneFrame(KeyCode.Escape); continue;
            case "tour" when argument == "on": AIRoomsManager.Instance.StartTour(); break;
            case "tour" when argument == "off": AIRoomsManager.Instance.EndTour(); break;
            // Room throws if no room has that name. The catch below prints the message and the
            // loop goes on.
            case "enter": scene.Player.SendMessage("OnTriggerEnter", scene.Room(argument)); break;
            case "leave": scene.Player.SendMessage("OnTriggerExit", scene.Room(argument)); break;
            case "say": ChatGptHandler.Instance.SendQuestion(argument); break;
            case "quiz": quiz.StartQuizSelection(); break;
            case "download": scene.Download(argument); break;
            case "retry": scene.LoadingPanel.DownloadAssetBundle(); break;
            default:
                Console.WriteLine("unknown command (README.md lists them)");
                continue;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine(e.Message);
    }

    Report();
    // Report runs after each frame, so replies that arrive over several frames print as they land.
    scene.RunFrames(Report);
}

// Prints each line of the scene's state that differs from the last time.
void Report()
{
    var guide = scene.Guide.transform;
    var agent = LocomotionSimpleAgent.Instance;
    // Reads a private field of the agent by reflection. An empty Vector3? or a null Transform
    // boxes to null, which means no lock.
    bool Locked(string field) => TourScene.Field(agent, field).GetValue(agent) != null;
    var received = TourScene.Servers.ChatReceived;
    var state = new Dictionary<string, string>
    {
        ["camera depth texture"] = Camera.main.depthTextureMode.ToString(),
        ["guide"] = $"at {guide.position}, facing {guide.forward}" +
            (Locked("lockedPosition") ? ", held there" : "") + (Locked("lookTarget") ? ", turned to the player" : ""),
        ["guide says"] = scene.Guide.GetComponent<TMPro.TMP_Text>().text,
        ["guide context"] = ChatGptHandler.Instance.currentContextInfo.name,
        ["model received"] = received.IsEmpty ? "nothing"
            : $"request {received.Count}" + string.Concat(received.Last().Select(m => $"\n  {m["role"]}: {m["content"]}")),
    };
    // This is null until a download command runs, and false again once the panel is destroyed.
    if (scene.LoadingPanel)
    {
        state["loading panel"] = scene.LoadingPanel.GetComponent<TMPro.TMP_Text>().text;
        state["panel alpha"] = scene.LoadingPanel.GetComponent<CanvasGroup>().alpha.ToString();
        state["retry button"] = scene.RetryButton.activeSelf ? "shown" : "hidden";
        state["instantiated"] = scene.ChildOf(scene.LoadingPanel)?.name ?? "nothing";
    }

    foreach (var (name, value) in state)
        if (!shown.TryGetValue(name, out var old) || old != value)
            Console.WriteLine($"{name}: {(shown[name] = value)}");
}

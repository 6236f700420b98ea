// Stand-ins for the servers the tour talks to, on one HttpListener at a free port of 127.0.0.1:
// the chat model (OpenAI-style chat completions, answering with the visitor's last message),
// the institute's quiz API (new and legacy, from quiz.json) and the asset host (files under assets/).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

public class StandInServers
{
    public readonly string Url;
    public readonly ConcurrentQueue<JArray> ChatReceived = new(); // each chat request's messages
    readonly JObject quiz = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "quiz.json")));

    public StandInServers()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var query = request.QueryString;
        string[] path = request.Url.AbsolutePath.Split('/').Select(Uri.UnescapeDataString).ToArray();
        string file = Path.Combine(AppContext.BaseDirectory, "assets", path.Last());
        bool authorized = path.Length < 4 || request.Headers["Authorization"] == "Bearer " + quiz["tokens"][path[3]];
        byte[] body = null;
        JToken json = null;

        // Any Authorization header and any model name are accepted here, whereas the real chat
        // completions API refuses a missing or wrong key with 401.
        if (request.Url.AbsolutePath == "/v1/chat/completions")
        {
            var messages = (JArray)JObject.Parse(new StreamReader(request.InputStream).ReadToEnd())["messages"];
            ChatReceived.Enqueue(messages);
            var answer = messages.Last(m => (string)m["role"] == "user")["content"];
            // The reply holds only the message, whereas real responses also carry an id, a finish
            // reason and token usage.
            json = new JObject { ["choices"] = new JArray(new JObject { ["message"] = new JObject { ["role"] = "assistant", ["content"] = answer } }) };
        }
        else if (path[1] == "assets" && path.Length == 3 && File.Exists(file))
            body = File.ReadAllBytes(file);
        else if (request.Url.AbsolutePath == "/api/server.php")
            json = query["query"] == "corsi" ? quiz["corsi"]
                : query["query"] == "domande_test_attitudinale" && int.Parse(query["num_domande_area"]) is var n ? Domande(null, query["corso"], n < 2 ? 0 : n) : null;
        else if (authorized && path.Length == 4 && path[2] == "corsi")
            json = new JObject { ["data"] = new JArray(quiz["corsi"].Where(c => (string)c["id_its"] == path[3])) };
        else if (authorized && path.Length == 6 && path[2] == "simulatore-test")
            json = new JObject { ["data"] = Domande(path[3], path[4], int.Parse(path[5])) };

        body ??= json == null ? null : Encoding.UTF8.GetBytes(json.ToString());
        context.Response.StatusCode = body != null ? 200 : authorized ? 404 : 401;
        context.Response.OutputStream.Write(body ?? Array.Empty<byte>());
        context.Response.Close();
    }

    /// <summary>The course's questions, the first perArea of each area; an institute given, only its own courses.</summary>
    JArray Domande(string idIts, string corso, int perArea) => new(quiz["domande"]
        .Where(d => (string)d["corso"] == corso && (idIts == null || quiz["corsi"].Any(c => (string)c["id_its"] == idIts && (string)c["nome"] == corso)))
        .GroupBy(d => (string)d["id_area"])
        .SelectMany(area => area.Take(perArea)));
}

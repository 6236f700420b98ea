/*
 * Builds an OpenAI-style chat completions request and posts it with a bearer key. The request
 * holds one system message, then the kept conversation, then the new question. The system message
 * is the current context's text followed by every added system info. The reply is shown on the
 * ChatBotNpc found in Awake and then matched against the current context's response actions. Awake
 * must run before SendQuestion, because it sets Instance and the ChatBotNpc.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ChatGptNpc
{
    /// <summary>
    /// Asks the chat model with the current context and shows the reply on the ChatBotNpc.
    /// </summary>
    public class ChatGptHandler : MonoBehaviour
    {
        public static ChatGptHandler Instance;

        [SerializeField] private string apiUrl;
        [SerializeField] private string apiKey;
        [SerializeField] private string model = "gpt-4o-mini";
        public ChatGptContextInfo currentContextInfo;

        // Keyed texts sent as system context with every question.
        private readonly Dictionary<string, string> systemInfos = new Dictionary<string, string>();
        // The kept conversation: questions that are not one-shot, with their context and reply.
        private readonly List<JObject> payloadCache = new List<JObject>();
        private ChatBotNpc chatBotNpc;

        private void Awake()
        {
            Instance = this;
            chatBotNpc = GetComponent<ChatBotNpc>();
        }

        public void SwitchContextInfo(ChatGptContextInfo info)
        {
            currentContextInfo = info;
        }

        public void AddNewSystemInfo(string key, string text)
        {
            systemInfos[key] = text;
        }

        public void RemoveSystemInfo(string key)
        {
            systemInfos.Remove(key);
        }

        public void ClearPayloadCache()
        {
            payloadCache.Clear();
        }

        public async void SendQuestion(string question, bool oneShot = false, string additionalChatGptContext = null)
        {
            List<JObject> asked = new List<JObject>();
            if (!string.IsNullOrEmpty(additionalChatGptContext))
                asked.Add(Message("system", additionalChatGptContext));
            asked.Add(Message("user", question));

            // With context text A and infos B and C, the system message is "A\nB\nC". The infos
            // follow the dictionary's enumeration order, and the system message is rebuilt for
            // every question, so a later context switch or info change takes effect on the next
            // request.
            string systemText = string.Join("\n", systemInfos.Values.Prepend(currentContextInfo.contextText));
            // The order is system, then the kept conversation, then this question's optional extra
            // system message and the user question. Only the cache carries earlier turns.
            JArray messages = new JArray(payloadCache.Prepend(Message("system", systemText)).Concat(asked));
            JObject payload = new JObject { ["model"] = model, ["messages"] = messages };

            using UnityWebRequest www = UnityWebRequest.Post(apiUrl, payload.ToString(), "application/json");
            www.SetRequestHeader("Authorization", "Bearer " + apiKey);
            await www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("ChatGptHandler: errore nella richiesta: " + www.error);
                // On failure nothing is cached and nothing is shown, so the question leaves no
                // trace in the conversation.
                return;
            }

            // A body without choices[0].message.content throws here. Because the method is async
            // void, the exception goes to the synchronization context and not to the caller.
            string answer = (string)JObject.Parse(www.downloadHandler.text)["choices"][0]["message"]["content"];
            // One-shot exchanges leave the cache as it was. Otherwise the extra system message is
            // cached along with the question and the answer.
            if (!oneShot)
            {
                payloadCache.AddRange(asked);
                payloadCache.Add(Message("assistant", answer));
            }

            chatBotNpc.ShowAnswer(answer);
            // The answer is already on screen when the action runs. Only the first matching tag's
            // action fires.
            currentContextInfo.FindResponseAction(answer)?.Invoke();
        }

        private static JObject Message(string role, string content)
        {
            return new JObject { ["role"] = role, ["content"] = content };
        }
    }
}

/*
 * Switches the shared ChatGptHandler to the chat-mode context and empties its kept conversation,
 * so earlier exchanges are not sent again.
 */
using UnityEngine;

namespace ChatGptNpc
{
    public class ChatBotNpcInteractions : MonoBehaviour
    {
        public ChatGptContextInfo quizModeContextInfo;
        [SerializeField] private ChatGptContextInfo chatModeContextInfo;

        public void StartChatMode()
        {
            ChatGptHandler.Instance.SwitchContextInfo(chatModeContextInfo);
            ChatGptHandler.Instance.ClearPayloadCache();
        }
    }
}

using TMPro;
using UnityEngine;

namespace ChatGptNpc
{
    /// <summary>
    /// The guide's speech: shows the chat model's answer.
    /// </summary>
    public class ChatBotNpc : MonoBehaviour
    {
        [SerializeField] private TMP_Text answerText;

        public void ShowAnswer(string answer)
        {
            answerText.SetText(answer);
        }

        public void StopAnswer()
        {
            answerText.SetText("");
        }
    }
}

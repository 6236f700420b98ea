using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChatGptNpc
{
    /// <summary>
    /// A context for the chat model: the prompt and the response tags its replies may carry.
    /// </summary>
    public class ChatGptContextInfo : ScriptableObject
    {
        public string contextText;
        [SerializeField] private List<string> responseTags = new List<string>();

        // Runtime only, so a clone made with Instantiate starts without them.
        private readonly Dictionary<string, Action> responseActions = new Dictionary<string, Action>();

        public void AddResponseAction(string tag, Action action)
        {
            responseActions[tag] = action;
        }

        public bool ResponseActionExists(string tag)
        {
            return responseTags.Contains(tag) || responseActions.ContainsKey(tag);
        }

        /// <summary>
        /// The action of the first tag that the reply contains, or null.
        /// </summary>
        public Action FindResponseAction(string reply)
        {
            return responseActions.FirstOrDefault(pair => reply.Contains(pair.Key)).Value;
        }
    }
}

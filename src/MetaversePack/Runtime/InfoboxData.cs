/*
 * Holds a title and a description and hands them out as an InfoboxDataInfoContent in an already
 * completed Task, so awaiting it never waits.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace MetaversePack.Runtime
{
    public class InfoboxData : ScriptableObject
    {
        [SerializeField] private string title;
        [SerializeField] private string description;

        public Task<InfoboxDataInfoContent> GetDescriptionData()
        {
            return Task.FromResult(new InfoboxDataInfoContent { title = title, description = description });
        }
    }

    public class InfoboxDataInfoContent
    {
        public string title;
        public string description;
    }
}

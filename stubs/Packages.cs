// Stand-ins for the components that come from packages: TextMeshPro's text, Photon's network view
// and the water shader asset's marker component.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; }
        public void SetText(string sourceText) => text = sourceText;
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        /// <summary>Set by the host: whether the local client owns this object.</summary>
        public bool IsMine { get; set; }
    }
}

public class NVWaterShaders : MonoBehaviour { }

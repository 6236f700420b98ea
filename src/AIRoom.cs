using MetaversePack.Runtime;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Serializable so rooms can be edited as array elements in the manager inspector.
/// </summary>
[System.Serializable]
public class AIRoom
{
    ///<summary>
    ///Collider in cui viene scatenata la domanda per spiegare la stanza in questione
    /// </summary>
    public Collider roomArea;
    ///<summary>
    ///Dati della stanza letti dall'AI
    /// </summary>
    [FormerlySerializedAs("roomData")] public InfoboxData[] roomDatas;
}

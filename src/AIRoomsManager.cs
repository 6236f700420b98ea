/*
 * Turns a room collider into a chatbot prompt: it matches the collider to a configured room, joins
 * each infobox's title and description, stores the text as system info under the key "room" and
 * sends the "[room]" question. A counter shared with StopReply drops a fetch that finishes after
 * the visitor has left the room or entered another one. Instance is assigned in Awake, so callers
 * need that to have run first.
 */
using System.Linq;
using System.Threading.Tasks;
using ChatGptNpc;
using MetaversePack.Runtime;
using UnityEngine;

public class AIRoomsManager : MonoBehaviour
{
    public static AIRoomsManager Instance;

    [SerializeField] private ChatGptContextInfo sedeContextInfo;
    [SerializeField] private AIRoom[] aiRooms;

    [HideInInspector] public bool tourActive;
    
    private ChatBotNpc chatBotNpc;
    /// <summary>
    /// Generation counter: each prompt and each StopReply increments it, so a prompt whose captured
    /// value no longer matches has been superseded.
    /// </summary>
    private int roomPrompt;

    private void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        chatBotNpc = ChatGptHandler.Instance.GetComponent<ChatBotNpc>();
    }

    AIRoom GetRoomFromCollider(Collider collider)
    {
        // Returns null when no configured room uses this collider.
        return aiRooms.FirstOrDefault(room => room.roomArea == collider);
    }

    public async Task<bool> FireRoomPromptIfExists(Collider collider)
    {
        // Outside a tour it returns true without doing anything, as a stale prompt does; false
        // only means that no room matches the collider.
        if (!tourActive)
            return true;
        
        AIRoom room = GetRoomFromCollider(collider);
        if (room == null)
            return false;

        chatBotNpc.StopAnswer();
        string roomInfoData = "";
        int prompt = ++roomPrompt;
        
        foreach (InfoboxData data in room.roomDatas)
        {
            InfoboxDataInfoContent dataInfo = await data.GetDescriptionData();
            roomInfoData += dataInfo.title + ": " + dataInfo.description + "\n";
        }

        // The visitor left (StopReply) or entered another room while the data was fetched.
        if (prompt != roomPrompt)
            return true;

        string internalText = "Ecco le informazioni sulla stanza in cui ti trovi tu e l'utente: " + roomInfoData;

        LocomotionSimpleAgent.Instance.LockOnPosition(collider.transform.position);
        ChatGptHandler.Instance.AddNewSystemInfo("room", internalText);
        ChatGptHandler.Instance.SendQuestion("[room]", true, additionalChatGptContext:"Quando l'utente dice [room], tu spieghi la stanza in cui vi trovate. Non specificare il nome della sede, parla solo della stanza.");

        return true;
    }
    
    public void StopReply()
    {
        roomPrompt++;
        LocomotionSimpleAgent.Instance.UnlockMovement();
        LocomotionSimpleAgent.Instance.ReleaseLockForLooking();
        ChatGptHandler.Instance.RemoveSystemInfo("room");
        ChatGptHandler.Instance.ClearPayloadCache();
    }

    public void StartTour()
    {
        tourActive = true;
    }
    
    public void EndTour()
    {
        tourActive = false;
    }
}

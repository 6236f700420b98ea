/*
 * Only on the locally owned avatar, entering a room-tagged trigger during a tour requests that
 * room's description and makes the agent look at this object; leaving the trigger cancels the
 * reply and releases the look.
 */
using Photon.Pun;
using UnityEngine;

public class AIRoomsActor : MonoBehaviour
{
    void Start()
    {
        // Removing the component from copies owned by other players keeps them from firing room
        // prompts here.
        if (!TryGetComponent(typeof(PhotonView), out var pV) || !(pV as PhotonView).IsMine)
        {
            Destroy(this);
        }
    }
    
    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("AIRoom") && AIRoomsManager.Instance.tourActive)
        {
            AIRoomsManager.Instance.FireRoomPromptIfExists(other);
            LocomotionSimpleAgent.Instance.SetLockForLooking(transform);
        }
    }
    
    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("AIRoom") && AIRoomsManager.Instance.tourActive)
        {
            AIRoomsManager.Instance.StopReply();
            LocomotionSimpleAgent.Instance.ReleaseLockForLooking();
        }
    }
}

using UnityEngine;

/// <summary>
/// The guide NPC's movement: can be held on a position and turned to look at a target.
/// </summary>
public class LocomotionSimpleAgent : MonoBehaviour
{
    public static LocomotionSimpleAgent Instance;

    private Vector3? lockedPosition;
    private Transform lookTarget;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        if (lockedPosition.HasValue)
            transform.position = lockedPosition.Value;
        if (lookTarget)
            transform.LookAt(lookTarget);
    }

    public void LockOnPosition(Vector3 position)
    {
        lockedPosition = position;
        transform.position = position;
    }

    public void UnlockMovement()
    {
        lockedPosition = null;
    }

    public void SetLockForLooking(Transform target)
    {
        lookTarget = target;
    }

    public void ReleaseLockForLooking()
    {
        lookTarget = null;
    }
}

using UnityEngine;

/// <summary>
/// Base for the per-build setup scripts; each build target overrides Awake.
/// </summary>
public class BuildTargets : MonoBehaviour
{
    protected virtual void Awake()
    {
    }
}

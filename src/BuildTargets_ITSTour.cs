/*
 * Turns on camera depth textures when the scene contains an NVWaterShaders object.
 */
using UnityEngine;

public class BuildTargets_ITSTour : BuildTargets
{
    
    protected override void Awake()
    {
        base.Awake();

        if (FindAnyObjectByType<NVWaterShaders>())
        {
            Camera.main.depthTextureMode = DepthTextureMode.Depth;
        }
    }
}

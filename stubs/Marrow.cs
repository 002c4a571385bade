// Stand-in for the game's Il2CppSLZ.Marrow rig and its grips.
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class RigManager : Component
{
    public Vector3 position, forward, checkpointPosition, checkpointFwd;
    public bool ragdolled;
}

public class Grip : Component
{
    public bool IsInteractionDisabled { get; private set; }

    public void DisableInteraction() => IsInteractionDisabled = true;

    public void EnableInteraction() => IsInteractionDisabled = false;
}

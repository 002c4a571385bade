// Stand-in for LabFusion: the lobby, the local rig and what acts on it, and remote grabbers.
using Il2CppSLZ.Marrow;
using LabFusion.Data;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Data
{
    public static class RigData
    {
        public static RigRefs? Refs;

        public static bool HasPlayer => Refs != null;
    }

    public class RigRefs
    {
        public RigManager? RigManager;
        public Grip[]? RigGrips;

        public bool IsValid => RigManager != null;
    }
}

namespace LabFusion.Entities
{
    public record NetworkPlayer(PlayerID PlayerID, RigRefs RigRefs)
    {
        public static List<NetworkPlayer> Players { get; } = [];
    }

    public class RigGrabber
    {
        public Grip? Held { get; private set; }

        public void Attach(Grip grip) => Held = grip.IsInteractionDisabled ? null : grip;
    }
}

namespace LabFusion.Player
{
    public record PlayerID(bool IsMe);

    public static class LocalHealth
    {
        public static event Action? OnRespawn;

        public static void Respawn() => OnRespawn?.Invoke();
    }

    public static class LocalRagdoll
    {
        public static void ToggleRagdoll(bool ragdolled) => RigData.Refs!.RigManager!.ragdolled = ragdolled;
    }

    public static class LocalPlayer
    {
        /// <summary>
        /// This teleport only overwrites the two fields; in the game the rig itself is moved.
        /// </summary>
        public static void TeleportToPosition(Vector3 position, Vector3 forward) =>
            (RigData.Refs!.RigManager!.position, RigData.Refs.RigManager.forward) = (position, forward);
    }
}

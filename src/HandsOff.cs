/*
 * Stops other players in a Fusion session from grabbing the local player's body grips, with a
 * BoneMenu toggle and a pause around respawns. A Harmony prefix on RigGrabber.Attach disables
 * interaction on a grip owned by the local rig before the attach runs, and a finalizer turns it
 * back on afterwards. A respawn switches protection off and sets two deadlines that OnUpdate
 * checks every frame. At 750 ms it unragdolls the player, teleports them one unit above the
 * checkpoint and zeroes rig velocity. At 2 s it restores the user's menu choice.
 */
using System;
using BoneLib.BoneMenu;
using HarmonyLib;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(HandsOffPrototype.HandsOff), "Hands Off", "1.0.0", "syrazo_7")]

namespace HandsOffPrototype;

public sealed class HandsOff : MelonMod
{
    private const string HarmonyId = "syrazo7.handsoff";
    /// <summary>
    /// The patch reads only this flag. It is true when the user has protection on and no respawn
    /// suspension is active.
    /// </summary>
    internal static bool ProtectionEnabled { get; private set; } = true;
    private HarmonyLib.Harmony? _harmony;
    private static bool _deathSuspend;
    private static DateTime _resumeAtUtc;
    private static bool _respawnRecoveryPending;
    private static DateTime _respawnRecoveryAtUtc;
    /// <summary>
    /// Holds the menu choice apart from ProtectionEnabled so it can be restored once a respawn
    /// suspension ends.
    /// </summary>
    private static bool _userWantsProtection = true;

    public override void OnInitializeMelon()
    {
        Page page = Page.Root.CreatePage("Hands Off", Color.cyan, 0, true);
        page.CreateBool("Stop others grabbing me", Color.green, true, SetEnabled);

        Page credits = page.CreatePage("Credits", Color.magenta, 0, true);
        credits.CreateFunction("Creator: syrazo_7", Color.cyan, NoOp);
        credits.CreateFunction("AI assistant: OpenAI Codex", Color.yellow, NoOp);
        credits.CreateFunction("Made with AI assistance", Color.green, NoOp);

        LocalHealth.OnRespawn += ScheduleRespawnRecovery;

        _harmony = new HarmonyLib.Harmony(HarmonyId);
        // Applies every HarmonyPatch class in this assembly, including RigGrabberAttachPatch
        // below.
        _harmony.PatchAll(typeof(HandsOff).Assembly);
        MelonLogger.Msg("Hands Off 1.0.0 loaded. Protection starts enabled. This mod was made with AI assistance.");
    }

    public override void OnDeinitializeMelon()
    {
        ProtectionEnabled = false;
        LocalHealth.OnRespawn -= ScheduleRespawnRecovery;
        _harmony?.UnpatchSelf();
        _harmony = null;
    }

    private static void SetEnabled(bool value)
    {
        _userWantsProtection = value;
        // While a respawn suspension is active, switching on only records the wish. For example,
        // turning it on 1 s after a respawn leaves protection off until OnUpdate reaches the 2 s
        // deadline.
        ProtectionEnabled = value && !_deathSuspend;
        MelonLogger.Msg($"Stop others grabbing me: {(value ? "ON" : "OFF")}");
    }

    private static void NoOp() { }

    private static void ScheduleRespawnRecovery()
    {
        DateTime now = DateTime.UtcNow;
        _deathSuspend = true;
        ProtectionEnabled = false;
        _respawnRecoveryPending = true;
        // Recovery runs at +750 ms, before protection resumes at +2 s, so the body is moved while
        // grips are unguarded. A second respawn inside the window pushes both deadlines later.
        _respawnRecoveryAtUtc = now.AddMilliseconds(750);
        _resumeAtUtc = now.AddSeconds(2);
        MelonLogger.Msg("Respawn recovery scheduled.");
    }

    public override void OnUpdate()
    {
        DateTime now = DateTime.UtcNow;
        // The pending flag is cleared before recovery runs, so recovery happens once per scheduled
        // respawn even if it throws.
        if (_respawnRecoveryPending && now >= _respawnRecoveryAtUtc)
        {
            _respawnRecoveryPending = false;
            RecoverRespawnPosition();
        }

        if (_deathSuspend && now >= _resumeAtUtc)
        {
            _deathSuspend = false;
            ProtectionEnabled = _userWantsProtection;
            MelonLogger.Msg($"Protection {(ProtectionEnabled ? "resumed" : "remains off")} after respawn.");
        }
    }

    private static void RecoverRespawnPosition()
    {
        try
        {
            // The explicit null comparison also catches a destroyed Unity object that the pattern
            // match would accept.
            if (!RigData.HasPlayer || RigData.Refs?.RigManager is not { } rigManager || rigManager == null)
            {
                return;
            }

            Vector3 respawnPosition = rigManager.checkpointPosition + Vector3.up;
            LocalRagdoll.ToggleRagdoll(false);
            LocalPlayer.TeleportToPosition(respawnPosition, rigManager.checkpointFwd);
            ClearRigVelocity(rigManager);
            MelonLogger.Msg("Respawn recovery: unragdolled, moved above the checkpoint, and cleared rig velocity.");
        }
        catch (Exception exception)
        {
            MelonLogger.Warning($"Hands Off could not correct the respawn position: {exception.Message}");
        }
    }

    private static void ClearRigVelocity(Il2CppSLZ.Marrow.RigManager rigManager)
    {
        // Inactive children are included. Kinematic bodies are skipped because physics does not
        // drive their velocity.
        foreach (Rigidbody body in rigManager.GetComponentsInChildren<Rigidbody>(true))
        {
            if (body != null && !body.isKinematic)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }
    }

    internal static bool IsLocalPlayerGrip(Il2CppSLZ.Marrow.Grip? targetGrip)
    {
        // Uses the first player whose ID is marked as local. If that player's rig references are
        // missing or invalid, no grip counts as local.
        foreach (NetworkPlayer player in NetworkPlayer.Players)
        {
            if (player is { PlayerID.IsMe: true })
            {
                RigRefs refs = player.RigRefs;
                if (refs is null || !refs.IsValid || refs.RigGrips is null)
                {
                    return false;
                }

                foreach (Il2CppSLZ.Marrow.Grip localGrip in refs.RigGrips)
                {
                    if (localGrip != null && localGrip == targetGrip)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        return false;
    }
}

[HarmonyPatch(typeof(RigGrabber), "Attach")]
internal static class RigGrabberAttachPatch
{
    /// <summary>
    /// __state is true only when this prefix disabled the grip, so the finalizer re-enables just
    /// those grips and leaves grips that were already disabled alone. The prefix always returns
    /// true, so the original Attach still runs.
    /// </summary>
    private static bool Prefix(Il2CppSLZ.Marrow.Grip grip, ref bool __state)
    {
        __state = false;
        if (!HandsOff.ProtectionEnabled || grip == null)
        {
            return true;
        }

        try
        {
            if (!HandsOff.IsLocalPlayerGrip(grip) || grip.IsInteractionDisabled)
            {
                return true;
            }

            grip.DisableInteraction();
            __state = true;
            return true;
        }
        catch (Exception exception)
        {
            MelonLogger.Warning($"Hands Off could not guard a Fusion grip: {exception.Message}");
            return true;
        }
    }

    /// <summary>
    /// Harmony runs this after Attach even if Attach threw. Returning __exception passes the
    /// original exception on unchanged, or null when there was none.
    /// </summary>
    private static Exception? Finalizer(Il2CppSLZ.Marrow.Grip grip, bool __state, Exception __exception)
    {
        if (__state && grip != null)
        {
            try
            {
                grip.EnableInteraction();
            }
            catch (Exception exception)
            {
                MelonLogger.Warning($"Hands Off could not restore a Fusion grip: {exception.Message}");
            }
        }

        return __exception;
    }
}

/*
 * xUnit tests load the mod through its MelonInfo attribute against the stubs and check its menu,
 * the refusal of remote grabs on the local player's grips, the toggle, unload cleanup, and the
 * pause and rig recovery after a respawn. xUnit builds a new instance for each test, whose
 * constructor resets the shared static state (console output, root menu, player list, RigData) and
 * loads the mod; Dispose unloads it again. Timing tests sleep real time and then call OnUpdate
 * once, so the mod sees the whole interval in a single update.
 */
using System.Reflection;
using BoneLib.BoneMenu;
using HandsOffPrototype;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace HandsOffTests;

// The mod's state and Harmony's patches are process-wide, so the tests stay in one class.
public sealed class HandsOffTests : IDisposable
{
    /// <summary>
    /// A forward of (1, 0, 0) lets the recovery's facing be told apart from the rig's default zero
    /// vector.
    /// </summary>
    private readonly RigManager _rig = new() { checkpointPosition = new(0, 3, 0), checkpointFwd = new(1, 0, 0) };
    private readonly Grip _localGrip = new(), _otherGrip = new();
    private readonly RigGrabber _grabber = new();
    /// <summary>
    /// Receives all console output, including the "[mod] " lines of MelonLogger that the respawn
    /// tests match.
    /// </summary>
    private readonly StringWriter _log = new();
    private readonly MelonMod _mod;
    private readonly Element _toggle;

    public HandsOffTests()
    {
        // SetOut redirects console output for the whole process, so each test replaces the
        // previous test's writer.
        Console.SetOut(_log);
        Page.Root.Elements.Clear();
        NetworkPlayer.Players.Clear();
        RigData.Refs = new RigRefs { RigManager = _rig, RigGrips = [_localGrip] };
        NetworkPlayer.Players.Add(new(new PlayerID(false), new RigRefs()));
        NetworkPlayer.Players.Add(new(new PlayerID(true), RigData.Refs));
        _mod = (MelonMod)Activator.CreateInstance(typeof(HandsOff).Assembly.GetCustomAttribute<MelonInfoAttribute>()!.SystemType)!;
        _mod.OnInitializeMelon();
        // The toggle is the first element of the only page on the root menu.
        _toggle = ((Page)Page.Root.Elements.Single()).Elements[0];
        // An unload turns protection off and a load does not turn it on, so each test turns it on.
        _toggle.Select();
        // Two selects leave Value at its start value, which the load test checks is true, and the
        // callback last receives true.
        _toggle.Select();
    }

    public void Dispose() => _mod.OnDeinitializeMelon();

    private bool Grabs(Grip grip)
    {
        _grabber.Attach(grip);
        // Any refusal of a grip whose interaction is enabled comes from the mod, not from Attach.
        return _grabber.Held == grip;
    }

    private void UpdateAfter(int milliseconds)
    {
        Thread.Sleep(milliseconds);
        _mod.OnUpdate();
    }

    [Fact]
    public void LoadRegistersTheModAndBuildsItsMenu()
    {
        Assert.IsType<HandsOff>(_mod);
        Page page = (Page)Page.Root.Elements.Single();
        Assert.Equal("Hands Off", page.Name);
        Assert.Equal(["Stop others grabbing me", "Credits"], page.Elements.Select(element => element.Name));
        Assert.True(((BoolElement)_toggle).Value);
        // The credits page holds three elements.
        Assert.Equal(3, ((Page)page.Elements[1]).Elements.Count);
    }

    [Fact]
    public void UnloadRemovesThePatchAndTheRespawnHandler()
    {
        _mod.OnDeinitializeMelon();
        Assert.True(Grabs(_localGrip));
        // After unload a local grip attaches, no patch remains under the mod's Harmony id, and
        // respawning logs nothing containing "Respawn", so the handler is gone.
        Assert.False(Harmony.HasAnyPatches("syrazo7.handsoff"));
        LocalHealth.Respawn();
        Assert.DoesNotContain("Respawn", _log.ToString());
    }

    [Fact]
    public void RemoteGrabOfALocalGripIsRefusedAndOtherGripsAttach()
    {
        Assert.False(Grabs(_localGrip));
        // The refusal leaves the grip's interaction flag untouched.
        Assert.False(_localGrip.IsInteractionDisabled);
        Assert.True(Grabs(_otherGrip));
    }

    [Fact]
    public void ToggleTurnsProtectionOffAndOn()
    {
        _toggle.Select();
        Assert.True(Grabs(_localGrip));
        _toggle.Select();
        Assert.False(Grabs(_localGrip));
    }

    [Fact]
    public void ProtectionLeavesDisabledGripsAndInvalidRigsAlone()
    {
        _localGrip.DisableInteraction();
        Grabs(_localGrip);
        // A grip that was already disabled stays disabled after the mod handles the grab.
        Assert.True(_localGrip.IsInteractionDisabled);
        _localGrip.EnableInteraction();
        UnityEngine.Object.Destroy(_rig);
        // A destroyed rig compares equal to null, so RigRefs.IsValid is false and the grab goes
        // through.
        Assert.True(Grabs(_localGrip));
    }

    [Fact]
    public void RespawnPausesProtectionThenRecoversTheRig()
    {
        Rigidbody body = new() { angularVelocity = new(2, 0, 0) };
        Rigidbody kinematicBody = new() { isKinematic = true, velocity = new(0, -9, 0) };
        _rig.Children.Add(body);
        body.Children.Add(kinematicBody);
        _rig.ragdolled = true;
        LocalHealth.Respawn();
        // Right after the respawn, protection is paused and the rig has not moved yet.
        Assert.True(Grabs(_localGrip));
        Assert.Equal(Vector3.zero, _rig.position);

        UpdateAfter(800);
        // After 800 ms the rig stands at the checkpoint plus Vector3.up, (0, 3, 0) + (0, 1, 0) =
        // (0, 4, 0), faces checkpointFwd and is no longer ragdolled.
        Assert.Equal((new Vector3(0, 4, 0), _rig.checkpointFwd, false), (_rig.position, _rig.forward, _rig.ragdolled));
        Assert.Equal(Vector3.zero, body.angularVelocity);
        // The loose body's spin is cleared while the kinematic body keeps its velocity.
        Assert.Equal(new Vector3(0, -9, 0), kinematicBody.velocity);

        UpdateAfter(1300);
        // By 2100 ms in total the pause is over and local grips are refused again.
        Assert.False(Grabs(_localGrip));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ChoiceMadeDuringTheRespawnPauseAppliesWhenItEnds(bool finalChoice)
    {
        LocalHealth.Respawn();
        // One select turns protection off (finalChoice false) and two selects leave it on; either
        // way grabs attach until the pause ends.
        _toggle.Select();
        if (finalChoice)
        {
            _toggle.Select();
        }

        Assert.True(Grabs(_localGrip));
        UpdateAfter(2100);
        // After the pause the last choice holds: off lets the grab through, on refuses it.
        Assert.Equal(!finalChoice, Grabs(_localGrip));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RespawnWithoutARigSkipsRecoveryAndStillResumes(bool destroyRig)
    {
        if (destroyRig)
        {
            UnityEngine.Object.Destroy(_rig);
        }
        else
        {
            // Either way no valid rig is left: a null Refs, or a destroyed rig that compares equal
            // to null.
            RigData.Refs = null;
        }

        LocalHealth.Respawn();
        UpdateAfter(2100);
        // The rig keeps its default position, so no recovery ran.
        Assert.Equal(Vector3.zero, _rig.position);
        // No other log line comes between scheduling and resuming, so the missing rig is skipped
        // without a message.
        Assert.EndsWith("Respawn recovery scheduled.\n[mod] Protection resumed after respawn.\n", _log.ToString());
    }
}

// The example host: it plays MelonLoader, loading, running and unloading the mod, and the game.
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;

// Loads the mod assembly by name, reads the mod type from its MelonInfo attribute and creates it
// with its parameterless constructor, much as MelonLoader would, before initialising it.
Type modType = Assembly.Load("HandsOff").GetCustomAttribute<MelonInfoAttribute>()!.SystemType;
Console.WriteLine($"MelonLoader: loading {modType}");
MelonMod mod = (MelonMod)Activator.CreateInstance(modType)!;
mod.OnInitializeMelon();

// A falling, ragdolled local rig with one loose and one kinematic body.
Grip localGrip = new(), propGrip = new();
// The rig's tree is rig → loose body and local grip, and loose body → kinematic body, so
// GetComponentsInChildren reaches the kinematic body only through the loose one.
Rigidbody body = new() { velocity = new(0, -9, 0), angularVelocity = new(2, 0, 0) };
Rigidbody kinematicBody = new() { isKinematic = true, velocity = new(0, -9, 0) };
RigManager rig = new() { position = new(0, -40, 0), ragdolled = true, checkpointPosition = new(0, 3, 0), checkpointFwd = new(0, 0, 1) };
rig.Children.AddRange([body, localGrip]);
body.Children.Add(kinematicBody);
// The local rig has one grip; the player list holds a remote entry with empty refs and the local
// entry (IsMe true) sharing RigData.Refs.
RigData.Refs = new RigRefs { RigManager = rig, RigGrips = [localGrip] };
NetworkPlayer.Players.Add(new(new PlayerID(false), new RigRefs()));
NetworkPlayer.Players.Add(new(new PlayerID(true), RigData.Refs));
RigGrabber remoteGrabber = new();

// Single throws unless exactly one root element is named "Hands Off"; element 1 of that page is
// cast to Page when it is printed.
Page page = (Page)Page.Root.Elements.Single(element => element.Name == "Hands Off");
Print(page);
Print((Page)page.Elements[1]);
Grab("the local player's grip", localGrip);
Grab("a prop's grip", propGrip);
// Each select flips the toggle's Value and passes the new value to the mod's callback, so this
// turns protection off before the repeat grab and the second select turns it back on.
page.Elements[0].Select();
Grab("the local player's grip", localGrip);
page.Elements[0].Select();

Console.WriteLine($"Game: the ragdolled rig falls at {rig.position} and respawns at {rig.checkpointPosition}.");
LocalHealth.Respawn();
// 2100 ms matches the tests' full respawn pause: they see the rig recovered after 800 ms and
// protection back by 2100 ms.
Frames(2100);
Console.WriteLine($"Rig at {rig.position} facing {rig.forward}, ragdolled: {rig.ragdolled}");
Console.WriteLine($"Loose body: {body.velocity}, {body.angularVelocity}; kinematic body: {kinematicBody.velocity}");
mod.OnDeinitializeMelon();
Console.WriteLine("MelonLoader: mod unloaded.");

void Frames(int milliseconds)
{
    // Wall-clock loop: one OnUpdate about every 16 ms, so 2100 ms gives at most about 131 updates,
    // fewer when updates or sleeps run long.
    DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
    while (DateTime.UtcNow < end)
    {
        mod.OnUpdate();
        Thread.Sleep(16);
    }
}

void Grab(string what, Grip grip)
{
    remoteGrabber.Attach(grip);
    // "held" only when the grabber kept exactly this grip; the stub's Attach itself drops only
    // grips whose interaction is disabled.
    Console.WriteLine($"Remote player grabs {what}: {(remoteGrabber.Held == grip ? "held" : "refused")}");
    Frames(100);
}

void Print(Page menuPage)
{
    Console.WriteLine($"BoneMenu page \"{menuPage.Name}\":");
    foreach (Element element in menuPage.Elements)
    {
        // Toggles also show their current Value, so the printout records the protection setting.
        Console.WriteLine($"  {element.Name}{(element is BoolElement toggle ? $": {toggle.Value}" : "")}");
    }
}

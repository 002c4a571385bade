// Stand-in for MelonLoader: the mod base class, its logger, the attribute that registers a mod, and
// the one member of its HarmonyX that the mod calls, handed on to Lib.Harmony.
namespace MelonLoader;

public abstract class MelonMod
{
    public virtual void OnInitializeMelon() { }

    public virtual void OnUpdate() { }

    public virtual void OnDeinitializeMelon() { }
}

public static class MelonLogger
{
    public static void Msg(string text) => Console.WriteLine($"[mod] {text}");

    public static void Warning(string text) => Console.WriteLine($"[mod] warning: {text}");
}

public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author) => SystemType = type;

    public Type SystemType { get; }
}

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this HarmonyLib.Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}

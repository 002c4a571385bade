// Stand-in for BoneLib's BoneMenu: pages of elements that a host lists and selects as a player would.
using UnityEngine;

namespace BoneLib.BoneMenu;

public class Element(string name, Action? action = null)
{
    public string Name => name;

    public virtual void Select() => action?.Invoke();
}

public class BoolElement(string name, bool value, Action<bool> callback) : Element(name)
{
    public bool Value { get; private set; } = value;

    public override void Select() => callback(Value = !Value);
}

public class Page(string name) : Element(name)
{
    public static Page Root { get; } = new("Root");

    public List<Element> Elements { get; } = [];

    /// <summary>
    /// This stub ignores color; BoneMenu shows it as the tint of the page and its link.
    /// </summary>
    public Page CreatePage(string name, Color color, int maxElements, bool createLink)
    {
        Page page = new(name);
        if (createLink)
        {
            Elements.Add(page);
        }

        return page;
    }

    public void CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
        Elements.Add(new BoolElement(name, startValue, callback));

    public void CreateFunction(string name, Color color, Action action) => Elements.Add(new Element(name, action));
}

// Stand-in for Unity, with no engine behind it. As in Unity, a destroyed object == null.
namespace UnityEngine;

public struct Color
{
    public static Color cyan, green, magenta, yellow;
}

public record struct Vector3(float x, float y, float z)
{
    public static readonly Vector3 zero = default, up = new(0, 1, 0);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

    public override readonly string ToString() => $"({x}, {y}, {z})";
}

#pragma warning disable CS0660, CS0661
public class Object
{
    private bool _destroyed;

    /// <summary>
    /// Takes effect at once here; Unity waits until the end of the current frame before destroying
    /// the object.
    /// </summary>
    public static void Destroy(Object obj) => obj._destroyed = true;

    public static bool operator ==(Object? a, Object? b) =>
        a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);

    public static bool operator !=(Object? a, Object? b) => !(a == b);
}

public class Component : Object
{
    public List<Component> Children { get; } = [];

    public T[] GetComponentsInChildren<T>(bool includeInactive) =>
        [.. new[] { this }.OfType<T>(), .. Children.SelectMany(child => child.GetComponentsInChildren<T>(includeInactive))];
}

public class Rigidbody : Component
{
    public bool isKinematic;
    public Vector3 velocity, angularVelocity;
}

// Stand-in for the Unity engine: not the real code, written from the plug-in's callers.
using System;
using System.Collections.Generic;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute
{
}

public enum RigidbodyInterpolation
{
    None,
    Interpolate,
    Extrapolate
}

public class Rigidbody : Component
{
    public bool isKinematic, useGravity = true;
    public RigidbodyInterpolation interpolation;
    public Vector3 position { set => transform.position = value; }
    /// <summary>
    /// Rigidbody only forwards positions to the transform and runs no simulation, so useGravity and
    /// isKinematic change nothing. MovePosition and MoveRotation take effect immediately instead of
    /// at the next physics step as in Unity.
    /// </summary>
    public void MovePosition(Vector3 p) => transform.position = p;
    public void MoveRotation(Quaternion r) => transform.rotation = r;
}

public class Light : Behaviour
{
    public Color color = Color.white;
    public float range = 10f, intensity = 1f;
}

public class AudioSource : Behaviour
{
}

public class Collider : Component
{
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
}

public class SkinnedMeshRenderer : Component
{
    public Bounds bounds;
}

public class Texture : Object
{
    public int width, height;
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height) { this.width = width; this.height = height; }
    public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    /// <summary>
    /// The rect and pivot are ignored, so the sprite keeps only its texture, while Unity cuts the
    /// sprite to the rect and centres it on the pivot.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
}

public static class LayerMask
{
    private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
    {
        ["Default"] = 0, ["TransparentFX"] = 1, ["Ignore Raycast"] = 2, ["Water"] = 4, ["UI"] = 5, ["character"] = 9,
        ["piece"] = 10, ["terrain"] = 11, ["static_solid"] = 15, ["Default_small"] = 20, ["vehicle"] = 28
    };

    public static int NameToLayer(string name) => name != null && Layers.TryGetValue(name, out int l) ? l : -1;

    public static int GetMask(params string[] names)
    {
        int m = 0;
        foreach (string n in names) m |= NameToLayer(n) < 0 ? 0 : 1 << NameToLayer(n);
        return m;
    }
}

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
}

// The only collider is the flat ground y = StandIn.GroundHeight on layer "terrain".
public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
        int layerMask = ~4, QueryTriggerInteraction q = 0) => SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, q);

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
        int layerMask = ~4, QueryTriggerInteraction q = 0)
    {
        hit = default;
        Vector3 d = direction.normalized;
        float gap = origin.y - radius - StandIn.GroundHeight;
        if ((layerMask & 1 << 11) == 0 || gap < 0f || d.y >= 0f || gap / -d.y > maxDistance) return false;
        hit.distance = gap / -d.y;
        hit.point = origin + d * hit.distance;
        hit.point.y = StandIn.GroundHeight;
        hit.normal = Vector3.up;
        return true;
    }
}

public static class Screen
{
    /// <summary>
    /// The size is fixed at 1920 × 1080, while Unity reports the actual window or display size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public enum KeyCode
{
    None = 0,
    Tab = 9,
    Return = 13,
    Escape = 27,
    Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftShift = 304,
    Mouse0 = 323
}

public enum TextAnchor
{
    UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight
}

public enum FontStyle
{
    Normal, Bold, Italic, BoldAndItalic
}

public class GUIStyle
{
    public TextAnchor alignment;
    public int fontSize;
    public FontStyle fontStyle;
    public GUIStyle() { }
    public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; }
}

public class GUISkin : Object
{
    public GUIStyle label = new GUIStyle();
}

public static class GUI
{
    public static GUISkin skin { get; } = new GUISkin();
    public static Color color = Color.white;
    public static void Label(Rect rect, string text, GUIStyle style) => StandIn.Labels.Add(text);
    public static void DrawTexture(Rect rect, Texture texture) => StandIn.Rects.Add(rect);
}

public enum EventType
{
    Repaint = 7,
    Layout = 8
}

public class Event
{
    public static Event current { get; } = new Event();
    public EventType type = EventType.Layout;
}

// Stand-in for the Unity engine's core (UnityEngine): objects, components and transforms kept as
// plain data, with only what the plugin, the game stand-in and the example call. Nothing is
// drawn, and positions are translations only, as nothing here rotates or scales.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name = "";

    // Immediate here: a component leaves its object, and an object leaves its parent.
    public static void Destroy(Object obj)
    {
        if (obj is Component component) component.gameObject.components.Remove(component);
        else if (obj is GameObject gameObject) gameObject.transform.SetParent(null, false);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component { }

public class Sprite : Object { }

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this;
        this.components.Add(transform);
    }

    public void SetActive(bool value) => activeSelf = value;
    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

    // As the engine does, a component's Awake runs as soon as it is added.
    public T AddComponent<T>() where T : Component, new()
    {
        T component = new() { gameObject = this };
        components.Add(component);
        typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(component, null);
        return component;
    }
}

public class Transform : Component
{
    readonly List<Transform> children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition;
    public int childCount => children.Count;
    Vector3 position => parent == null ? localPosition : parent.position + localPosition;

    public Transform GetChild(int index) => children[index];

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 world = position;
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
        if (worldPositionStays) localPosition = parent == null ? world : parent.InverseTransformPoint(world);
    }

    // Each step of the path names a child of the one before.
    public Transform Find(string path) =>
        path.Split('/').Aggregate(this, (at, name) => at?.children.Find(child => child.gameObject.name == name));

    public Vector3 TransformPoint(Vector3 point) => position + point;
    public Vector3 InverseTransformPoint(Vector3 point) => point - position;
}

public sealed class RectTransform : Transform
{
    public Vector2 sizeDelta, anchorMin, anchorMax;
    public Vector2 pivot = new(0.5f, 0.5f);

    // The anchors are taken to sit at the parent's centre, so this is the local position.
    public Vector2 anchoredPosition
    {
        get => new(localPosition.x, localPosition.y);
        set => localPosition = new Vector3(value.x, value.y, localPosition.z);
    }

    public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
}

public record struct Vector2(float x, float y);

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

public record struct Color(float r, float g, float b, float a)
{
    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color gray => new(0.5f, 0.5f, 0.5f, 1f);
}

public record struct Rect(float x, float y, float width, float height)
{
    public Vector2 center => new(x + width / 2f, y + height / 2f);
    public float yMax => y + height;
}

public static class Mathf
{
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
}

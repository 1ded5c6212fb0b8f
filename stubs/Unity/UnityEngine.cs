// Plain stand-in of the Unity engine: objects, components and the frame loop; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

/// <summary>
/// Only Equals(null) reports a destroyed object; == and != are not overloaded, so obj == null stays
/// false after Destroy, unlike in Unity.
/// </summary>
public class Object
{
    public string name;
    internal bool destroyed;

    // Unity's rule: a destroyed object equals null.
    public override bool Equals(object other) => other == null ? destroyed : ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Takes effect at once and flags only this object and its components, and a destroyed
    /// component stays attached; Unity removes the object or component at the end of the frame and
    /// destroys children too.
    /// </summary>
    public static void Destroy(Object obj)
    {
        obj.destroyed = true;
        if (obj is GameObject gameObject)
        {
            gameObject.transform.Siblings().Remove(gameObject.transform);
            gameObject.components.ForEach(c => c.destroyed = true);
        }
    }

    // Copies the whole object tree; fields and button listeners that point into it point into the copy.
    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        var copies = new Dictionary<object, object>();
        Copy(original as GameObject ?? (original as Component).gameObject, parent, copies);
        foreach (Component component in copies.Values.OfType<Component>())
        {
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value = field.GetValue(component);
                if (value is UnityEvent unityEvent)
                {
                    field.SetValue(component, new UnityEvent { listeners = unityEvent.listeners.Select(l => (UnityAction)l.Method.CreateDelegate(typeof(UnityAction), copies.GetValueOrDefault(l.Target, l.Target))).ToList() });
                }
                else if (value != null && copies.TryGetValue(value, out object valueCopy))
                {
                    field.SetValue(component, valueCopy);
                }
            }
        }
        copies.Values.OfType<MonoBehaviour>().ToList().ForEach(b => b.Call("Awake"));
        return (T)copies[original];
    }

    static void Copy(GameObject source, Transform parent, Dictionary<object, object> copies)
    {
        GameObject copy = new GameObject(source.name) { activeSelf = source.activeSelf };
        copy.transform.parent = parent;
        copies[source] = copy;
        copies[source.transform] = copy.transform;
        foreach (Component component in source.components.Skip(1))
        {
            Component clone = (Component)component.MemberwiseClone();
            clone.gameObject = copy;
            copy.components.Add(clone);
            copies[component] = clone;
        }
        foreach (Transform child in source.transform)
        {
            Copy(child.gameObject, copy.transform, copies);
        }
    }
}

public class GameObject : Object
{
    public bool activeSelf = true;
    public Transform transform;
    internal List<Component> components = new List<Component>();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
        PlayerLoop.roots.Add(transform);
    }

    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public void SetActive(bool value) => activeSelf = value;
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// Awake runs even on an inactive object; Unity defers it until the object becomes active.
    /// </summary>
    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        components.Add(component);
        (component as MonoBehaviour)?.Call("Awake");
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Transform : Component, IEnumerable
{
    List<Transform> children = new List<Transform>();
    public Vector3 position;

    public Transform parent
    {
        get;
        set
        {
            Siblings().Remove(this);
            field = value;
            Siblings().Add(this);
        }
    }

    internal List<Transform> Siblings() => parent == null ? PlayerLoop.roots : parent.children;
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}

public class MonoBehaviour : Component
{
    internal bool started;

    // Awake, Start, Update, called by name; an exception is logged and the frame goes on.
    internal void Call(string method)
    {
        try
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
        catch (TargetInvocationException e)
        {
            Debug.Log(e.InnerException);
        }
    }
}

// The host's side: the scene's root objects and a frame over the active ones.
public static class PlayerLoop
{
    public static List<Transform> roots = new List<Transform>();

    public static void Frame() => roots.ToList().ForEach(Frame);

    static void Frame(Transform transform)
    {
        if (!transform.gameObject.activeSelf || transform.destroyed)
        {
            return;
        }
        foreach (MonoBehaviour behaviour in transform.gameObject.components.OfType<MonoBehaviour>().ToList())
        {
            if (!behaviour.started)
            {
                behaviour.started = true;
                behaviour.Call("Start");
            }
            behaviour.Call("Update");
        }
        foreach (Transform child in transform)
        {
            Frame(child);
        }
    }
}

public record struct Vector2(float x, float y);

public record struct Vector3(float x, float y, float z);

public record struct Rect(float x, float y, float width, float height);

public record struct Color32(byte r, byte g, byte b, byte a);

public enum TextureFormat { RGBA32 }

public class Texture2D : Object
{
    public int width, height;
    public byte[] data;
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => (this.width, this.height) = (width, height);
    /// <summary>
    /// The bytes are kept undecoded and the size is left as it was, so only null fails; Unity
    /// decodes PNG or JPG data, resizes the texture and returns false for anything else.
    /// </summary>
    public bool LoadImage(byte[] data) => (this.data = data) != null;
}

public class Sprite : Object
{
    public Texture2D texture;
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
}

public static class Application
{
    public static string persistentDataPath => Directory.CreateDirectory(Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH") ?? Path.Combine(Path.GetTempPath(), "storybooks")).FullName;
}

public static class SystemInfo
{
    public static string deviceUniqueIdentifier => Environment.MachineName;
}

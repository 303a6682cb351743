/*
 * Stand-in for the engine's object model: named objects with instance ids, GameObjects that hold
 * components and child transforms, the components the plugin reads or switches off, the registry
 * behind Resources.FindObjectsOfTypeAll and the frame counter. Nothing is rendered.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    /// <summary>Every object created so far, copies included.</summary>
    internal static readonly List<Object> All = new();
    private string _name = string.Empty;

    public Object()
    {
        All.Add(this);
    }

    public virtual string name
    {
        get => _name;
        set => _name = value;
    }

    /// <summary>The native pointer is unique and never 0, so it serves as the id.</summary>
    public int GetInstanceID() => (int)Pointer;

    /// <summary>Copies a GameObject with its components and children, named "name(Clone)".</summary>
    public static GameObject Instantiate(GameObject original)
    {
        GameObject copy = original.CopyTree();
        copy.name = original.name + "(Clone)";
        return copy;
    }

    internal Object CopyObject()
    {
        var copy = (Object)Copy();
        All.Add(copy);
        return copy;
    }
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new();

    public GameObject(string name)
    {
        this.name = name;
        AddComponent<Transform>();
    }

    public Transform transform => (Transform)_components[0];

    public bool activeSelf { get; private set; } = true;

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component, new() => Attach(new T());

    public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

    /// <summary>This object's components of type T, then those of its children, depth first.</summary>
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
    {
        List<T> found = new();
        Collect(found, includeInactive);
        return new Il2CppReferenceArray<T>(found.ToArray());
    }

    private void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!activeSelf && !includeInactive)
            return;
        found.AddRange(_components.OfType<T>());
        foreach (Transform child in transform.Children)
            child.gameObject.Collect(found, includeInactive);
    }

    private T Attach<T>(T component) where T : Component
    {
        component.Owner = this;
        _components.Add(component);
        return component;
    }

    internal GameObject CopyTree()
    {
        var copy = new GameObject(name) { activeSelf = activeSelf };
        foreach (Component component in _components.Skip(1))
            copy.Attach((Component)component.CopyObject());
        foreach (Transform child in transform.Children)
            child.gameObject.CopyTree().transform.parent = copy.transform;
        return copy;
    }
}

public class Component : Object
{
    internal GameObject Owner;

    public GameObject gameObject => Owner;

    public Transform transform => Owner.transform;

    /// <summary>A component goes by the name of its GameObject.</summary>
    public override string name
    {
        get => Owner.name;
        set => Owner.name = value;
    }

    public T GetComponent<T>() where T : Component => Owner.GetComponent<T>();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    private Transform _parent;

    public Transform parent
    {
        get => _parent;
        set
        {
            _parent?.Children.Remove(this);
            _parent = value;
            _parent?.Children.Add(this);
        }
    }
}

public class Renderer : Component
{
    public bool enabled { get; set; } = true;

    public Il2CppReferenceArray<Material> sharedMaterials { get; set; }
}

public class Material : Object
{
}

public enum ParticleSystemStopBehavior
{
    StopEmittingAndClear,
    StopEmitting,
}

public class ParticleSystem : Component
{
    public bool isPlaying { get; private set; } = true;

    public int particleCount { get; set; }

    /// <summary>Stops emitting, this system alone or with those below it, and clears if asked.</summary>
    public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
    {
        Il2CppArrayBase<ParticleSystem> systems = withChildren
            ? gameObject.GetComponentsInChildren<ParticleSystem>(true)
            : new Il2CppReferenceArray<ParticleSystem>(new[] { this });
        for (int i = 0; i < systems.Length; i++)
        {
            systems[i].isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                systems[i].particleCount = 0;
        }
    }
}

public static class Resources
{
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
        => new Il2CppReferenceArray<T>(Object.All.OfType<T>().ToArray());
}

public static class Time
{
    /// <summary>Advanced by whoever runs the game loop.</summary>
    public static int frameCount { get; set; }
}

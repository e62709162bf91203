// Stand-in for the Unity engine: the members src/ calls, and the player loop that the start and the
// tests drive.
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine;

public class SerializeField : Attribute;

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
}

public static class Time
{
    public static float deltaTime { get; internal set; }
}

public static class Random
{
    public static int Range(int min, int max) => System.Random.Shared.Next(min, max);

    public static float Range(float min, float max) => min + System.Random.Shared.NextSingle() * (max - min);
}

/// <summary>
/// Has no z, unlike Unity's Vector3.
/// </summary>
public record struct Vector3(float x, float y);

public record struct Vector2(float x, float y)
{
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y);
}

public class Object
{
    internal static readonly List<GameObject> destroyed = new();

    public static void Destroy(GameObject obj) => destroyed.Add(obj);

    public static GameObject Instantiate(GameObject original, Transform parent)
    {
        // Copies component types only, not their field values, and keeps the name, where Unity
        // copies serialized values and adds "(Clone)".
        var copy = new GameObject(original.name, original.components.Select(c => c.GetType()).ToArray());
        foreach (var child in original.transform.children)
            Instantiate(child.gameObject, copy.transform);
        copy.transform.SetParent(parent);
        return copy;
    }
}

public class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    public string name, tag;
    public bool activeSelf { get; private set; } = true;
    public Transform transform { get; }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = new RectTransform { gameObject = this };
        foreach (var type in components)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            this.components.Add(component);
        }
        all.Add(this);
    }

    public void SetActive(bool value) => activeSelf = value;

    /// <summary>
    /// The Transform is not in components, so GetComponent&lt;Transform&gt;() gives null here,
    /// where Unity returns it.
    /// </summary>
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Finds inactive objects too, unlike Unity, which returns only an active one.
    /// </summary>
    public static GameObject FindGameObjectWithTag(string tag) => all.Find(o => o.tag == tag);

    internal void Remove()
    {
        all.Remove(this);
        transform.children.ForEach(c => c.gameObject.Remove());
    }
}

public class Component : Object
{
    internal bool started;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    private Transform parent;
    public Vector3 position;
    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    public void SetParent(Transform newParent)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }
}

public class RectTransform : Transform;

public class MonoBehaviour : Component
{
    public static void print(object message) => Debug.Log(message);
}

public class AudioSource : MonoBehaviour
{
    public float pitch = 1;

    public void Play() => Debug.Log("Sound at pitch " + pitch);
}

/// <summary>Runs frames as Unity does; what scripts throw is logged.</summary>
public class PlayerLoop : SynchronizationContext
{
    public static readonly PlayerLoop Context = new();
    private readonly ConcurrentQueue<(SendOrPostCallback call, object state)> posted = new();

    public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

    public static void Frame(float deltaTime)
    {
        SetSynchronizationContext(Context);
        Time.deltaTime = deltaTime;
        for (int n = Context.posted.Count; n > 0 && Context.posted.TryDequeue(out var p); n--)
            Run(() => p.call(p.state));
        // Includes components of inactive objects, so they get Update too, unlike Unity.
        var components = GameObject.all.SelectMany(o => o.components).ToList();
        var added = components.Where(c => !c.started).ToList();
        added.ForEach(c => c.started = true);
        foreach (var name in new[] { "Awake", "Start", "Update" })
            foreach (var c in name == "Update" ? components : added)
            {
                var method = c.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null)
                    Run(() => method.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null));
            }
        foreach (var o in Object.destroyed)
        {
            o.transform.SetParent(null);
            o.Remove();
        }
        Object.destroyed.Clear();
    }

    private static void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            Debug.Log(e);
        }
    }
}

// Stand-in for the engine (UnityEngine): only the members the tour's scripts and its host call.
// There is no renderer, physics or player loop here: the host builds the scene, sends the
// messages (Awake, Start, Update, triggers) and runs the frames.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        public static void Destroy(Object o)
        {
            // Takes effect at once here, whereas the engine destroys at the end of the current
            // frame.
            o.destroyed = true;
            if (o is Component c) c.gameObject.components.Remove(c);
            if (o is GameObject g) GameObject.scene.Remove(g);
        }

        // Copies the serialized fields (public, or marked SerializeField) into a new instance.
        public static T Instantiate<T>(T original) where T : Object
        {
            // Field values are copied as they are, so a list is shared with the original, whereas
            // the engine's clone gets its own list.
            var copy = (T)Activator.CreateInstance(original.GetType());
            foreach (var field in original.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.IsPublic && !field.IsDefined(typeof(NonSerializedAttribute)) || field.IsDefined(typeof(SerializeField)))
                    field.SetValue(copy, field.GetValue(original));
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static AsyncOperation InstantiateAsync(GameObject original, Transform parent)
        {
            // Completes at once with an empty object of the same name, whereas the engine copies
            // the original's components and finishes over later frames.
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.parent = parent;
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }

        public static T FindAnyObjectByType<T>() where T : Object =>
            GameObject.scene.Where(g => g.activeSelf).Select(g => g.GetComponent<T>()).FirstOrDefault(c => c != null);
    }

    public class GameObject : Object
    {
        public static readonly List<GameObject> scene = new(); // the loaded scene, as the host builds it
        internal readonly List<Component> components = new();
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            // Awake is not called here, whereas the engine calls it during AddComponent; the host
            // sends it instead.
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Calls the named method, public or private, on every component that has it.
        public void SendMessage(string methodName, object value = null)
        {
            // A message that no component handles is ignored here, whereas the engine's default
            // logs an error.
            foreach (var component in components.ToArray())
            {
                var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try
                {
                    method?.Invoke(component, method.GetParameters().Length == 0 ? null : new[] { value });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool CompareTag(string tag) => gameObject.tag == tag;

        public bool TryGetComponent(Type type, out Component component) =>
            (component = gameObject.components.FirstOrDefault(type.IsInstanceOfType)) != null;
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0, 0, 1);
        public Transform parent;

        public void LookAt(Transform target) => forward = (target.position - position).normalized;
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // Runs the whole coroutine at once and ignores what it yields, whereas the engine
            // resumes it once per frame.
            while (routine.MoveNext()) { }
        }
    }

    public class ScriptableObject : Object { }
    public class Collider : Component { }

    public enum DepthTextureMode { None, Depth }

    public class Camera : Component
    {
        public DepthTextureMode depthTextureMode;
        public static Camera main => GameObject.scene.FirstOrDefault(g => g.tag == "MainCamera")?.GetComponent<Camera>();
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1;
        public bool interactable = true, blocksRaycasts = true;
    }

    public class AssetBundle : Object
    {
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }

    public class AsyncOperation
    {
        Action<AsyncOperation> handlers;
        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else handlers += value; }
            remove => handlers -= value;
        }

        internal void Complete()
        {
            isDone = true;
            handlers?.Invoke(this);
        }
    }

    public static class Application
    {
        public static event Action quitting;
        public static string persistentDataPath => Path.GetTempPath();
        public static void Quit() => quitting?.Invoke();
    }

    public enum KeyCode { Escape }

    public static class Input
    {
        public static readonly HashSet<KeyCode> held = new();
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }

    public struct Rect { public Rect(float x, float y, float width, float height) { } }

    public class GUIStyle { public int fontSize; }

    public static class GUI
    {
        public static void Label(Rect position, string text, GUIStyle style) { } // no screen: draws nothing
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public static class Time
    {
        public static float deltaTime => 1f / 60; // a fixed 60 frames a second
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public Vector3 normalized => MathF.Sqrt(x * x + y * y + z * z) is var l && l > 0 ? new Vector3(x / l, y / l, z / l) : this;

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public class SerializeField : Attribute { }
    public class HideInInspector : Attribute { }
    public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
}

namespace UnityEngine.Serialization
{
    public class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour { }
}

// Stand-in for the Unity engine (UnityEngine core, audio, UI and events), not the engine itself:
// a single-threaded object model that runs component messages, frames, coroutines, deferred
// destroys and cloning the way the engine does, so the plugin's own code runs unchanged. It has no
// world space, renders nothing and plays no sound; the host feeds audio buffers by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Every constructed GameObject joins GameObject.Live, which RunFrame, FindObjectsByType and
    /// DestroyNow read and trim. Activity and parenting changes go through ChangeHierarchy, which
    /// records each object's activeInHierarchy before the change and then calls Activate or
    /// Deactivate on the objects whose state flipped. Destroy only queues an object; RunFrame later
    /// passes each queued object to DestroyNow, which sends OnDisable and OnDestroy before
    /// detaching it.
    /// </summary>
    public class Object
    {
        [NonSerialized] internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// A destroyed object compares equal to null, as in the engine, so `if (obj)` and
        /// `obj != null` both skip it.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Deferred to the end of the frame, as in the engine.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj) PlayerLoop.PendingDestroys.Add(obj);
        }

        /// <summary>
        /// Copies a GameObject with its children and components; references that pointed inside
        /// the copied hierarchy are pointed at their copies. Fields marked NonSerialized are not
        /// copied, and the others are copied shallowly. The local values are kept whatever
        /// worldPositionStays says, since the stand-in has no world space.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = (GameObject)(Object)original;
            var copies = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(copies);
            foreach (KeyValuePair<Object, Object> pair in copies.Where(pair => pair.Key is Component))
            {
                for (Type type = pair.Key.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsNotSerialized) continue;
                        object value = field.GetValue(pair.Key);
                        field.SetValue(pair.Value, value is Object reference &&
                            copies.TryGetValue(reference, out Object mapped) ? mapped : value);
                    }
                }
            }
            copy.name = source.name + "(Clone)";
            copy.SetActive(false);
            copy.transform.SetParent(parent, worldPositionStays);
            // The copy is held inactive until it has its parent, so Awake and OnEnable run only
            // now and only if it lands in an active hierarchy.
            copy.SetActive(source.activeSelf);
            return (T)(Object)copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            where T : Object
        {
            // The sort mode is ignored in this stub, so results come in the order of the Live
            // list, unlike Unity, which sorts them by instance ID when
            // FindObjectsSortMode.InstanceID is given.
            return GameObject.Live
                .Where(obj => findObjectsInactive == FindObjectsInactive.Include || obj.activeInHierarchy)
                .SelectMany(obj => obj.components).OfType<T>().ToArray();
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is Component component)
            {
                Retire(component);
                component.gameObject.components.Remove(component);
                return;
            }
            if (obj is GameObject root)
            {
                List<GameObject> tree = root.Subtree().ToList();
                foreach (GameObject member in tree)
                {
                    foreach (Component part in member.components.ToList()) Retire(part);
                }
                root.transform.Link(null);
                foreach (GameObject member in tree)
                {
                    member.destroyed = true;
                    GameObject.Live.Remove(member);
                }
            }
            obj.destroyed = true;
        }

        private static void Retire(Component component)
        {
            if (component is MonoBehaviour behaviour && behaviour.awoken)
            {
                if (behaviour.isActiveAndEnabled) behaviour.Send("OnDisable");
                behaviour.Send("OnDestroy");
            }
            component.destroyed = true;
        }
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> components = new();
        private bool active = true;

        private GameObject()
        {
            Live.Add(this);
        }

        public GameObject(string name, params Type[] components) : this()
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
                AddComponent(type);
        }

        /// <summary>
        /// The transform is always the first component.
        /// </summary>
        public Transform transform => (Transform)components[0];

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Activate();
            return component;
        }

        public void SetActive(bool value)
        {
            ChangeHierarchy(() => active = value);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return Subtree().Where(obj => includeInactive || obj.activeInHierarchy)
                .SelectMany(obj => obj.components).OfType<T>().ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too in this stub, unlike Unity, whose parameterless
            // GetComponentInParent finds components only on active GameObjects.
            for (Transform current = transform; current is not null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
            {
                foreach (GameObject obj in child.gameObject.Subtree()) yield return obj;
            }
        }

        /// <summary>
        /// Applies a change to activity or parenting, then sends Awake/OnEnable or OnDisable to
        /// every object whose activeInHierarchy it flipped.
        /// </summary>
        internal void ChangeHierarchy(Action change)
        {
            List<(GameObject obj, bool wasActive)> before = Subtree().Select(obj => (obj, obj.activeInHierarchy)).ToList();
            change();
            foreach ((GameObject obj, bool wasActive) in before)
            {
                if (obj.activeInHierarchy == wasActive) continue;
                foreach (MonoBehaviour behaviour in obj.components.OfType<MonoBehaviour>().ToList())
                {
                    if (wasActive) behaviour.Deactivate();
                    else behaviour.Activate();
                }
            }
        }

        internal GameObject CloneTree(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject { name = name, active = active };
            copies[this] = copy;
            foreach (Component component in components)
            {
                var part = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(part);
                copies[component] = part;
            }
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(copies).transform.Link(copy.transform);
            return copy;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public override string name
        {
            get => owner.name;
            set => owner.name = value;
        }

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        public T GetComponent<T>() => owner.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] private Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new();

        public Transform parent => parentTransform;

        public Vector3 localPosition { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored in this stub, so the local position, scale and
            // rotation are always kept. Unity instead changes them when it is true so that the
            // world pose stays the same.
            gameObject.ChangeHierarchy(() => Link(parent));
        }

        /// <summary>
        /// Enumerates a snapshot, so a loop may reparent the children it visits.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal void Link(Transform parent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>
        /// Anchors are not stretched in the stand-in, so the rect is sizeDelta placed around the
        /// pivot.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public class MonoBehaviour : Component
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (awoken && gameObject.activeInHierarchy) Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (enabledValue) Send("OnEnable");
        }

        internal void Deactivate()
        {
            if (awoken && enabledValue) Send("OnDisable");
        }

        /// <summary>
        /// Messages are found by name and called through reflection, private ones included, so
        /// Harmony patches on them take effect.
        /// </summary>
        internal object Send(string message, params object[] args)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (method != null) return method.Invoke(this, args);
            }
            return null;
        }
    }

    /// <summary>
    /// The stand-in's main loop, which the host calls: the engine runs a frame only when asked.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Object> PendingDestroys = new();
        private static readonly List<(MonoBehaviour owner, IEnumerator routine)> Coroutines = new();

        /// <summary>
        /// Start for behaviours not yet started, then Update, then one step of each coroutine that
        /// was running when the frame began, then the deferred destroys.
        /// </summary>
        public static void RunFrame()
        {
            var running = Coroutines.ToList();
            List<MonoBehaviour> behaviours = GameObject.Live.SelectMany(obj => obj.components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => !behaviour.started))
            {
                if (!behaviour || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                if (behaviour.Send("Start") is IEnumerator routine && routine.MoveNext()) Coroutines.Add((behaviour, routine));
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour && behaviour.isActiveAndEnabled) behaviour.Send("Update");
            }
            foreach ((MonoBehaviour owner, IEnumerator routine) coroutine in running)
            {
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy || !coroutine.routine.MoveNext())
                    Coroutines.Remove(coroutine);
            }
            while (PendingDestroys.Count > 0)
            {
                Object obj = PendingDestroys[0];
                PendingDestroys.RemoveAt(0);
                Object.DestroyNow(obj);
            }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => default;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Vector4
    {
        /// <summary>
        /// This stub has no x, y, z or w components, unlike Unity's Vector4, so only the default
        /// value can be made.
        /// </summary>
        public static Vector4 zero => default;
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Max(float a, float b) => Math.Max(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);

        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

        /// <summary>
        /// Rounds half to even, as the engine does.
        /// </summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Ceil(float f) => (float)Math.Ceiling(f);
    }

    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The length, channel count, frequency and stream flag are ignored in this stub, so
            // the clip has only a name and holds no samples, unlike Unity, which allocates a clip
            // of that shape.
            return new AudioClip { name = name };
        }
    }

    public sealed class AudioSource : Component
    {
        public AudioClip clip { get; set; }

        /// <summary>
        /// Does the audio thread's part: runs one interleaved buffer through OnAudioFilterRead of
        /// each enabled behaviour on this GameObject, in component order.
        /// </summary>
        public void ProcessFilters(float[] data, int channels)
        {
            foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour.isActiveAndEnabled) behaviour.Send("OnAudioFilterRead", data, channels);
            }
        }
    }

    public struct AudioConfiguration
    {
        public int sampleRate;
    }

    public sealed class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        /// <summary>
        /// The output rate in this stub starts at a fixed 48000 and changes only through Reset,
        /// unlike Unity, where it comes from the output device.
        /// </summary>
        public static int outputSampleRate { get; private set; } = 48000;

        public static AudioConfiguration GetConfiguration() => new AudioConfiguration { sampleRate = outputSampleRate };

        /// <summary>
        /// Applies the configuration and raises OnAudioConfigurationChanged, as a reset of the
        /// output device does.
        /// </summary>
        public static bool Reset(AudioConfiguration config)
        {
            outputSampleRate = config.sampleRate;
            OnAudioConfigurationChanged?.Invoke(false);
            // In this stub Reset always reports success, unlike Unity, which returns false when
            // the configuration cannot be applied.
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToList()) call();
        }
    }

    /// <summary>
    /// This stub has no members, unlike Unity's UnityEvent&lt;T0&gt;, which has AddListener,
    /// RemoveListener and Invoke, so no listener can be added or raised here.
    /// </summary>
    public class UnityEvent<T0>
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint
        }

        public Transition transition { get; set; } = Transition.ColorTint;

        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

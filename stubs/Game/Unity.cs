// Stand-in for the Unity engine: plain objects for game objects, components, transforms and the
// maths the plug-ins use, with a frame loop (StandIn.Frames) that the host advances. Renderers,
// materials and lights are plain data holders: nothing is drawn here.
using System.Collections;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static int s_nextId;
        private readonly int m_id = Interlocked.Increment(ref s_nextId);
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        /// <summary>Destroys the object at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object? obj)
        {
            if (obj is null || obj.m_destroyed) return;
            StandIn.Frames.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object? obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.OnDestroyObject();
        }

        /// <summary>
        /// This does nothing in this stub, unlike Unity, which keeps the object alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void OnDestroyObject() => m_destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject(null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.CloneObject(parent);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (!instantiateInWorldSpace) return Instantiate(original, parent);
            var copy = (T)original.CloneObject(null);
            var from = (original as GameObject ?? (original as Component)?.gameObject)?.transform;
            var to = (copy as GameObject ?? (copy as Component)?.gameObject)?.transform;
            if (from != null && to != null) { to.SetPositionAndRotation(from.position, from.rotation); to.SetParent(parent, true); }
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)original.CloneObject(null);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        /// <summary>
        /// Only GameObject overrides this, so instantiating a Component, a Material or any other
        /// object throws here, unlike Unity, which clones a component's whole GameObject and
        /// returns the matching component, and clones other assets too.
        /// </summary>
        internal virtual Object CloneObject(Transform? parent) => throw new NotSupportedException($"Instantiate of {GetType().Name}");

        /// <summary>
        /// Inactive game objects and their components are found here, unlike Unity, whose
        /// FindObjectOfType and FindObjectsOfType skip inactive objects by default.
        /// </summary>
        public static T? FindObjectOfType<T>() where T : Object => StandIn.Frames.AllObjects<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => StandIn.Frames.AllObjects<T>().ToArray();

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object? a, Object? b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public static implicit operator bool(Object? o) => !(o is null || o.m_destroyed);

        public override bool Equals(object? other) => other is Object o ? this == o : other is null && m_destroyed;

        public override int GetHashCode() => m_id;

        public override string ToString() => $"{name} ({GetType().Name})";
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Component : Object
    {
        internal GameObject m_go = null!;

        public GameObject gameObject => m_go;
        public Transform transform => m_go.transform;
        public override string name { get => m_go?.name ?? base.name; set { if (m_go != null) m_go.name = value; } }
        public string tag { get => m_go.tag; set => m_go.tag = value; }

        public T? GetComponent<T>() where T : class => m_go.GetComponent<T>();
        public Component? GetComponent(Type t) => m_go.GetComponent(t);
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => m_go.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>() where T : class => m_go.GetComponentInParent<T>();
        public T[] GetComponents<T>() where T : class => m_go.GetComponents<T>();

        internal override void OnDestroyObject()
        {
            base.OnDestroyObject();
            m_go?.m_components.Remove(this);
            if (this is MonoBehaviour mb) mb.CallDestroy();
        }

        /// <summary>Copies public and private instance fields (not engine links) onto the copy.</summary>
        internal virtual void CopyTo(Component copy)
        {
            // This copies every non-readonly instance field, private ones included, and keeps
            // references unchanged, unlike Unity, which copies only serialized fields and remaps
            // references that point inside the cloned hierarchy.
            for (var t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(copy, f.GetValue(this));
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        private bool m_active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
            StandIn.Frames.Track(this);
        }

        /// <summary>A prefab in a bundle: not part of the scene until instantiated.</summary>
        internal bool IsAsset;

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Activation here runs only a pending Awake, and neither OnEnable nor OnDisable is
            // ever called, unlike Unity.
            if (m_active == value) return;
            m_active = value;
            if (value)
                foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) if (mb.gameObject.activeInHierarchy) mb.EnsureAwake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            if (!Il2CppInterop.Runtime.Injection.ClassInjector.IsRegistered(t))
                throw new InvalidOperationException($"Type {t.FullName} is not registered in IL2CPP");
            var c = AddComponentInternal(t);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.EnsureAwake();
            return c;
        }

        internal Component AddComponentInternal(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true)!;
            c.m_go = this;
            m_components.Add(c);
            return c;
        }

        public T? GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();
        public Component? GetComponent(Type t) => m_components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() where T : class => m_components.OfType<T>().ToArray();

        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> into) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            into.AddRange(go.m_components.OfType<T>());
            foreach (var child in go.transform.m_children.ToArray()) Collect(child.gameObject, includeInactive, into);
        }

        public T? GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } c) return c;
            return null;
        }

        /// <summary>
        /// Only an exact object name is matched here, unlike Unity, which also accepts a
        /// slash-separated path.
        /// </summary>
        public static GameObject? Find(string name) => StandIn.Frames.AllObjects<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void OnDestroyObject()
        {
            foreach (var child in transform.m_children.ToArray()) child.gameObject.OnDestroyObject();
            foreach (var c in m_components.ToArray())
            {
                c.m_destroyed = true;
                if (c is MonoBehaviour mb) mb.CallDestroy();
            }
            transform.SetParent(null);
            base.OnDestroyObject();
        }

        internal override Object CloneObject(Transform? parent)
        {
            // The copy keeps the original's name here, unlike Unity, which appends "(Clone)".
            var copy = new GameObject(name) { tag = tag, layer = layer, m_active = m_active };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in m_components.Skip(1))
            {
                var cc = copy.AddComponentInternal(c.GetType());
                c.CopyTo(cc);
            }
            foreach (var child in transform.m_children)
                ((GameObject)child.gameObject.CloneObject(null)).transform.SetParent(copy.transform, false);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) if (mb.gameObject.activeInHierarchy) mb.EnsureAwake();
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_children = new();
        private Transform? m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform? parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Transform root => m_parent == null ? this : m_parent.root;

        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// A root object always gives 0 here, unlike Unity, which gives its position among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent?.m_children.IndexOf(this) ?? 0;

        public void SetParent(Transform? p) => SetParent(p, true);

        public void SetParent(Transform? p, bool worldPositionStays)
        {
            var pos = position; var rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }

        public void Translate(Vector3 d) => position += d;

        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);

        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);

        /// <summary>Finds a descendant by a slash-separated path of child names.</summary>
        public Transform? Find(string path)
        {
            Transform? cur = this;
            foreach (var part in path.Split('/'))
            {
                cur = cur?.m_children.FirstOrDefault(c => c.name == part);
                if (cur == null) return null;
            }
            return cur;
        }

        public Transform? FindChild(string name) => Find(name);

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        internal override void CopyTo(Component copy) { }
    }

    public class MonoBehaviour : Behaviour
    {
        private bool m_awoken, m_started, m_destroyCalled;
        internal readonly List<StandIn.Coroutine> m_coroutines = new();

        internal void EnsureAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            StandIn.Frames.Register(this);
            Invoke("Awake");
        }

        internal void Tick(string method)
        {
            if (m_destroyed || !enabled || !gameObject.activeInHierarchy) return;
            if (!m_started) { m_started = true; Invoke("Start"); }
            if (method != "Start") Invoke(method);
        }

        internal void CallDestroy()
        {
            if (m_destroyCalled) return;
            m_destroyCalled = true;
            m_destroyed = true;
            m_coroutines.Clear();
            if (m_awoken) Invoke("OnDestroy");
        }

        internal bool HasMethod(string method) => FindMethod(method) != null;

        private System.Reflection.MethodInfo? FindMethod(string method)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (m != null) return m;
            }
            return null;
        }

        internal void Invoke(string method, params object[] args)
        {
            var m = FindMethod(method);
            if (m == null || m.GetParameters().Length != args.Length) return;
            try { m.Invoke(this, args); }
            catch (System.Reflection.TargetInvocationException e) { StandIn.Frames.Report(this, method, e.InnerException ?? e); }
        }

        /// <summary>
        /// The coroutine starts even on an inactive object here, unlike Unity, which logs an error
        /// and does not start it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new StandIn.Coroutine(routine);
            m_coroutines.Add(c);
            StandIn.Frames.Register(this);
            c.Step();
            return c;
        }

        public void StopCoroutine(Coroutine? routine) { if (routine != null) m_coroutines.Remove((StandIn.Coroutine)routine); }

        public void StopAllCoroutines() => m_coroutines.Clear();
    }

    public class Coroutine : YieldInstruction { }

    public class YieldInstruction { }

    public class CustomYieldInstruction : YieldInstruction
    {
        /// <summary>
        /// Here this is a YieldInstruction whose keepWaiting defaults to false, unlike Unity, where
        /// it is an IEnumerator with an abstract keepWaiting.
        /// </summary>
        public virtual bool keepWaiting => false;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// This is the stepped game time here, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => time;
        /// <summary>
        /// The value is fixed at Unity's default of 0.02 and cannot be set, unlike Unity, where it
        /// is settable.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// The value is only stored: Frames.Step never applies it, so time and deltaTime are
        /// unscaled, unlike Unity.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Warnings and errors are written to the console exactly like plain messages, with no
        /// severity, unlike Unity's log levels.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material? material { get; set; }
        /// <summary>
        /// The getter returns the shared material itself, unlike Unity, where reading material
        /// makes and assigns a per-renderer copy.
        /// </summary>
        public Material? sharedMaterial { get => material; set => material = value; }
        public Material[] materials { get; set; } = Array.Empty<Material>();
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        /// <summary>
        /// The box is centred on the transform and sized by its lossyScale, unlike Unity, which
        /// derives the bounds from the rendered geometry.
        /// </summary>
        public Bounds bounds => new(transform.position, transform.lossyScale);
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public class MeshRenderer : Renderer { }

    public class Material : Object
    {
        public Shader? shader { get; set; }
        public Color color { get; set; } = Color.white;
        private readonly Dictionary<string, object> m_props = new();

        public Material(Shader? shader) { this.shader = shader; name = shader?.name ?? "Material"; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; foreach (var kv in source.m_props) m_props[kv.Key] = kv.Value; }

        public void SetColor(string prop, Color c) { m_props[prop] = c; if (prop == "_Color") color = c; }
        public Color GetColor(string prop) => m_props.TryGetValue(prop, out var v) ? (Color)v : color;
        public void SetFloat(string prop, float f) => m_props[prop] = f;
        public float GetFloat(string prop) => m_props.TryGetValue(prop, out var v) ? (float)v : 0f;
        /// <summary>
        /// The answer is always true here, unlike Unity, which depends on the material's shader.
        /// </summary>
        public bool HasProperty(string prop) => true;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new();
        public static Shader Find(string name)
        {
            // A shader with any name is created on first request here, unlike Unity, which returns
            // null for a shader it does not know.
            if (!s_shaders.TryGetValue(name, out var s)) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }
}

namespace StandIn
{
    /// <summary>A running coroutine: an iterator stepped by the frame loop.</summary>
    public sealed class Coroutine : UnityEngine.Coroutine
    {
        private readonly Stack<IEnumerator> m_stack = new();
        private float m_waitUntil = -1f;
        private object? m_waitFor;
        public bool Done => m_stack.Count == 0;

        public Coroutine(IEnumerator routine) => m_stack.Push(routine);

        /// <summary>Runs the routine until it yields something to wait for or ends.</summary>
        public void Step()
        {
            if (m_waitUntil >= 0 && UnityEngine.Time.time < m_waitUntil) return;
            if (m_waitFor is Coroutine c && !c.Done) return;
            if (m_waitFor is UnityEngine.CustomYieldInstruction cy && cy.keepWaiting) return;
            m_waitUntil = -1f; m_waitFor = null;
            while (m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                if (!top.MoveNext()) { m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case UnityEngine.WaitForSeconds w: m_waitUntil = UnityEngine.Time.time + w.Seconds; return;
                    // This waits on the same stepped game time as WaitForSeconds, unlike Unity,
                    // which uses real time unaffected by timeScale.
                    case UnityEngine.WaitForSecondsRealtime w: m_waitUntil = UnityEngine.Time.time + w.Seconds; return;
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    case null: return;
                    // WaitForEndOfFrame, WaitForFixedUpdate and any other value make the routine
                    // resume on the next frame's step, because the next Step clears them, unlike
                    // Unity, which resumes WaitForEndOfFrame at the end of the same frame.
                    default: m_waitFor = top.Current; return;
                }
            }
        }
    }

    /// <summary>The frame loop: the host advances time and every live MonoBehaviour is updated.</summary>
    public static class Frames
    {
        private static readonly List<UnityEngine.MonoBehaviour> s_behaviours = new();
        private static readonly List<WeakReference<UnityEngine.Object>> s_objects = new();
        private static readonly List<Coroutine> s_loose = new();

        /// <summary>Hooks run each frame after the behaviours (trigger colliders, game systems).</summary>
        public static event Action<float>? OnFrame;

        internal static void Register(UnityEngine.MonoBehaviour mb) { if (!s_behaviours.Contains(mb)) s_behaviours.Add(mb); }

        internal static void Track(UnityEngine.Object o) => s_objects.Add(new WeakReference<UnityEngine.Object>(o));

        internal static IEnumerable<T> AllObjects<T>() where T : UnityEngine.Object
        {
            foreach (var w in s_objects.ToArray())
                if (w.TryGetTarget(out var o) && o && !(o is UnityEngine.GameObject { IsAsset: true }))
                {
                    if (o is T t) yield return t;
                    if (o is UnityEngine.GameObject go) foreach (var c in go.GetComponents<T>()) if (c is not UnityEngine.GameObject) yield return c;
                }
        }

        /// <summary>Runs a coroutine that belongs to no behaviour.</summary>
        public static Coroutine Start(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            c.Step();
            if (!c.Done) s_loose.Add(c);
            return c;
        }

        private static readonly List<UnityEngine.Object> s_toDestroy = new();

        internal static void QueueDestroy(UnityEngine.Object o) { if (!s_toDestroy.Contains(o)) s_toDestroy.Add(o); }

        /// <summary>The end of a frame: objects destroyed during it go now.</summary>
        public static void EndOfFrame()
        {
            while (s_toDestroy.Count > 0)
            {
                var due = s_toDestroy.ToArray();
                s_toDestroy.Clear();
                foreach (var o in due) UnityEngine.Object.DestroyImmediate(o);
            }
        }

        internal static void Report(object who, string method, Exception e) => Console.WriteLine($"[Error  :   Engine] {who} {method}: {e}");

        /// <summary>Advances time by dt in one frame: triggers, Update, coroutines, LateUpdate, frame hooks.</summary>
        public static void Step(float dt)
        {
            UnityEngine.Time.deltaTime = dt;
            UnityEngine.Time.time += dt;
            UnityEngine.Time.frameCount++;
            Triggers.Step();
            s_behaviours.RemoveAll(b => b.m_destroyed);
            var live = s_behaviours.ToArray();
            foreach (var b in live) b.Tick("Update");
            foreach (var b in live)
            {
                if (b.m_destroyed || !b.gameObject.activeInHierarchy) continue;
                foreach (var c in b.m_coroutines.ToArray()) { c.Step(); if (c.Done) b.m_coroutines.Remove(c); }
            }
            foreach (var c in s_loose.ToArray()) { c.Step(); if (c.Done) s_loose.Remove(c); }
            foreach (var b in live) b.Tick("LateUpdate");
            OnFrame?.Invoke(dt);
            EndOfFrame();
            UnityEngine.Input.EndFrame();
        }

        /// <summary>Advances seconds in steps of at most dt.</summary>
        public static void Advance(float seconds, float dt = 0.1f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Step(Math.Min(dt, seconds - t));
        }

        internal static IEnumerable<UnityEngine.MonoBehaviour> Behaviours => s_behaviours.Where(b => !b.m_destroyed);
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Reads a placeholder bundle: a JSON file {"Assets": {"path": node}} where a node is
    /// {"name", "components": [type names], "children": [nodes], "position": [x, y, z], "active"}.
    /// A file that is not such JSON is not a bundle (null).
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, System.Text.Json.JsonElement> m_nodes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GameObject> m_loaded = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle? LoadFromFile(string path)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty("Assets", out var assets)) return null;
                var bundle = new AssetBundle { name = Path.GetFileName(path) };
                foreach (var a in assets.EnumerateObject()) bundle.m_nodes[a.Name.ToLowerInvariant()] = a.Value.Clone();
                return bundle;
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or IOException or DecoderFallbackException) { return null; }
        }

        public string[] GetAllAssetNames() => m_nodes.Keys.ToArray();

        public Object? LoadAsset(string name)
        {
            if (m_loaded.TryGetValue(name, out var go)) return go;
            if (!m_nodes.TryGetValue(name, out var node)) return null;
            return m_loaded[name] = Build(node, null);
        }

        public T? LoadAsset<T>(string name) where T : Object => LoadAsset(name) as T;

        /// <summary>
        /// The call does nothing here, unlike Unity, which unloads the bundle and, when asked, the
        /// objects loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }

        private static GameObject Build(System.Text.Json.JsonElement node, Transform? parent)
        {
            var go = new GameObject(node.TryGetProperty("name", out var n) ? n.GetString() ?? "GameObject" : "GameObject") { IsAsset = true };
            if (node.TryGetProperty("active", out var act) && !act.GetBoolean()) go.SetActive(false);
            if (node.TryGetProperty("position", out var p))
            {
                var v = p.EnumerateArray().Select(e => e.GetSingle()).ToArray();
                go.transform.localPosition = new Vector3(v[0], v[1], v[2]);
            }
            if (node.TryGetProperty("components", out var comps))
                foreach (var c in comps.EnumerateArray())
                {
                    var typeName = c.GetString()!;
                    var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes)
                        .FirstOrDefault(t => (t.FullName == typeName || t.Name == typeName) && typeof(Component).IsAssignableFrom(t));
                    if (type == null) throw new InvalidDataException($"placeholder bundle: unknown component '{typeName}'");
                    // A mesh in a placeholder bundle is a blank mesh named after its object.
                    if (go.AddComponentInternal(type) is MeshFilter filter) filter.sharedMesh = new Mesh { name = go.name };
                }
            if (parent != null) go.transform.SetParent(parent, false);
            if (node.TryGetProperty("children", out var children))
                foreach (var child in children.EnumerateArray()) Build(child, go.transform);
            return go;
        }

        private static IEnumerable<Type> SafeTypes(System.Reflection.Assembly a)
        {
            try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null)!; }
        }
    }
}

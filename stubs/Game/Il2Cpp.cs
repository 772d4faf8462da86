// Stand-in for the Il2CppInterop runtime and the Il2CppSystem types: plain .NET objects with a
// stable Pointer each, type injection bookkeeping and thin wrappers over .NET delegates and
// collections. The raw IL2CPP memory API is a plain stand-in: there is no native memory here.
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long s_next = 0x1000;
        private IntPtr m_pointer;

        /// <summary>A stable native address per object, handed out on first use.</summary>
        public IntPtr Pointer => m_pointer != IntPtr.Zero ? m_pointer : (m_pointer = (IntPtr)Interlocked.Add(ref s_next, 0x10));

        public T? TryCast<T>() where T : class => this as T;

        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{GetType().Name} is not {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array: a managed array here, which converts to it implicitly.</summary>
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] m_items;
        public Il2CppArrayBase(T[] items) => m_items = items;
        public int Length => m_items.Length;
        public T this[int index] { get => m_items[index]; set => m_items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => m_items.GetEnumerator();
        public static implicit operator Il2CppArrayBase<T>(T[] items) => new(items);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Keeps the namespace that plug-ins import; nothing of it is called here.</summary>
    internal static class NamespaceMarker { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> s_registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => s_registered.Add(typeof(T));

        public static bool IsTypeRegisteredInIl2Cpp<T>() => IsRegistered(typeof(T));

        /// <summary>Game types are known to IL2CPP; an injected (plug-in) type only once registered.</summary>
        public static bool IsRegistered(Type t)
        {
            if (s_registered.Contains(t)) return true;
            RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            return s_registered.Contains(t) || t.Assembly == typeof(ClassInjector).Assembly;
        }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate into the delegate type the game expects.</summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate => (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
    }

    public static class IL2CPP
    {
        // Plain stand-in: no IL2CPP class metadata exists here, so no class or field is ever found.
        public static IntPtr GetIl2CppClass(string assemblyName, string namespaze, string className) => IntPtr.Zero;
        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName) => IntPtr.Zero;
        public static IntPtr il2cpp_object_get_class(IntPtr obj) => IntPtr.Zero;
        public static uint il2cpp_field_get_offset(IntPtr field) => 0;
        public static string? Il2CppStringToManaged(IntPtr il2CppString) => null;
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>Keeps the namespace that plug-ins import; nothing of it is called here.</summary>
    internal static class NamespaceMarker { }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public object? Boxed;
        public Object() { }
        public Object(object? value) => Boxed = value;
        public override string ToString() => Boxed?.ToString() ?? base.ToString()!;
        public static implicit operator Object(string s) => new(s);
    }

    public class Action : Object
    {
        public readonly System.Action Inner;
        public Action(System.Action a) => Inner = a;
        public void Invoke() => Inner();
        public static implicit operator Action(System.Action a) => new(a);
        public static Action? operator +(Action? a, Action? b) => a == null ? b : b == null ? a : new(a.Inner + b.Inner);
    }

    public class Action<T> : Object
    {
        public readonly System.Action<T> Inner;
        public Action(System.Action<T> a) => Inner = a;
        public void Invoke(T t) => Inner(t);
        public static implicit operator Action<T>(System.Action<T> a) => new(a);
        public static Action<T>? operator +(Action<T>? a, Action<T>? b) => a == null ? b : b == null ? a : new(a.Inner + b.Inner);
    }

    public class Action<T1, T2> : Object
    {
        public readonly System.Action<T1, T2> Inner;
        public Action(System.Action<T1, T2> a) => Inner = a;
        public void Invoke(T1 a, T2 b) => Inner(a, b);
        public static implicit operator Action<T1, T2>(System.Action<T1, T2> a) => new(a);
        public static Action<T1, T2>? operator +(Action<T1, T2>? a, Action<T1, T2>? b) => a == null ? b : b == null ? a : new(a.Inner + b.Inner);
    }

    public class Func<T, TResult> : Object
    {
        public readonly System.Func<T, TResult> Inner;
        public Func(System.Func<T, TResult> f) => Inner = f;
        public TResult Invoke(T t) => Inner(t);
        public static implicit operator Func<T, TResult>(System.Func<T, TResult> f) => new(f);
        public static Func<T, TResult>? operator +(Func<T, TResult>? a, Func<T, TResult>? b) => a == null ? b : b == null ? a : new(a.Inner + b.Inner);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(IEnumerable<T> items) : base(items) { }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> where TKey : notnull { }
}

// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// with Instantiate (deep copy of the hierarchy and its components), Destroy and the message calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static int s_NextId;
        internal int m_Id = ++s_NextId;
        string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }
        public int GetInstanceID() { return m_Id; }

        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = !a, bn = !b;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { if (obj) FrameLoop.QueueDestroy(obj, Time.time + t); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }

        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go) go.transform.root.gameObject.m_DontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, false); }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.SetPositionAndRotation(position, rotation);
            return copy;
        }

        static T Instantiate<T>(T original, Transform parent, bool worldStays) where T : Object
        {
            GameObject src = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            if (parent) copy.transform.SetParent(parent, worldStays);
            foreach (Object o in map.Values) if (o is Component c && !(c is Transform)) Component.Remap(c, map);
            foreach (Component c in copy.GetComponentsInChildren<Component>(true)) c.OnCloned();
            GameObject.AwakeTree(copy);
            return (T)map[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_All.ToArray())
                if (go && go.transform.parent == null && go.activeSelf) found.AddRange(go.GetComponentsInChildren<T>(false));
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        bool m_Active = true;
        internal bool m_DontDestroy;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
            s_All.Add(this);
        }

        public Transform transform { get { return (Transform)m_Components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_Active; } }
        public bool activeInHierarchy { get { return m_Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            m_Active = value;
            // Only Awake follows activation here, unlike Unity, which also sends OnEnable when an
            // object is activated and OnDisable when it is deactivated.
            if (value) AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            c.OnAdded();
            if (activeInHierarchy && c is MonoBehaviour mb) mb.CallAwake();
            return c;
        }

        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public T[] GetComponents<T>() { return transform.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (Transform child in transform.m_Children.ToArray()) child.gameObject.DestroyNow();
            for (int i = m_Components.Count - 1; i > 0; i--) m_Components[i].DestroyNow();
            transform.SetParent(null, false);
            s_All.Remove(this);
            transform.m_Destroyed = true;
            m_Destroyed = true;
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject dst = new GameObject(src.name) { m_Active = src.m_Active, layer = src.layer };
            Transform st = src.transform, dt = dst.transform;
            dt.m_LocalPosition = st.m_LocalPosition; dt.m_LocalRotation = st.m_LocalRotation; dt.m_LocalScale = st.m_LocalScale;
            map[src] = dst;
            map[st] = dt;
            for (int i = 1; i < src.m_Components.Count; i++)
            {
                Component c = src.m_Components[i].CloneFor(dst);
                dst.m_Components.Add(c);
                map[src.m_Components[i]] = c;
            }
            foreach (Transform child in st.m_Children) CloneTree(child.gameObject, map).transform.SetParent(dt, false);
            return dst;
        }

        internal static void AwakeTree(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(false)) mb.CallAwake();
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }
        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }

        internal virtual void OnAdded() { }
        internal virtual void OnCloned() { }

        internal Component CloneFor(GameObject owner)
        {
            // Every field, public or private, is copied here, unlike Unity, which copies only
            // serialized fields and gives the others their initial values.
            Component c = (Component)MemberwiseClone();
            c.m_Id = ++s_NextId;
            c.m_GameObject = owner;
            if (c is MonoBehaviour mb) mb.ResetState();
            return c;
        }

        // Points the copy's references into the copied hierarchy and gives it its own arrays and lists.
        internal static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out Object m)) f.SetValue(c, m); }
                    else if (v is Array a)
                    {
                        Array copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                    else if (v is IList list && v.GetType().IsGenericType)
                    {
                        IList copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in list) copy.Add(Mapped(e, map));
                        f.SetValue(c, copy);
                    }
                    else if (v is IDictionary dict && v.GetType().IsGenericType)
                    {
                        IDictionary copy = (IDictionary)Activator.CreateInstance(v.GetType());
                        foreach (DictionaryEntry e in dict) copy[Mapped(e.Key, map)] = Mapped(e.Value, map);
                        f.SetValue(c, copy);
                    }
                    // and its own sets, as a fresh copy would have
                    else if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(HashSet<>))
                        f.SetValue(c, Activator.CreateInstance(v.GetType(), v));
                }
        }

        static object Mapped(object e, Dictionary<Object, Object> map) { return e is Object o && map.TryGetValue(o, out Object m) ? m : e; }

        public T GetComponent<T>()
        {
            foreach (Component c in m_GameObject.m_Components) if (c is T t && c) return t;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in m_GameObject.m_Components) if (c is T t && c) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.m_Components) if (c is T x && c) found.Add(x);
            foreach (Transform child in t.m_Children.ToArray()) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too in this stub, unlike Unity, whose
            // GetComponentInParent returns only components on active GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed || this is Transform) return;
            m_Destroyed = true;
            m_GameObject.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_Live = new List<MonoBehaviour>();
        static readonly Dictionary<Type, MethodInfo[]> s_Messages = new Dictionary<Type, MethodInfo[]>();
        /// <summary>
        /// Only these five messages are ever sent in this stub, unlike Unity, which also sends
        /// OnEnable, OnDisable, FixedUpdate and others.
        /// </summary>
        static readonly string[] MESSAGES = { "Awake", "Start", "Update", "LateUpdate", "OnDestroy" };

        internal bool m_Awoken, m_Started;
        internal List<Coroutine> m_Coroutines = new List<Coroutine>();

        internal void ResetState() { m_Awoken = false; m_Started = false; m_Coroutines = new List<Coroutine>(); }

        internal bool Send(int message)
        {
            if (!s_Messages.TryGetValue(GetType(), out MethodInfo[] found))
            {
                found = new MethodInfo[MESSAGES.Length];
                for (int i = 0; i < MESSAGES.Length; i++)
                    for (Type t = GetType(); t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                        found[i] = t.GetMethod(MESSAGES[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Messages[GetType()] = found;
            }
            if (found[message] == null) return false;
            try { found[message].Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }

        internal void CallAwake()
        {
            if (m_Awoken || m_Destroyed) return;
            m_Awoken = true;
            s_Live.Add(this);
            Send(0);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            base.DestroyNow();
            s_Live.Remove(this);
            m_Coroutines.Clear();
            if (m_Awoken) Send(4);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(routine);
            if (c.Step()) m_Coroutines.Add(c);
            return c;
        }
    }

    public sealed class Coroutine
    {
        readonly IEnumerator m_Routine;
        internal float m_WaitUntil;

        internal Coroutine(IEnumerator routine) { m_Routine = routine; }

        // Runs to the next yield; false once the routine has finished.
        internal bool Step()
        {
            if (Time.time < m_WaitUntil) return true;
            bool more;
            try { more = m_Routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); return false; }
            // Any other yielded value, a nested IEnumerator or Coroutine included, waits only
            // until the next Step, unlike Unity, which waits for a nested routine to finish.
            if (more && m_Routine.Current is WaitForSeconds w) m_WaitUntil = Time.time + w.m_Seconds;
            return more;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Info   :   Unity] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning:   Unity] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error  :   Unity] " + message); }
        public static void LogException(Exception e) { LogError(e); }
    }
}

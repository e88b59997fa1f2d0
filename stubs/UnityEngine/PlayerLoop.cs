// Stand-in for the Unity engine's player loop (UnityEngine.CoreModule): the host calls PlayerLoop.RunFrame to step
// Awake/OnEnable/Start, FixedUpdate, Update, coroutines, Invoke, LateUpdate, OnGUI and deferred Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class PlayerLoop
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Object> s_assets = new List<Object>();
        private static readonly HashSet<MonoBehaviour> s_awake = new HashSet<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_started = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> s_destroy = new List<(Object, float)>();
        private static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private class InvokeEntry { public MonoBehaviour Owner; public string Method; public float At; public float Repeat; }

        /// <summary>Raised at the end of each frame, after OnGUI; the host reads drawn text here.</summary>
        public static event Action FrameEnded;

        internal static void Register(GameObject go) { s_objects.Add(go); go.m_scene = SceneManager.GetActiveScene(); }
        internal static void RegisterAsset(Object o) => s_assets.Add(o);
        internal static IEnumerable<GameObject> AllGameObjects() => s_objects.Where(g => !g.m_destroyed).ToArray();
        internal static IEnumerable<Object> AllObjects(Type type, bool includeInactive)
        {
            if (type == typeof(GameObject)) return AllGameObjects().Where(g => includeInactive || g.activeInHierarchy).Cast<Object>().ToList();
            var list = new List<Object>();
            foreach (var go in AllGameObjects())
                if (includeInactive || go.activeInHierarchy)
                    foreach (var c in go.m_components) if (!c.m_destroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) list.Add(c);
            foreach (var a in s_assets) if (!a.m_destroyed && type.IsInstanceOfType(a)) list.Add(a);
            return list;
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            s_methods[(type, name)] = m;
            return m;
        }

        internal static object Invoke(MonoBehaviour mb, string name, object arg)
        {
            MethodInfo m = FindMethod(mb.GetType(), name);
            if (m == null) return null;
            try
            {
                object r = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && (name == "Start")) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, mb); return null; }
        }

        internal static bool IsAwake(MonoBehaviour mb) => s_awake.Contains(mb);

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour mb && c.gameObject.activeInHierarchy) Wake(mb);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!s_awake.Contains(mb)) { s_awake.Add(mb); Invoke(mb, "Awake", null); }
            if (mb.m_enabled && !mb.m_destroyed && mb.gameObject.activeInHierarchy) Invoke(mb, "OnEnable", null);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                {
                    if (active) Wake(mb);
                    else if (mb.m_enabled && s_awake.Contains(mb)) Invoke(mb, "OnDisable", null);
                }
            foreach (Transform child in go.transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf) HierarchyActiveChanged(child.gameObject, active);
        }

        internal static void QueueDestroy(Object obj) => s_destroy.Add((obj, 0f));
        internal static void QueueDestroy(Object obj, float at) => s_destroy.Add((obj, at));

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.m_components.ToArray()) DestroyComponent(c);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.m_destroyed = true;
                s_objects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c) { DestroyComponent(c); c.gameObject?.m_components.Remove(c); }
            else obj.OnDestroyInternal();
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (s_awake.Contains(mb) && mb.m_enabled && mb.gameObject.activeInHierarchy) Invoke(mb, "OnDisable", null);
                if (s_awake.Contains(mb)) Invoke(mb, "OnDestroy", null);
                StopAllCoroutines(mb); CancelInvoke(mb, null);
                s_awake.Remove(mb); s_started.Remove(mb);
            }
            c.m_destroyed = true;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine { m_routine = routine, m_owner = owner };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Step(co, null);
            return co;
        }
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co) { if (co != null) { co.m_done = true; s_coroutines.Remove(co); } }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine) { foreach (var co in s_coroutines.Where(c => c.m_owner == owner && c.m_routine == routine).ToArray()) StopCoroutine(owner, co); }
        internal static void StopCoroutineByName(MonoBehaviour owner, string name) { foreach (var co in s_coroutines.Where(c => c.m_owner == owner && c.m_routine.GetType().Name.Contains("<" + name + ">")).ToArray()) StopCoroutine(owner, co); }
        internal static void StopAllCoroutines(MonoBehaviour owner) { foreach (var co in s_coroutines.Where(c => c.m_owner == owner).ToArray()) StopCoroutine(owner, co); }

        /// <summary>Advances a coroutine while its current wait is over; phase names the point in the frame.</summary>
        private static void Step(Coroutine co, string phase)
        {
            while (!co.m_done)
            {
                if (co.m_owner == null || co.m_owner.m_destroyed || !co.m_owner.gameObject.activeInHierarchy) { co.m_done = true; break; }
                object w = co.m_wait;
                if (w != null)
                {
                    if (w is WaitForSeconds ws) { if (Time.time < ws.m_Seconds) return; }
                    else if (w is WaitForFixedUpdate) { if (phase != "fixed") return; }
                    else if (w is WaitForEndOfFrame) { if (phase != "end") return; }
                    else if (w is Coroutine inner) { if (!inner.m_done) return; }
                    else if (w == (object)"frame") { if (phase != "update") return; }
                }
                co.m_wait = null;
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, co.m_owner); co.m_done = true; break; }
                if (!more) { co.m_stack.Pop(); if (co.m_stack.Count == 0) { co.m_done = true; break; } continue; }
                object y = top.Current;
                if (y is WaitForSeconds wfs) co.m_wait = new WaitForSeconds(Time.time + wfs.m_Seconds);
                else if (y is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                else if (y is YieldInstruction) co.m_wait = y;
                else { co.m_wait = "frame"; return; }
            }
            s_coroutines.Remove(co);
        }

        private static void RunCoroutines(string phase) { foreach (var co in s_coroutines.ToArray()) if (!co.m_done) Step(co, phase); }

        // ---- Invoke / InvokeRepeating ----
        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat) => s_invokes.Add(new InvokeEntry { Owner = mb, Method = method, At = Time.time + time, Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour mb, string method) => s_invokes.RemoveAll(i => i.Owner == mb && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => s_invokes.Any(i => i.Owner == mb && (method == null || i.Method == method));

        private static void RunInvokes()
        {
            foreach (var i in s_invokes.ToArray())
            {
                if (i.Owner == null || i.Owner.m_destroyed) { s_invokes.Remove(i); continue; }
                if (Time.time < i.At || !i.Owner.isActiveAndEnabled) continue;
                if (i.Repeat > 0f) i.At += i.Repeat; else s_invokes.Remove(i);
                Invoke(i.Owner, i.Method, null);
            }
        }

        // ---- the frame ----
        private static IEnumerable<MonoBehaviour> Active()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in s_objects.ToArray())
                if (!go.m_destroyed && go.activeInHierarchy)
                    foreach (var c in go.m_components) if (c is MonoBehaviour mb && mb.m_enabled && !mb.m_destroyed && s_awake.Contains(mb)) list.Add(mb);
            return list.OrderBy(Order).ToList();
        }
        private static int Order(MonoBehaviour mb) { var a = (DefaultExecutionOrder)mb.GetType().GetCustomAttribute(typeof(DefaultExecutionOrder), true); return a?.order ?? 0; }

        /// <summary>Calls the method on every active behaviour; one made earlier in this frame gets its Start first.</summary>
        private static void Call(string name)
        {
            foreach (var mb in Active())
                if (!mb.m_destroyed && mb.m_enabled && mb.gameObject.activeInHierarchy)
                {
                    if (s_started.Add(mb)) Invoke(mb, "Start", null);
                    if (!mb.m_destroyed) Invoke(mb, name, null);
                }
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void RunFrame(float dt)
        {
            Time.BeginFrame(dt);
            foreach (var mb in Active()) if (!s_started.Contains(mb) && !mb.m_destroyed) { s_started.Add(mb); Invoke(mb, "Start", null); }
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1E-6f)
            {
                Time.BeginFixed();
                Call("FixedUpdate");
                // Unity sends OnTriggerEnter, OnCollisionEnter and the like after its physics
                // step; this loop sends none of them.
                Physics.Step(Time.fixedDeltaTime);
                RunCoroutines("fixed");
                Time.EndFixed();
            }
            Call("Update");
            RunCoroutines("update");
            RunInvokes();
            Call("LateUpdate");
            GUI.BeginFrame();
            // The Layout pass goes only to behaviours that use GUI layout, as in the engine.
            do foreach (var mb in Active()) if (!mb.m_destroyed && mb.m_enabled && (mb.useGUILayout || Event.current.type != EventType.Layout)) { GUI.BeginBehaviour(); Invoke(mb, "OnGUI", null); }
            while (GUI.NextPass());
            GUI.EndFrame();
            RunCoroutines("end");
            foreach (var d in s_destroy.ToArray()) if (d.at <= Time.time) { s_destroy.Remove(d); if (!d.obj.m_destroyed) DestroyNow(d.obj); }
            Input.EndFrame();
            FrameEnded?.Invoke();
        }
    }

    /// <summary>Instantiate: copies a hierarchy's components and serializable fields, remapping references inside it.</summary>
    internal static partial class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneRoot(go, parent, placed, position, rotation);
            if (original is Component c) { var root = CloneRoot(c.gameObject, parent, placed, position, rotation); return root.GetComponents(c.GetType())[Array.IndexOf(c.gameObject.GetComponents(c.GetType()), c)]; }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
            CopyFields(original, copy, map);
            copy.name = original.name;
            PlayerLoop.RegisterAsset(copy);
            return copy;
        }

        private static GameObject CloneRoot(GameObject src, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CreateShells(src, map);
            root.name = src.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, (Component)pair.Value, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Transform st) { var dt = (Transform)pair.Value; dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale; }
            root.m_activeSelf = false;
            if (parent != null) root.transform.SetParent(parent, false);
            if (placed) { root.transform.position = position; root.transform.rotation = rotation; }
            root.m_activeSelf = src.m_activeSelf;
            if (root.activeInHierarchy) PlayerLoop.HierarchyActiveChanged(root, true);
            return root;
        }

        private static GameObject CreateShells(GameObject src, Dictionary<object, object> map)
        {
            var dst = new GameObject(src.name, true) { layer = src.layer, tag = src.tag };
            dst.m_activeSelf = src.m_activeSelf;
            map[src] = dst;
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_gameObject = dst; dst.m_components.Add(n); map[c] = n;
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
            }
            foreach (Transform child in src.transform.m_children)
            {
                var d = CreateShells(child.gameObject, map);
                d.transform.m_parent = dst.transform; dst.transform.m_children.Add(d.transform);
            }
            return dst;
        }

        internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity never serializes readonly fields, so its clone keeps what the
                    // initializer set; here a readonly field is copied unless it is a reference
                    // that is null in the original.
                    if (f.IsNotSerialized || f.IsInitOnly && f.FieldType.IsValueType == false && f.GetValue(src) == null) continue;
                    if (t.Namespace == "UnityEngine" && (f.Name == "m_gameObject" || f.Name == "m_enabled" || f.Name == "m_destroyed")) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && t.Assembly != typeof(Object).Assembly) continue;
                    f.SetValue(dst, Map(f.GetValue(src), map));
                }
        }

        private static object Map(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (map.TryGetValue(v, out var m)) return m;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Object || t.IsValueType && !HasRefs(t)) return v;
            // Delegates are handed to the clone as they are, while Unity does not serialize them
            // and its clone gets what its initializer sets.
            if (v is Delegate) return v;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length); map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Map(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t); map[v] = list;
                foreach (var e in (IList)v) list.Add(Map(e, map));
                return list;
            }
            if (t.IsValueType) { object boxed = RuntimeHelpers.GetUninitializedObject(t); CopyAll(v, boxed, map); return boxed; }
            // Unity does not serialize dictionaries or hash sets, so its clone keeps whatever its
            // initializer made; here the entries are copied across.
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                // A copy owns its own collection (a clone never shares one with its original), with the same comparer.
                var copy = Activator.CreateInstance(t, t.GetProperty("Comparer").GetValue(v)); map[v] = copy;
                if (copy is IDictionary d) foreach (DictionaryEntry e in (IDictionary)v) d[Map(e.Key, map)] = Map(e.Value, map);
                else { MethodInfo add = t.GetMethod("Add"); foreach (object e in (IEnumerable)v) add.Invoke(copy, new[] { Map(e, map) }); }
                return copy;
            }
            if (t.GetCustomAttribute<SerializableAttribute>() != null && !(v is IDictionary) && t.Assembly != typeof(object).Assembly)
            {
                object copy = RuntimeHelpers.GetUninitializedObject(t); map[v] = copy;
                CopyAll(v, copy, map);
                return copy;
            }
            // Any other object, such as one whose class lacks Serializable, is shared with the
            // original here; Unity does not serialize such a field, so its clone does not get the
            // object.
            return v;
        }
        private static bool HasRefs(Type t) => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && !(f.FieldType.IsValueType && !HasRefs(f.FieldType)));
        private static void CopyAll(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, f.IsNotSerialized ? f.GetValue(src) : Map(f.GetValue(src), map));
        }
    }
}

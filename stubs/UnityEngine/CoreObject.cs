// Stand-in for the Unity engine: the base Object (null-on-destroy, Instantiate, Destroy, Find) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }

    /// <summary>Adding a component with this attribute first adds the components it names, as in Unity.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public class Object
    {
        private static int lastId;
        private int instanceId = ++lastId;
        private string objectName = "";

        /// <summary>Set once the object is destroyed; from then on it compares equal to null.</summary>
        internal bool destroyed;

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetName() => objectName;

        internal virtual void SetName(string value) => objectName = value ?? "";

        public int GetInstanceID() => instanceId;

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other == null ? destroyed : ReferenceEquals(this, other);

        public override int GetHashCode() => instanceId;

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Clone(original, null, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, false, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Clone(original, parent, worldPositionStays, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Clone(original, null, false, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Clone(original, parent, false, position, rotation);
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null)
            {
                // Assets such as ScriptableObjects: a field-by-field copy with a fresh identity.
                var copy = (Object)original.MemberwiseClone();
                copy.instanceId = ++lastId;
                CopyFields(original, copy, typeof(Object), new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            // The copy is built outside every scene, so nothing wakes before its fields are filled in.
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyHierarchy(sourceRoot, map);
            root.name = sourceRoot.name + "(Clone)";
            foreach (var pair in map)
            {
                if (pair.Key is Component from && pair.Value is Component to)
                {
                    CopyFields(from, to, from is Transform ? typeof(Transform) : typeof(Component), map);
                }
            }

            // Given a place, the copy goes there in world space, keeping its local scale under the parent;
            // otherwise it starts where the original is, or (parent, not world space) at the same local pose.
            Transform t = root.transform;
            bool keepWorld = parent == null || worldPositionStays;
            if (!position.HasValue && keepWorld)
            {
                t.localPosition = sourceRoot.transform.position;
                t.localRotation = sourceRoot.transform.rotation;
            }
            if (parent != null) t.SetParentQuiet(parent, keepWorld && !position.HasValue);
            if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
            root.sceneName = SceneManagement.SceneManager.ActiveSceneName;
            Engine.Refresh(root);
            return map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = GameObject.CreateDetached(source.name, source.transform.GetType());
            map[source] = copy;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.hideFlags = source.hideFlags;
            copy.SetActiveQuiet(source.activeSelf);
            Transform st = source.transform, ct = copy.transform;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            map[st] = ct;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                map[c] = copy.AddComponentQuiet(c.GetType());
            }
            foreach (Transform child in st)
            {
                GameObject childCopy = CopyHierarchy(child.gameObject, map);
                childCopy.transform.SetParentQuiet(ct, false);
            }
            return copy;
        }

        /// <summary>Copies every instance field but readonly ones declared below <paramref name="stopAt"/> (shallow), remapping
        /// references into the copied hierarchy; arrays and lists get a new container, other containers
        /// and events are left as the copy's constructor made them.</summary>
        private static void CopyFields(object from, object to, Type stopAt, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != stopAt && type != typeof(object); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A readonly field is never serialized: the copy keeps the one its constructor made.
                    if (f.IsInitOnly) continue;
                    object value = f.GetValue(from);
                    // Events and other containers are not shared: the copy keeps the ones its constructor made.
                    if (value is Delegate || (value is IEnumerable && !(value is string) && !(value is Array) && !IsList(value))) continue;
                    f.SetValue(to, Remap(value, map));
                }
            }
        }

        private static bool IsList(object value) => value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>);

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < newArray.Length; i++) newArray.SetValue(Remap(newArray.GetValue(i), map), i);
                    return newArray;
                case IList list when IsList(value):
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(Remap(item, map));
                    return newList;
                default:
                    return value;
            }
        }

        // ---- Destroy ----

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        /// <summary>Destroys at once. Prefabs here are objects built at run time, which the engine lets
        /// a mod change freely, so the flag for assets changes nothing.</summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (IsNull(obj)) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.Root.gameObject.sceneName = SceneManagement.SceneManager.DontDestroyOnLoadName;
        }

        // ---- Find ----

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        /// <summary>Live objects of the type on active GameObjects in loaded scenes; none with HideFlags.DontSave.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.GameObjects)
            {
                if (go.destroyed || !go.IsLive || (go.hideFlags & HideFlags.DontSave) != 0) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                {
                    if (c is T tc && !c.destroyed && (c.hideFlags & HideFlags.DontSave) == 0) found.Add(tc);
                }
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            Engine.SendMessage(so, "Awake");
            return so;
        }
    }
}

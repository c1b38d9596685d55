// Stand-in for Unity's Instantiate copy: a GameObject tree with its components and fields, references into the tree remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        // The engine's own bookkeeping, copied by hand rather than field by field.
        private static readonly Type[] _bookkeeping =
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        // Under a parent the copy keeps its local placement, as Unity's Instantiate(original, parent) does.
        internal static Object Clone(Object original, Transform parent)
        {
            return Clone(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        internal static Object Clone(Object original, Vector3 position, Quaternion rotation)
        {
            return Clone(original, null, true, position, rotation);
        }

        private static Object Clone(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return CopyAsset(original);

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            // Built outside the scene, so nothing wakes before every field is in place.
            GameObject root = CopyTree(source, map);
            root._outside = true;
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);

            Transform t = root.transform;
            if (placed)
            {
                t._localPosition = position;
                t._localRotation = rotation;
            }
            else if (parent == null)
            {
                t._localPosition = source.transform.position;
                t._localRotation = source.transform.rotation;
                t._localScale = source.transform.lossyScale;
            }
            // Entering the scene (or a parent in it) wakes the copy.
            Frames.Change(root, () =>
            {
                if (parent != null) t.SetParent(parent, false);
                root._outside = false;
            });
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy._outside = true;
            copy.layer = source.layer;
            copy.tag = source.tag;
            if (!source.activeSelf) copy.SetActive(false);
            if (source.transform is RectTransform) copy.AddComponent<RectTransform>();
            Transform from = source.transform;
            Transform to = copy.transform;
            to._localPosition = from._localPosition;
            to._localRotation = from._localRotation;
            to._localScale = from._localScale;
            map[source] = copy;
            map[from] = to;
            foreach (Component c in source._components)
            {
                if (c is Transform) continue;
                Component made = copy.AddComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)made)._enabled = b._enabled;
                map[c] = made;
            }
            foreach (Transform child in from._children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy._outside = false;
                childCopy.transform._parent = to;
                to._children.Add(childCopy.transform);
            }
            return copy;
        }

        private static Object CopyAsset(Object original)
        {
            Object copy = original is Material material ? new Material(material)
                : (Object)Activator.CreateInstance(original.GetType(), true);
            if (!(original is Material)) CopyFields(original, copy, new Dictionary<Object, Object>());
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // Unity's serialization rule for game code: public, not static, readonly or [NonSerialized], of a type Unity
        // stores. The engine's own types keep all their state.
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && Array.IndexOf(_bookkeeping, type) < 0; type = type.BaseType)
            {
                bool engine = type.Assembly == typeof(Object).Assembly;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                foreach (FieldInfo field in type.GetFields(flags))
                {
                    if (field.IsInitOnly || field.IsNotSerialized) continue;
                    // Private fields marked [SerializeField] keep their defaults here, while
                    // Unity's Instantiate copies them as well.
                    if (!engine && !(field.IsPublic && Stored(field.FieldType))) continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static bool Stored(Type type)
        {
            // Every value type counts here, though Unity stores only primitives, enums, its own
            // structs and structs marked [Serializable].
            if (type.IsPrimitive || type.IsEnum || type.IsValueType || type == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return Stored(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Stored(type.GetGenericArguments()[0]);
            // A serializable .NET collection such as Dictionary passes this test, though Unity
            // does not serialize dictionaries.
            return type.IsClass && type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type);
        }

        // A reference into the copied tree points at the copy; lists and arrays of objects get copies of their own.
        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj) return map.TryGetValue(obj, out Object copy) ? copy : obj;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>)
                && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // Arrays and lists of non-Object elements and [Serializable] class values are shared
            // with the original here, while Unity's copy gets its own instances of them.
            return value;
        }
    }
}

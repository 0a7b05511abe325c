// Stand-in of the Unity engine (not Unity's code): Unity's rule for which fields are serialized,
// shared by JsonUtility, Instantiate and the stand-in asset bundles.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class SerializedFields
    {
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();

        // Instance fields that are public or [SerializeField], not [NonSerialized], not readonly/const,
        // base class fields first (as Unity writes them).
        internal static FieldInfo[] Of(Type t)
        {
            lock (cache)
            {
                if (cache.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                var chain = new List<Type>();
                for (var b = t; b != null && b != typeof(object) && b != typeof(Object); b = b.BaseType) chain.Insert(0, b);
                foreach (var b in chain)
                    foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsInitOnly || fi.IsLiteral || fi.IsNotSerialized) continue;
                        if (!fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null) continue;
                        list.Add(fi);
                    }
                return cache[t] = list.ToArray();
            }
        }
    }
}

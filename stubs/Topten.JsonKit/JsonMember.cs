// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Topten.JsonKit
{
    /// <summary>
    /// One field or property that is read and written, with its key and rules.
    /// </summary>
    internal class JsonMember
    {
        static readonly ConcurrentDictionary<Type, List<JsonMember>> _cache = new ConcurrentDictionary<Type, List<JsonMember>>();

        public string Key;
        public Type MemberType;
        public FieldInfo Field;
        public PropertyInfo Property;
        public bool KeepInstance;
        public bool Deprecated;
        public bool ExcludeIfNull;
        public object ExcludeIfEquals;

        public bool CanRead => Field != null || Property.GetGetMethod(true) != null;
        public bool CanWrite => Field != null || Property.GetSetMethod(true) != null;

        public object GetValue(object owner)
        {
            return Field != null ? Field.GetValue(owner) : Property.GetValue(owner);
        }

        public void SetValue(object owner, object value)
        {
            if (Field != null)
                Field.SetValue(owner, value);
            else
                Property.SetValue(owner, value);
        }

        /// <summary>
        /// True when the value is null and ExcludeIfNull is set, or equals the ExcludeIfEquals constant,
        /// converted to the member's type (an enum or a number).
        /// </summary>
        public bool IsExcludedValue(object value)
        {
            if (ExcludeIfNull && value == null)
                return true;
            if (ExcludeIfEquals == null || value == null)
                return false;
            var cmp = MemberType.IsEnum ? Enum.ToObject(MemberType, ExcludeIfEquals)
                : Convert.ChangeType(ExcludeIfEquals, MemberType, System.Globalization.CultureInfo.InvariantCulture);
            return object.Equals(value, cmp);
        }

        /// <summary>
        /// The members of a type. When any member in the type or its bases is marked [Json], only the marked
        /// members (public or not) take part; otherwise every public instance field and readable property
        /// does, under its own name, except [JsonExclude] ones. Bases come first, each in declaration order.
        /// </summary>
        public static List<JsonMember> For(Type type)
        {
            return _cache.GetOrAdd(type, Build);
        }

        static List<JsonMember> Build(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                chain.Add(t);

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

            bool optIn = chain.Any(t => t.GetFields(flags).Any(f => f.IsDefined(typeof(JsonAttribute), true))
                                        || t.GetProperties(flags).Any(p => p.IsDefined(typeof(JsonAttribute), true)));

            // Most derived first so that an override or a "new" member hides the base one.
            var seenKeys = new HashSet<string>();
            var seenProps = new HashSet<string>();
            var levels = new List<List<JsonMember>>();
            foreach (var t in chain)
            {
                var level = new List<JsonMember>();
                var members = t.GetFields(flags).Cast<MemberInfo>()
                                .Concat(t.GetProperties(flags))
                                .OrderBy(m => m.MetadataToken);
                foreach (var mi in members)
                {
                    var fi = mi as FieldInfo;
                    var pi = mi as PropertyInfo;
                    if (pi != null && pi.GetIndexParameters().Length != 0)
                        continue;
                    if (fi != null && fi.IsDefined(typeof(CompilerGeneratedAttribute), false))
                        continue;
                    if (pi != null && !seenProps.Add(pi.Name))
                        continue;
                    if (mi.IsDefined(typeof(JsonExcludeAttribute), true))
                        continue;

                    var attr = mi.GetCustomAttribute<JsonAttribute>(true);
                    if (optIn)
                    {
                        if (attr == null)
                            continue;
                    }
                    else
                    {
                        if (fi != null && !fi.IsPublic)
                            continue;
                        if (pi != null && (pi.GetGetMethod(false) == null))
                            continue;
                    }

                    var m = new JsonMember()
                    {
                        Key = attr?.Name ?? mi.Name,
                        MemberType = fi != null ? fi.FieldType : pi.PropertyType,
                        Field = fi,
                        Property = pi,
                    };
                    if (attr != null)
                    {
                        m.KeepInstance = attr.KeepInstance;
                        m.Deprecated = attr.Deprecated;
                        m.ExcludeIfNull = attr.ExcludeIfNull;
                        m.ExcludeIfEquals = attr.ExcludeIfEquals;
                    }
                    if (!seenKeys.Add(m.Key))
                        continue;
                    level.Add(m);
                }
                levels.Add(level);
            }

            levels.Reverse();
            return levels.SelectMany(l => l).ToList();
        }
    }
}

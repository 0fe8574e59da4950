// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Topten.JsonKit
{
    /// <summary>
    /// Maps a parsed tree (see JsonTree) onto typed objects: members by key, enums by name,
    /// KeepInstance members filled in place, type factories per key, and the load hooks.
    /// Keys with no member are ignored.
    /// </summary>
    internal class JsonObjectReader : IJsonReader
    {
        static readonly ConcurrentDictionary<Type, Func<IJsonReader, string, object>> _typeFactories = new ConcurrentDictionary<Type, Func<IJsonReader, string, object>>();
        static readonly ConcurrentDictionary<Type, Dictionary<string, JsonMember>> _memberMaps = new ConcurrentDictionary<Type, Dictionary<string, JsonMember>>();

        // The value of the key a type factory is being asked about
        object _literal;
        bool _hasLiteral;
        bool _consumed;

        public static void RegisterTypeFactory(Type type, Func<IJsonReader, string, object> factory)
        {
            _typeFactories[type] = factory;
        }

        public object ReadLiteral(Func<object, object> converter)
        {
            if (!_hasLiteral)
                throw new InvalidOperationException("There is no current value to read");
            if (_literal is Dictionary<string, object> || _literal is List<object>)
                throw new InvalidDataException("Expected a literal value, found an object or array");
            _hasLiteral = false;
            _consumed = true;
            return converter(_literal);
        }

        /// <summary>
        /// Reads a tree node as the given type.
        /// </summary>
        public object Read(object node, Type type)
        {
            if (type == typeof(object))
                return node;

            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
                return node == null ? null : Read(node, underlying);

            if (node == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;

            if (type == typeof(string))
            {
                if (node is string s)
                    return s;
                if (node is Dictionary<string, object> || node is List<object>)
                    throw Mismatch(node, type);
                return Convert.ToString(node, CultureInfo.InvariantCulture);
            }

            if (type.IsEnum)
                return ReadEnum(node, type);

            if (type == typeof(bool))
            {
                if (node is bool b)
                    return b;
                if (node is string bs)
                    return bool.Parse(bs);
                if (node is long || node is ulong || node is double)
                    return Convert.ToDouble(node, CultureInfo.InvariantCulture) != 0;
                throw Mismatch(node, type);
            }

            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (node is Dictionary<string, object> || node is List<object>)
                    throw Mismatch(node, type);
                return Convert.ChangeType(node, type, CultureInfo.InvariantCulture);
            }

            if (type == typeof(DateTime))
            {
                if (node is string ds)
                    return DateTime.Parse(ds, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                throw Mismatch(node, type);
            }

            if (type == typeof(byte[]) && node is string b64)
                return Convert.FromBase64String(b64);

            return ReadComposite(node, type, null);
        }

        /// <summary>
        /// Reads an object or array node into an existing instance (cleared first when a collection), or into
        /// a new one when existing is null.
        /// </summary>
        public object ReadComposite(object node, Type type, object existing)
        {
            if (existing != null)
                type = existing.GetType();

            if (type.IsArray)
            {
                if (!(node is List<object> items))
                    throw Mismatch(node, type);
                var elementType = type.GetElementType();
                var array = Array.CreateInstance(elementType, items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(Read(items[i], elementType), i);
                return array;
            }

            var dictType = JsonTypes.FindGeneric(type, typeof(IDictionary<,>));
            if (dictType != null || typeof(IDictionary).IsAssignableFrom(type))
            {
                if (!(node is Dictionary<string, object> entries))
                    throw Mismatch(node, type);
                var dict = (IDictionary)(existing ?? JsonTypes.Create(type));
                var args = dictType?.GetGenericArguments() ?? new[] { typeof(string), typeof(object) };
                dict.Clear();
                foreach (var e in entries)
                    dict[Read(e.Key, args[0])] = Read(e.Value, args[1]);
                return dict;
            }

            var enumerableType = JsonTypes.FindGeneric(type, typeof(IEnumerable<>));
            if (enumerableType != null || typeof(IEnumerable).IsAssignableFrom(type))
            {
                if (!(node is List<object> items))
                    throw Mismatch(node, type);
                var instance = existing ?? JsonTypes.Create(type);
                var collectionType = JsonTypes.FindGeneric(instance.GetType(), typeof(ICollection<>));
                if (collectionType != null)
                {
                    var elementType = collectionType.GetGenericArguments()[0];
                    collectionType.GetMethod("Clear").Invoke(instance, null);
                    var add = collectionType.GetMethod("Add");
                    foreach (var item in items)
                        add.Invoke(instance, new[] { Read(item, elementType) });
                    return instance;
                }
                throw new InvalidDataException(string.Format("Can't fill a {0} from a JSON array", type));
            }

            if (!(node is Dictionary<string, object> keys))
                throw Mismatch(node, type);
            return ReadObject(keys, type, existing);
        }

        object ReadObject(Dictionary<string, object> node, Type type, object instance)
        {
            string consumedKey = null;

            // A type factory picks the class from the keys, in order, until it answers
            if (instance == null)
            {
                var factory = FindFactory(type);
                if (factory != null)
                {
                    foreach (var e in node)
                    {
                        var saved = (_literal, _hasLiteral, _consumed);
                        _literal = e.Value;
                        _hasLiteral = true;
                        _consumed = false;
                        object created;
                        bool consumed;
                        try
                        {
                            created = factory(this, e.Key);
                            consumed = _consumed;
                        }
                        finally
                        {
                            (_literal, _hasLiteral, _consumed) = saved;
                        }
                        if (created != null)
                        {
                            instance = created;
                            if (consumed)
                                consumedKey = e.Key;
                            break;
                        }
                    }
                }

                if (instance == null)
                {
                    if (type.IsAbstract || type.IsInterface)
                        throw new InvalidDataException(string.Format("Can't tell which kind of {0} to create from the JSON keys", type.Name));
                    instance = JsonTypes.Create(type);
                }
            }

            if (instance is IJsonLoading loading)
                loading.OnJsonLoading(this);

            var members = MemberMap(instance.GetType());
            foreach (var e in node)
            {
                if (e.Key == consumedKey)
                    continue;
                if (!members.TryGetValue(e.Key, out var m))
                    continue;
                ReadMember(instance, m, e.Value);
            }

            if (instance is IJsonLoaded loaded)
                loaded.OnJsonLoaded(this);

            return instance;
        }

        void ReadMember(object instance, JsonMember m, object node)
        {
            // KeepInstance fills the object the member already holds and never calls the setter.
            // A member that can't be set (get-only) is filled in place the same way.
            if (m.KeepInstance || !m.CanWrite)
            {
                var current = m.CanRead ? m.GetValue(instance) : null;
                if (current != null && !current.GetType().IsValueType)
                {
                    if (node != null)
                        ReadComposite(node, m.MemberType, current);
                    return;
                }
                if (!m.CanWrite)
                    return;
            }

            m.SetValue(instance, Read(node, m.MemberType));
        }

        static Dictionary<string, JsonMember> MemberMap(Type type)
        {
            return _memberMaps.GetOrAdd(type, t => JsonMember.For(t).ToDictionary(m => m.Key));
        }

        static Func<IJsonReader, string, object> FindFactory(Type type)
        {
            if (_typeFactories.TryGetValue(type, out var factory))
                return factory;
            // An abstract type with no factory of its own takes its base's
            if (type.IsAbstract)
            {
                for (var t = type.BaseType; t != null; t = t.BaseType)
                {
                    if (_typeFactories.TryGetValue(t, out factory))
                        return factory;
                }
            }
            return null;
        }

        static object ReadEnum(object node, Type type)
        {
            if (node is long || node is ulong || node is double)
                return Enum.ToObject(type, Convert.ToInt64(node, CultureInfo.InvariantCulture));

            if (!(node is string name))
                throw Mismatch(node, type);

            if (Enum.TryParse(type, name, false, out var value) || Enum.TryParse(type, name, true, out value))
                return value;

            var unknown = type.GetCustomAttribute<JsonUnknownAttribute>();
            if (unknown != null)
                return Enum.ToObject(type, unknown.UnknownValue);

            throw new InvalidDataException(string.Format("'{0}' is not a value of {1}", name, type.Name));
        }

        static Exception Mismatch(object node, Type type)
        {
            string what = node switch
            {
                Dictionary<string, object> => "an object",
                List<object> => "an array",
                string s => "the string '" + s + "'",
                _ => Convert.ToString(node, CultureInfo.InvariantCulture),
            };
            return new InvalidDataException(string.Format("Can't read {0} as {1}", what, type));
        }
    }
}

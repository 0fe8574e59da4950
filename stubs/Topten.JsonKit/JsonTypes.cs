// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;
using System.Collections.Generic;

namespace Topten.JsonKit
{
    /// <summary>
    /// Type questions the reader and writer share.
    /// </summary>
    internal static class JsonTypes
    {
        /// <summary>
        /// The constructed generic interface (or the type itself) matching an open generic definition,
        /// e.g. IDictionary&lt;long, State&gt; for Dictionary&lt;long, State&gt; and IDictionary&lt;,&gt;.
        /// </summary>
        public static Type FindGeneric(Type type, Type definition)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == definition)
                return type;
            foreach (var i in type.GetInterfaces())
            {
                if (i.IsGenericType && i.GetGenericTypeDefinition() == definition)
                    return i;
            }
            return null;
        }

        /// <summary>
        /// A new instance of a type, through its parameterless constructor, public or not.
        /// Collection interfaces get the matching List or Dictionary.
        /// </summary>
        public static object Create(Type type)
        {
            if (type.IsInterface)
            {
                var dictType = FindGeneric(type, typeof(IDictionary<,>));
                if (dictType != null)
                    return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(dictType.GetGenericArguments()));
                var enumType = FindGeneric(type, typeof(IEnumerable<>));
                if (enumType != null)
                    return Activator.CreateInstance(typeof(List<>).MakeGenericType(enumType.GetGenericArguments()));
            }
            return Activator.CreateInstance(type, true);
        }
    }
}

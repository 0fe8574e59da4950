// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;

namespace Topten.JsonKit
{
    /// <summary>
    /// On an enum: the value used when a read name is not one of the enum's members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false)]
    public class JsonUnknownAttribute : Attribute
    {
        public JsonUnknownAttribute(object value)
        {
            UnknownValue = value;
        }

        public object UnknownValue { get; private set; }
    }
}

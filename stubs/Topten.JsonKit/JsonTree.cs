// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Newtonsoft.Json;

namespace Topten.JsonKit
{
    /// <summary>
    /// Turns JSON text into a plain tree: Dictionary&lt;string,object&gt; (keys in file order),
    /// List&lt;object&gt;, long (ulong when too big), double, bool, string and null.
    /// Comments and trailing commas are accepted.
    /// </summary>
    internal static class JsonTree
    {
        public static object Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                reader.FloatParseHandling = FloatParseHandling.Double;
                reader.MaxDepth = null;
                if (!ReadSkippingComments(reader))
                    throw new InvalidDataException("JSON text is empty");
                var root = ReadNode(reader);
                if (ReadSkippingComments(reader))
                    throw new InvalidDataException(string.Format("Unexpected content after the JSON value at line {0}", reader.LineNumber));
                return root;
            }
        }

        static bool ReadSkippingComments(JsonTextReader reader)
        {
            while (reader.Read())
            {
                if (reader.TokenType != JsonToken.Comment)
                    return true;
            }
            return false;
        }

        static object ReadNode(JsonTextReader reader)
        {
            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                {
                    var dict = new Dictionary<string, object>();
                    while (true)
                    {
                        if (!ReadSkippingComments(reader))
                            throw new InvalidDataException("Unexpected end of JSON text in an object");
                        if (reader.TokenType == JsonToken.EndObject)
                            return dict;
                        if (reader.TokenType != JsonToken.PropertyName)
                            throw new InvalidDataException(string.Format("Expected a key at line {0}", reader.LineNumber));
                        var key = (string)reader.Value;
                        if (!ReadSkippingComments(reader))
                            throw new InvalidDataException("Unexpected end of JSON text in an object");
                        dict[key] = ReadNode(reader);
                    }
                }

                case JsonToken.StartArray:
                {
                    var list = new List<object>();
                    while (true)
                    {
                        if (!ReadSkippingComments(reader))
                            throw new InvalidDataException("Unexpected end of JSON text in an array");
                        if (reader.TokenType == JsonToken.EndArray)
                            return list;
                        list.Add(ReadNode(reader));
                    }
                }

                case JsonToken.Integer:
                    if (reader.Value is BigInteger big)
                    {
                        if (big >= ulong.MinValue && big <= ulong.MaxValue)
                            return (ulong)big;
                        return (double)big;
                    }
                    return Convert.ToInt64(reader.Value);

                case JsonToken.Float:
                    return Convert.ToDouble(reader.Value, System.Globalization.CultureInfo.InvariantCulture);

                case JsonToken.String:
                    return (string)reader.Value;

                case JsonToken.Boolean:
                    return (bool)reader.Value;

                case JsonToken.Null:
                case JsonToken.Undefined:
                    return null;
            }

            throw new InvalidDataException(string.Format("Unexpected JSON token {0} at line {1}", reader.TokenType, reader.LineNumber));
        }
    }
}

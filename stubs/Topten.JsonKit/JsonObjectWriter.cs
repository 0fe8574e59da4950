// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;
using System.Collections;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Topten.JsonKit
{
    /// <summary>
    /// Writes objects as JSON text through a Newtonsoft.Json text writer, by their runtime types.
    /// No type information is written. Enums are written by name ([Flags] enums as numbers),
    /// DateTime as round-trip text, byte[] as base64 and dictionary keys as strings.
    /// </summary>
    internal class JsonObjectWriter : IJsonWriter
    {
        readonly JsonTextWriter _writer;

        public JsonObjectWriter(TextWriter w)
        {
            _writer = new JsonTextWriter(w);
            _writer.Formatting = Formatting.Indented;
            _writer.Indentation = 1;
            _writer.IndentChar = '\t';
            _writer.Culture = CultureInfo.InvariantCulture;
        }

        public static string Format(object o)
        {
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            var w = new JsonObjectWriter(sw);
            w.WriteValue(o);
            w._writer.Flush();
            return sw.ToString();
        }

        public void WriteKey(string key)
        {
            _writer.WritePropertyName(key);
        }

        public void WriteStringLiteral(string str)
        {
            _writer.WriteValue(str);
        }

        public void WriteValue(object value)
        {
            switch (value)
            {
                case null:
                    _writer.WriteNull();
                    return;
                case string s:
                    _writer.WriteValue(s);
                    return;
                case char c:
                    _writer.WriteValue(c.ToString());
                    return;
                case bool b:
                    _writer.WriteValue(b);
                    return;
                case Enum e when e.GetType().IsDefined(typeof(FlagsAttribute), false):
                    WriteValue(Convert.ChangeType(e, e.GetTypeCode()));
                    return;
                case Enum e:
                    _writer.WriteValue(e.ToString());
                    return;
                case sbyte or byte or short or ushort or int or uint or long:
                    _writer.WriteValue(Convert.ToInt64(value));
                    return;
                case ulong ul:
                    _writer.WriteValue(ul);
                    return;
                case float f:
                    _writer.WriteValue(f);
                    return;
                case double d:
                    _writer.WriteValue(d);
                    return;
                case decimal m:
                    _writer.WriteValue(m);
                    return;
                case DateTime dt:
                    _writer.WriteValue(dt.ToString("o", CultureInfo.InvariantCulture));
                    return;
                case byte[] bytes:
                    _writer.WriteValue(Convert.ToBase64String(bytes));
                    return;
                case IDictionary dict:
                    WriteDictionary(dict);
                    return;
            }

            if (value is IEnumerable items)
            {
                _writer.WriteStartArray();
                foreach (var item in items)
                    WriteValue(item);
                _writer.WriteEndArray();
                return;
            }

            WriteObject(value);
        }

        void WriteDictionary(IDictionary dict)
        {
            _writer.WriteStartObject();
            foreach (DictionaryEntry e in dict)
            {
                _writer.WritePropertyName(KeyToString(e.Key));
                WriteValue(e.Value);
            }
            _writer.WriteEndObject();
        }

        static string KeyToString(object key)
        {
            if (key is string s)
                return s;
            return Convert.ToString(key, CultureInfo.InvariantCulture);
        }

        void WriteObject(object value)
        {
            _writer.WriteStartObject();

            // Leading keys (type discriminators) and last preparations come first.
            if (value is IJsonWriting writing)
                writing.OnJsonWriting(this);

            foreach (var m in JsonMember.For(value.GetType()))
            {
                if (m.Deprecated || !m.CanRead)
                    continue;
                var v = m.GetValue(value);
                if (m.IsExcludedValue(v))
                    continue;
                _writer.WritePropertyName(m.Key);
                WriteValue(v);
            }

            _writer.WriteEndObject();
        }
    }
}

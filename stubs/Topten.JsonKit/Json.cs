// Replacement for the maker's JSON library (Topten.JsonKit), written from its callers in this tree.
// Tokenizing and writing hand on to Newtonsoft.Json; the object-mapping rules are its own.

using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace Topten.JsonKit
{
    /// <summary>
    /// Reads and writes objects as JSON. Text goes through a parsed tree (see JsonTree); Reparse, ReparseInto
    /// and Clone go through the JSON text, so they follow the same member rules, hooks and type factories.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// The user setting: WriteFileAtomic with JsonOptions.AutoSavePreviousVersion keeps the previous file.
        /// </summary>
        public static bool SavePreviousVersions { get; set; }

        /// <summary>
        /// The name the previous version of a file is kept under.
        /// </summary>
        internal static string PreviousVersionPath(string path)
        {
            return path + ".previous";
        }

        public static string Format(object o)
        {
            return Format(o, JsonOptions.None);
        }

        public static string Format(object o, JsonOptions options)
        {
            return Unwrap(() => JsonObjectWriter.Format(o));
        }

        public static T Parse<T>(string json)
        {
            return (T)Parse(json, typeof(T));
        }

        public static object Parse(string json, Type type)
        {
            return Unwrap(() => new JsonObjectReader().Read(JsonTree.Parse(json), type));
        }

        public static T ParseFile<T>(string path)
        {
            return Parse<T>(File.ReadAllText(path));
        }

        /// <summary>
        /// Fills an existing object (or clears and fills a list or dictionary) from JSON text.
        /// </summary>
        public static void ParseInto(string json, object into)
        {
            Unwrap(() => new JsonObjectReader().ReadComposite(JsonTree.Parse(json), into.GetType(), into));
        }

        public static void ParseFileInto(string path, object into)
        {
            ParseInto(File.ReadAllText(path), into);
        }

        /// <summary>
        /// Converts a parsed tree, or an object of another type, into a T.
        /// </summary>
        public static T Reparse<T>(object source)
        {
            return Parse<T>(Format(source));
        }

        /// <summary>
        /// Fills an existing object from a parsed tree or another object. Note the order: target first.
        /// </summary>
        public static void ReparseInto(object into, object source)
        {
            ParseInto(Format(source), into);
        }

        /// <summary>
        /// A deep copy through JSON, read back as the source's own class.
        /// </summary>
        public static T Clone<T>(T source)
        {
            if (source == null)
                return default(T);
            return (T)Parse(Format(source), source.GetType());
        }

        public static void WriteFileAtomic(string path, object o)
        {
            WriteFileAtomic(path, o, JsonOptions.None);
        }

        /// <summary>
        /// Writes to a temporary file beside the target, then moves it over the target, so an interrupted
        /// write never leaves a half-written file. With AutoSavePreviousVersion, and SavePreviousVersions on,
        /// the file being replaced is kept as PreviousVersionPath(path).
        /// </summary>
        public static void WriteFileAtomic(string path, object o, JsonOptions options)
        {
            var json = Format(o, options);
            path = Path.GetFullPath(path);
            var tempPath = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                using (var fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
                using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    sw.Write(json);
                    sw.Flush();
                    fs.Flush(true);
                }

                if ((options & JsonOptions.AutoSavePreviousVersion) != 0 && SavePreviousVersions && File.Exists(path))
                    File.Copy(path, PreviousVersionPath(path), true);

                File.Move(tempPath, path, true);
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Registers a factory that picks the class to create when reading an object declared as the given
        /// type. It is called with each key in order until it returns an instance; it may consume the key's
        /// value with IJsonReader.ReadLiteral, otherwise the key is also applied to the new instance.
        /// </summary>
        public static void RegisterTypeFactory(Type type, Func<IJsonReader, string, object> factory)
        {
            JsonObjectReader.RegisterTypeFactory(type, factory);
        }

        // Exceptions thrown inside setters, getters and constructors reach the caller as themselves.
        static T Unwrap<T>(Func<T> fn)
        {
            try
            {
                return fn();
            }
            catch (TargetInvocationException x) when (x.InnerException != null)
            {
                var inner = x.InnerException;
                while (inner is TargetInvocationException && inner.InnerException != null)
                    inner = inner.InnerException;
                ExceptionDispatchInfo.Capture(inner).Throw();
                throw;
            }
        }
    }
}

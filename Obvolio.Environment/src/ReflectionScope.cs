/*
 * Resolves names against one target object by reflection. TryGetValue and TryInvoke both go
 * through TryGetMember: a null argument array means a plain name, and a non-null array means a
 * call. Properties, fields and methods are searched in one pass with exact case, then in a second
 * pass ignoring case. TryConvertArgs decides whether a method's parameters accept the given
 * arguments. Call makes exceptions thrown inside the member surface as themselves rather than
 * wrapped in TargetInvocationException.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Obvolio
{
    /// <summary>
    /// Exposes an object's public instance properties, fields and methods as names, e.g. the
    /// onscreen keyboard's "cc(7, 1)". Names match exactly first, then ignoring case.
    /// </summary>
    public class ReflectionScope : IScope
    {
        public ReflectionScope(object target)
        {
            _target = target;
        }

        /// <summary>
        /// With a null target, every lookup returns false.
        /// </summary>
        object _target;

        public bool TryGetValue(string name, out object value)
        {
            return TryGetMember(_target, name, null, out value);
        }

        public bool TryInvoke(string name, object[] args, out object value)
        {
            // A non-null array skips properties and fields, even when it is empty, so "name()"
            // only finds methods.
            return TryGetMember(_target, name, args, out value);
        }

        /// <summary>
        /// Reads a property or field (args null), or calls a public method whose parameters the
        /// arguments convert to. With args null a method without parameters is called too.
        /// Exceptions thrown by the member itself reach the caller unwrapped.
        /// </summary>
        internal static bool TryGetMember(object target, string name, object[] args, out object value)
        {
            value = null;
            if (target == null || string.IsNullOrEmpty(name))
                return false;

            var type = target.GetType();
            // The exact-case pass covers every member kind first. An exactly matching method
            // therefore wins over a property that matches only when case is ignored.
            foreach (var comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                if (args == null)
                {
                    // Indexers and write-only properties are excluded because they cannot be read
                    // without arguments.
                    var prop = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(x => string.Equals(x.Name, name, comparison) && x.CanRead && x.GetIndexParameters().Length == 0);
                    if (prop != null)
                    {
                        value = Call(() => prop.GetValue(target));
                        return true;
                    }

                    var field = type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(x => string.Equals(x.Name, name, comparison));
                    if (field != null)
                    {
                        value = field.GetValue(target);
                        return true;
                    }
                }

                var callArgs = args ?? new object[0];
                // Overloads are tried in the order reflection lists them, and the first one whose
                // parameters accept the arguments wins.
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Open generic methods are skipped because they cannot be invoked without type
                    // arguments.
                    if (!string.Equals(method.Name, name, comparison) || method.IsGenericMethodDefinition)
                        continue;

                    var parameters = method.GetParameters();
                    // The argument count must equal the parameter count exactly; optional and
                    // params parameters are not filled in.
                    if (parameters.Length != callArgs.Length)
                        continue;

                    object[] converted;
                    if (!TryConvertArgs(parameters, callArgs, out converted))
                        continue;

                    value = Call(() => method.Invoke(target, converted));
                    return true;
                }
            }

            return false;
        }

        static bool TryConvertArgs(ParameterInfo[] parameters, object[] args, out object[] converted)
        {
            converted = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                var type = parameters[i].ParameterType;
                var arg = args[i];
                // Null can only go to a reference-type parameter. Nullable value types such as
                // int? count as value types here and reject it.
                if (arg == null)
                {
                    if (type.IsValueType)
                        return false;
                    continue;
                }

                if (type.IsInstanceOfType(arg))
                {
                    converted[i] = arg;
                    continue;
                }

                try
                {
                    // Enums accept a name ignoring case ("minor") or a number. Other types go
                    // through Convert.ChangeType, so a string "7" becomes the int 7 for an int
                    // parameter.
                    if (type.IsEnum)
                        converted[i] = arg is string s ? Enum.Parse(type, s, true) : Enum.ToObject(type, arg);
                    else
                        converted[i] = Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // A failed conversion rules out only this overload; the caller moves on to the
                    // next method.
                    return false;
                }
            }
            return true;
        }

        static object Call(Func<object> fn)
        {
            try
            {
                return fn();
            }
            catch (TargetInvocationException x) when (x.InnerException != null)
            {
                // This rethrows the inner exception with its original stack trace. A
                // TargetInvocationException with no inner exception is not caught by the filter
                // and propagates as is.
                ExceptionDispatchInfo.Capture(x.InnerException).Throw();
                throw;
            }
        }
    }
}

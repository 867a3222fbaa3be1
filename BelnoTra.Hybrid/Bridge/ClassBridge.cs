/*
 * Lets the page call the public methods of T by name. The constructor collects T's public instance
 * and static methods once, leaving out those declared on object, property and event accessors, and
 * open generic methods. Invoke picks the first overload whose parameter count fits the arguments,
 * converts each JSON argument to its parameter type, and runs the method on the instance list's
 * first item, or on no target for a static method. A Task result is waited on and unwrapped before
 * it goes back.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BelnoTra.Hybrid.Bridge.Exceptions;
using BelnoTra.Hybrid.Bridge.InstancePool;
using Newtonsoft.Json.Linq;

namespace BelnoTra.Hybrid.Bridge
{
    /// <summary>
    /// Exposes T's public methods to the page. Instance methods run on the first added instance.
    /// </summary>
    public class ClassBridge<T> : IBridgeHandler
    {
        private readonly InstanceList _instances = new InstanceList();
        private readonly MethodInfo[] _methods;

        public ClassBridge()
        {
            var type = typeof(T);
            // Only non-generic classes that are not delegates are accepted; an open generic type,
            // a struct or a delegate type throws InvalidGenericTypeException.
            if (!type.IsClass || type.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(type))
                throw new InvalidGenericTypeException();
            _methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.DeclaringType != typeof(object) && !m.IsSpecialName && !m.IsGenericMethodDefinition)
                .ToArray();
        }

        public string Name => typeof(T).Name;

        /// <summary>
        /// Overloads share a name, so Distinct gives one page function per name; Save(string) and
        /// Save(string, int) both give "Save".
        /// </summary>
        public string[] MethodNames => _methods.Select(m => m.Name).Distinct().ToArray();

        public ClassBridge<T> AddInstance(T instance)
        {
            _instances.Add(instance);
            return this;
        }

        public object Invoke(string methodName, JArray arguments)
        {
            var args = arguments ?? new JArray();
            // Matches on name and argument count only, in reflection order; with Save(a) and
            // Save(a, b = 1), two arguments fit only the second, while one argument fits both and
            // the earlier one wins.
            var method = _methods.FirstOrDefault(m => m.Name == methodName && Accepts(m.GetParameters(), args.Count))
                ?? throw new MissingMethodException(Name, methodName);
            var parameters = method.GetParameters();
            // A missing trailing argument takes the parameter's default value, or null when it has
            // none.
            var values = parameters.Select((p, i) => i < args.Count
                ? args[i].ToObject(p.ParameterType)
                : (p.HasDefaultValue ? p.DefaultValue : null)).ToArray();
            var target = method.IsStatic ? null : _instances.FirstOrDefault();
            object result;
            try
            {
                result = method.Invoke(target, values);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrows the method's own exception, so the reply carries its message and not
                // the reflection wrapper's.
                throw ex.InnerException;
            }
            if (result is Task task)
            {
                // Blocks the calling thread until the task ends; a faulted task rethrows its
                // exception here.
                task.GetAwaiter().GetResult();
                var resultProperty = task.GetType().GetProperty("Result");
                // The declared return type decides, because a plain Task can be a generic subtype
                // at run time with a Result of its own; a plain Task gives null.
                result = method.ReturnType.IsGenericType ? resultProperty?.GetValue(task) : null;
            }
            return result;
        }

        private static bool Accepts(ParameterInfo[] parameters, int count)
        {
            // The count must not exceed the parameters, and every parameter past it must be
            // optional; one argument for (string a, int b = 0) passes, while zero arguments fail
            // because a is not optional.
            return count <= parameters.Length && parameters.Skip(count).All(p => p.IsOptional);
        }
    }
}

using System;
using System.Reflection;
using System.Threading.Tasks;

namespace quaritor.Neptune.Pipeline
{
    /// <summary>
    /// Utility class for invoking methods.
    /// </summary>
    public static class MethodInvoker
    {
        /// <summary>
        /// Invokes a method on the target object asynchronously.
        /// </summary>
        /// <param name="target">The target object.</param>
        /// <param name="executeMethod">The method to invoke.</param>
        /// <param name="parameters">The parameters to pass to the method.</param>
        /// <returns>The result of the method invocation.</returns>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the execute method is not found.
        /// </exception>
        public static async Task<object> InvokeMethodAsync(object target,
            MethodInfo executeMethod,
            params object[] parameters)
        {
            // Throws NullReferenceException on a null target before the null-method check.
            Type targetType = target.GetType();

            if (executeMethod == null)
            {
                throw new InvalidOperationException(
                    $"ExecuteMethod not found processing for type '{targetType.FullName}'.");
            }

            Type returnType = executeMethod.ReturnType;
            // A method returning Task is awaited, and a Task<T> result is read through reflection.
            // If the returned task is null, the await throws.
            if (typeof(Task).IsAssignableFrom(returnType))
            {
                Task task = (Task)executeMethod.Invoke(target,
                    parameters);
                await task;
                if (returnType.IsGenericType)
                {
                    PropertyInfo resultProperty = task.GetType()
                                                      .GetProperty("Result");
                    return resultProperty.GetValue(task);
                }

                return null;
            }

            // Synchronous methods return their result directly. Exceptions come wrapped in
            // TargetInvocationException, while awaited ones do not.
            return executeMethod.Invoke(target,
                parameters);
        }

        /// <summary>
        /// Builds the base-first inheritance chain of the declaring type, for example
        /// "System.Object -&gt; A -&gt; B".
        /// </summary>
        private static string DeclaringExcuteMethod(MethodInfo executeMethod)
        {
            Type current = executeMethod.DeclaringType;
            var typesInHierarchy = new System.Collections.Generic.List<string>();
            while (current != null)
            {
                typesInHierarchy.Insert(0,
                    current.FullName);
                current = current.BaseType;
            }

            string fullDeclaringType = string.Join(" -> ",
                typesInHierarchy);

            return fullDeclaringType;
        }
    }
}

using log4net;
using PostSharp.Aspects;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Knock.Tools
{
    /// <summary>
    /// Logs entry, exit with return value, and exceptions for woven methods, through a logger named
    /// after the declaring type.
    /// </summary>
    [Serializable]
    public sealed class AspectLogAttribute : OnMethodBoundaryAspect
    {
        private string methodName;

        /// <summary>
        /// Method executed at build time.
        /// </summary>
        public override void CompileTimeInitialize(MethodBase method, AspectInfo aspectInfo)
        {
            // Computed at build time and serialized with the aspect, so no reflection is needed at
            // run time.
            this.methodName = method.DeclaringType.FullName + "." + method.Name;
            declaringType = method.DeclaringType;
        }

        public Type declaringType;

        /// <summary>
        /// Method executed before the body of methods to which this aspect is applied.
        /// </summary>
        /// <param name="args"></param>
        public override void OnEntry(MethodExecutionArgs args)
        {
            ILog log = LogManager.GetLogger(declaringType);

            var builder = new StringBuilder();
            builder.Append("+ Entering ");
            this.AppendContext(builder, args.Instance, args.Arguments);

            log.Debug(builder.ToString());

            // We store a StringBuilder for later use in OnSuccess/OnException.
            args.MethodExecutionTag = builder;
        }

        /// <summary>
        /// Method executed after the body of methods to which this aspect is applied,
        /// but only when the method successfully returns (i.e. when no exception flies out)
        /// </summary>
        /// <param name="args"></param>
        public override void OnSuccess(MethodExecutionArgs args)
        {
            ILog log = LogManager.GetLogger(this.declaringType);

            // We reuse the previous StringBuilder.
            var builder = (StringBuilder)args.MethodExecutionTag;
            // Clears the entry text before the exit line is written.
            builder.Length = 0;
            builder.Append("- Exiting ");
            this.AppendContext(builder, args.Instance, args.Arguments);
            builder.Append(" with value ");
            AppendObject(builder, args.ReturnValue);

            log.Debug(builder.ToString());
        }

        /// <summary>
        /// Method executed if the body of methods to which this aspect is applied
        /// throws an exception.
        /// </summary>
        public override void OnException(MethodExecutionArgs args)
        {
            ILog log = LogManager.GetLogger(this.declaringType);

            // We reuse the previous StringBuilder.
            var builder = (StringBuilder)args.MethodExecutionTag;
            builder.Length = 0;
            builder.Append("! Exiting ");
            this.AppendContext(builder, args.Instance, args.Arguments);
            builder.Append(" with exception ");
            builder.Append(args.Exception.GetType().Name);
            builder.Append(": ");
            builder.Append(args.Exception.Message);

            // Logged at Error with the exception attached. The exception is not handled here, so
            // it still propagates.
            log.Error(builder.ToString(), args.Exception);
        }

        /// <summary>
        /// Return the Method name along with the parameters of
        /// the method being traced.
        /// </summary>
        private void AppendContext(StringBuilder builder, object instance, Arguments arguments)
        {
            builder.Append(this.methodName);
            builder.Append('(');

            var hasParameters = false;

            // Static methods have no instance, so the argument list starts with the first
            // argument.
            if (instance != null)
            {
                builder.Append("this=");
                AppendObject(builder, instance);
                hasParameters = true;
            }

            for (int i = 0; i < arguments.Count; i++)
            {
                // We separate called parameters
                if (hasParameters)
                {
                    builder.Append(", ");
                }
                else
                {
                    hasParameters = true;
                }

                AppendObject(builder, arguments[i]);
            }

            builder.Append(')');
        }

        /// <summary>
        /// Append the object.ToString() of the parameter
        /// </summary>
        private static void AppendObject(StringBuilder builder, object obj)
        {
            if (obj == null)
            {
                builder.Append("null");
            }
            else
            {
                // Braces mark where an argument's ToString output starts and ends, even when it is
                // empty.
                builder.Append('{');
                builder.Append(obj.ToString());
                builder.Append('}');
            }
        }
    }
}

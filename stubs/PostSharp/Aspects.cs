// Stand-in for PostSharp.Aspects (the aspect weaver, not served here): only the members that
// AspectLogAttribute uses. Nothing weaves the aspect at build time; a caller (or a test) plays the
// weaver by calling CompileTimeInitialize, then OnEntry and OnSuccess or OnException.
using System;
using System.Reflection;

namespace PostSharp.Aspects
{
    public sealed class AspectInfo
    {
    }

    public sealed class Arguments
    {
        private readonly object[] values;

        public Arguments(params object[] values)
        {
            this.values = values ?? new object[0];
        }

        public int Count => values.Length;

        public object this[int index] => values[index];
    }

    public class MethodExecutionArgs
    {
        public MethodExecutionArgs(object instance, Arguments arguments)
        {
            Instance = instance;
            Arguments = arguments;
        }

        public object Instance { get; }
        public Arguments Arguments { get; }
        public object MethodExecutionTag { get; set; }
        public object ReturnValue { get; set; }
        public Exception Exception { get; set; }
    }

    [Serializable]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
        public virtual void CompileTimeInitialize(MethodBase method, AspectInfo aspectInfo) { }
        public virtual void OnEntry(MethodExecutionArgs args) { }
        public virtual void OnSuccess(MethodExecutionArgs args) { }
        public virtual void OnException(MethodExecutionArgs args) { }
    }
}

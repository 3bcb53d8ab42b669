// Stand-in for MonoMod.RuntimeDetour: HookEndpointManager and Hook, doing real detours through Lib.Harmony.
// A hook takes (orig, self, arguments...); orig runs the next hook in, or the original body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate) => Detours.Add(method, hookDelegate);

        /// <summary>Takes off the hook equal to the delegate given.</summary>
        public static void Remove(MethodBase method, Delegate hookDelegate) => Detours.Remove(method, hookDelegate);
    }
}

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;

        /// <summary>
        /// This constructor only stores the method and the hook, and the detour goes on when Apply
        /// runs. In MonoMod, a Hook applies itself as it is built unless its config asks for a
        /// manual apply.
        /// </summary>
        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply() => Detours.Add(from, to);
    }

    /// <summary>One Harmony prefix a hooked method runs the chain of its hooks, the last added outermost.</summary>
    internal static class Detours
    {
        private static readonly Harmony harmony = new Harmony("stubs.monomod.runtimedetour");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set just before the original body is called again, so that the prefix lets it through once.
        [ThreadStatic]
        private static MethodBase runOriginal;

        internal static void Add(MethodBase method, Delegate hook)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));
            if (!hooks.TryGetValue(method, out List<Delegate> chain))
            {
                hooks[method] = chain = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Detours).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            chain.Add(hook);
        }

        internal static void Remove(MethodBase method, Delegate hook)
        {
            if (method != null && hooks.TryGetValue(method, out List<Delegate> chain))
                chain.Remove(hook);
        }

        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            if (runOriginal == __originalMethod)
            {
                runOriginal = null;
                return true;
            }
            Delegate[] chain = hooks[__originalMethod].ToArray();
            if (chain.Length == 0)
                return true;
            Run(__originalMethod, chain, chain.Length - 1, __instance, __args);
            return false;
        }

        private static void Run(MethodBase method, Delegate[] chain, int index, object self, object[] args)
        {
            if (index < 0)
            {
                runOriginal = method;
                Unwrapped(() => method.Invoke(self, args));
                return;
            }
            Delegate hook = chain[index];
            Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            Delegate orig = MakeOrig(origType, (nextSelf, nextArgs) => Run(method, chain, index - 1, nextSelf, nextArgs));
            Unwrapped(() => hook.DynamicInvoke(new[] { orig, self }.Concat(args).ToArray()));
        }

        /// <summary>A delegate of the hook's orig type that hands self and the arguments on.</summary>
        private static Delegate MakeOrig(Type delegateType, Action<object, object[]> next)
        {
            ParameterExpression[] parameters = delegateType.GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression body = Expression.Invoke(Expression.Constant(next),
                Expression.Convert(parameters[0], typeof(object)),
                Expression.NewArrayInit(typeof(object), parameters.Skip(1).Select(p => Expression.Convert(p, typeof(object)))));
            return Expression.Lambda(delegateType, body, parameters).Compile();
        }

        private static void Unwrapped(Action call)
        {
            try
            {
                call();
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}

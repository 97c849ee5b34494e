// Replaces MonoMod's HookEndpointManager, which is not served here, with real detours handed on to
// Lib.Harmony: a prefix runs the hooks in place of the method.
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        // The method whose next call runs as it was, for the innermost orig.
        [ThreadStatic] private static MethodBase unhooked;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            }
            methodHooks.Add(hook);
        }

        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                methodHooks.Remove(hook);
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (unhooked == __originalMethod || hooks[__originalMethod].Count == 0)
            {
                unhooked = null;
                return true;
            }
            object[] args = __originalMethod.IsStatic ? __args : __args.Prepend(__instance).ToArray();
            Run(__originalMethod, hooks[__originalMethod].Count - 1, args);
            return false;
        }

        // Runs the hook at the index with an orig that runs the one added before it, or below the
        // first hook the method as it was; the arguments start with the instance.
        private static void Run(MethodBase method, int index, object[] args)
        {
            if (index < 0)
            {
                unhooked = method;
                method.Invoke(method.IsStatic ? null : args[0], method.IsStatic ? args : args.Skip(1).ToArray());
                return;
            }
            Delegate hook = hooks[method][index];
            Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            Action<object[]> next = nextArgs => Run(method, index - 1, nextArgs);
            Expression body = Expression.Invoke(Expression.Constant(next), Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object)))));
            hook.DynamicInvoke(args.Prepend(Expression.Lambda(origType, body, parameters).Compile()).ToArray());
        }
    }
}

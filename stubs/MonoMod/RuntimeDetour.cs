// Replacement for MonoMod.RuntimeDetour (Hook, ILHook), handing the detours on to Harmony (the Lib.Harmony package).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
	/// <summary>
	/// Calls of a method run a handler instead, which gets an orig delegate that runs what the method did before the
	/// hook: the hook made before it, or the method itself. Only methods that return nothing are hooked here.
	/// </summary>
	public sealed class Hook : IDisposable
	{
		private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.Hook");
		private static readonly Dictionary<MethodBase, List<Hook>> hooks = new Dictionary<MethodBase, List<Hook>>();

		// Set just before the hooked method is called to run its own body, so that its prefix lets it through once.
		[ThreadStatic]
		private static bool runOriginal;

		private readonly MethodBase from;
		private readonly MethodInfo to;
		private readonly object target;
		private readonly Delegate orig;

		public Hook(MethodBase from, MethodInfo to)
			: this(from, to, null)
		{
		}

		public Hook(MethodBase from, Delegate to)
			: this(from, to.Method, to.Target)
		{
		}

		private Hook(MethodBase from, MethodInfo to, object target)
		{
			this.from = from;
			this.to = to;
			this.target = target;
			orig = MakeOrig(to.GetParameters()[0].ParameterType, RunBelow);

			if (!hooks.TryGetValue(from, out List<Hook> chain))
			{
				hooks[from] = chain = new List<Hook>();
				harmony.Patch(from, prefix: new HarmonyMethod(typeof(Hook).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
			}
			chain.Add(this);
		}

		public void Dispose()
		{
			if (!hooks.TryGetValue(from, out List<Hook> chain) || !chain.Remove(this)) return;
			if (chain.Count == 0)
			{
				hooks.Remove(from);
				harmony.Unpatch(from, HarmonyPatchType.Prefix, harmony.Id);
			}
		}

		private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod)
		{
			if (runOriginal)
			{
				runOriginal = false;
				return true;
			}

			Run(__originalMethod, hooks[__originalMethod].Count - 1, __originalMethod.IsStatic ? __args : new[] { __instance }.Concat(__args).ToArray());
			return false;
		}

		/// <summary>
		/// Runs the hook at index with its orig, or below the first hook the method's own body. An instance method's
		/// arguments start with the instance, as the handler's do.
		/// </summary>
		private static void Run(MethodBase method, int index, object[] arguments)
		{
			if (index < 0)
			{
				runOriginal = true;
				method.Invoke(method.IsStatic ? null : arguments[0], arguments.Skip(method.IsStatic ? 0 : 1).ToArray());
				return;
			}

			Hook hook = hooks[method][index];
			hook.to.Invoke(hook.target, new object[] { hook.orig }.Concat(arguments).ToArray());
		}

		private void RunBelow(object[] arguments)
		{
			Run(from, hooks[from].IndexOf(this) - 1, arguments);
		}

		/// <summary>
		/// Makes a delegate of the handler's orig type that hands its arguments to call.
		/// </summary>
		private static Delegate MakeOrig(Type delegateType, Action<object[]> call)
		{
			ParameterExpression[] parameters = delegateType.GetMethod("Invoke").GetParameters()
				.Select(p => Expression.Parameter(p.ParameterType)).ToArray();
			Expression arguments = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
			return Expression.Lambda(delegateType, Expression.Invoke(Expression.Constant(call), arguments), parameters).Compile();
		}
	}

	/// <summary>
	/// Edits a method's instructions: the manipulator runs at once, and the edited method is what runs from then on.
	/// Every ILHook on one method applies, in the order they were made; each time one is added or disposed, Harmony
	/// builds the method again from its original instructions and all the manipulators left run again.
	/// </summary>
	public sealed class ILHook : IDisposable
	{
		private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.ILHook");
		private static readonly Dictionary<MethodBase, List<ILHook>> hooks = new Dictionary<MethodBase, List<ILHook>>();

		private readonly MethodBase method;
		private readonly ILContext.Manipulator manipulator;

		public ILHook(MethodBase from, ILContext.Manipulator manipulator)
		{
			method = from;
			this.manipulator = manipulator;
			if (!hooks.TryGetValue(from, out List<ILHook> list))
			{
				hooks[from] = list = new List<ILHook>();
			}
			list.Add(this);
			if (list.Count > 1) harmony.Unpatch(from, HarmonyPatchType.Transpiler, harmony.Id);
			Patch(from);
		}

		public void Dispose()
		{
			if (!hooks.TryGetValue(method, out List<ILHook> list) || !list.Remove(this)) return;
			harmony.Unpatch(method, HarmonyPatchType.Transpiler, harmony.Id);
			if (list.Count > 0) Patch(method);
		}

		private static void Patch(MethodBase method)
		{
			harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
		}

		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
		{
			ILContext il = new ILContext(original, instructions);
			foreach (ILHook hook in hooks[original])
			{
				hook.manipulator(il);
			}
			return il.Code;
		}
	}
}

// Stand-in for the game's generated hook assembly (MMHOOK, namespace On.RoR2), for the six methods that FasterStartup
// hooks: adding a handler to an event detours the game's method through it with a MonoMod Hook; removing it undoes that.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;

namespace On.RoR2
{
	public static class RoR2Application
	{
		public delegate void orig_EnableBehaviours(global::RoR2.RoR2Application self);

		public delegate void hook_EnableBehaviours(orig_EnableBehaviours orig, global::RoR2.RoR2Application self);

		public static event hook_EnableBehaviours EnableBehaviours
		{
			add => HookEndpoints.Add(typeof(global::RoR2.RoR2Application), nameof(EnableBehaviours), value);
			remove => HookEndpoints.Remove(value);
		}
	}

	public static class WwiseIntegrationManager
	{
		public delegate void orig_Init();

		public delegate void hook_Init(orig_Init orig);

		public static event hook_Init Init
		{
			add => HookEndpoints.Add(typeof(global::RoR2.WwiseIntegrationManager), nameof(Init), value);
			remove => HookEndpoints.Remove(value);
		}
	}

	public static class PlatformSystems
	{
		public delegate void orig_Init();

		public delegate void hook_Init(orig_Init orig);

		public static event hook_Init Init
		{
			add => HookEndpoints.Add(typeof(global::RoR2.PlatformSystems), nameof(Init), value);
			remove => HookEndpoints.Remove(value);
		}
	}

	public static class RewiredIntegrationManager
	{
		public delegate void orig_Init();

		public delegate void hook_Init(orig_Init orig);

		public static event hook_Init Init
		{
			add => HookEndpoints.Add(typeof(global::RoR2.RewiredIntegrationManager), nameof(Init), value);
			remove => HookEndpoints.Remove(value);
		}
	}

	public static class Console
	{
		public delegate void orig_Awake(global::RoR2.Console self);

		public delegate void hook_Awake(orig_Awake orig, global::RoR2.Console self);

		public static event hook_Awake Awake
		{
			add => HookEndpoints.Add(typeof(global::RoR2.Console), nameof(Awake), value);
			remove => HookEndpoints.Remove(value);
		}
	}

	public static class MusicController
	{
		public delegate void orig_Init();

		public delegate void hook_Init(orig_Init orig);

		public static event hook_Init Init
		{
			add => HookEndpoints.Add(typeof(global::RoR2.MusicController), nameof(Init), value);
			remove => HookEndpoints.Remove(value);
		}
	}

	internal static class HookEndpoints
	{
		private static readonly Dictionary<Delegate, Hook> hooks = new Dictionary<Delegate, Hook>();

		internal static void Add(Type type, string method, Delegate handler)
		{
			MethodBase target = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			// A handler that is already added, to this or any other event, throws here, while
			// MonoMod's hook endpoints stack another detour for it and undo one for each removal.
			hooks.Add(handler, new Hook(target, handler));
		}

		internal static void Remove(Delegate handler)
		{
			if (hooks.TryGetValue(handler, out Hook hook))
			{
				hook.Dispose();
				hooks.Remove(handler);
			}
		}
	}
}

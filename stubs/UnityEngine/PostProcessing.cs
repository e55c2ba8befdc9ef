// Stand-in for Unity's post-processing package: the effect settings base class and a few effects, the scan of every
// loaded assembly for effect types, and the manager that runs that scan when it is first used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.PostProcessing
{
	public abstract class PostProcessEffectSettings : Object
	{
	}

	public sealed class Bloom : PostProcessEffectSettings
	{
	}

	public sealed class Vignette : PostProcessEffectSettings
	{
	}

	public sealed class ColorGrading : PostProcessEffectSettings
	{
	}

	public static class RuntimeUtilities
	{
		/// <summary>
		/// Walks every type of every loaded assembly.
		/// </summary>
		public static IEnumerable<Type> GetAllTypesDerivedFrom<T>()
		{
			return AppDomain.CurrentDomain.GetAssemblies()
				.SelectMany(assembly =>
				{
					try { return assembly.GetTypes(); }
					catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
				})
				.Where(t => t.IsSubclassOf(typeof(T)));
		}
	}

	public sealed class PostProcessManager
	{
		private static PostProcessManager s_Instance;

		public readonly List<Type> settingsTypes = new List<Type>();

		/// <summary>
		/// Made on first use, when the first loading screen is shown.
		/// </summary>
		public static PostProcessManager instance
		{
			get
			{
				if (s_Instance == null)
				{
					s_Instance = new PostProcessManager();
					s_Instance.ReloadBaseTypes();
				}
				return s_Instance;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ReloadBaseTypes()
		{
			settingsTypes.Clear();
			settingsTypes.AddRange(RuntimeUtilities.GetAllTypesDerivedFrom<PostProcessEffectSettings>());
		}
	}
}

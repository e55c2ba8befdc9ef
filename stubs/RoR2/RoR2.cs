// Stand-in for the game (Risk of Rain 2, namespace RoR2): its startup from the first frame to the main menu, in the
// order the game runs it, with a little work in each step. Only what FasterStartup and the example use.
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using RoR2.ConVar;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;

namespace RoR2
{
	public class RoR2Application : MonoBehaviour
	{
		public static bool loadFinished;

		public static bool IsMainMenuInitialized { get; internal set; }

		public static event Action onLoadFinished;

		public static event Action onLoad;

		public Behaviour[] BehavioursToEnableDuringStartup;

		private void Awake()
		{
			// Behaviours that stay off until loading is done.
			MonoBehaviour musicController = new GameObject("MusicController").AddComponent(typeof(MusicController));
			musicController.enabled = false;
			BehavioursToEnableDuringStartup = new Behaviour[] { musicController };
			StartCoroutine(InitializeGameRoutine());
		}

		private IEnumerator InitializeGameRoutine()
		{
			// The loading screen comes up.
			_ = PostProcessManager.instance;
			yield return null;
			WwiseIntegrationManager.Init();
			yield return null;
			PlatformSystems.Init();
			yield return null;
			RewiredIntegrationManager.Init();
			yield return null;
			new GameObject("Console").AddComponent(typeof(Console));
			yield return null;
			MusicController.Init();
			yield return null;
			yield return LoadGameContent();
			yield return SystemInitializerAttribute.ExecuteCoroutine();
			yield return null;
			EnableBehaviours();
			loadFinished = true;
			onLoadFinished?.Invoke();
			onLoad?.Invoke();
			// The intro is skipped, as with the game's skip-intro setting, so the title scene follows at once.
			SceneManager.LoadScene("intro");
			SceneManager.LoadScene("title");
			yield return null;
			new GameObject("MainMenu").AddComponent(typeof(MainMenuController));
		}

		/// <summary>
		/// Steps the content pack loading until 16 ms of this frame are spent, then waits for the next frame.
		/// </summary>
		private IEnumerator LoadGameContent()
		{
			TimeSpan budget = TimeSpan.FromMilliseconds(16);
			Stopwatch elapsed = new Stopwatch();
			IEnumerator loading = ContentManager.LoadContentPacks();
			bool more = true;
			while (more)
			{
				elapsed.Restart();
				while ((more = loading.MoveNext()) && elapsed.Elapsed < budget)
				{
				}
				yield return null;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void EnableBehaviours()
		{
			foreach (Behaviour behaviour in BehavioursToEnableDuringStartup)
			{
				behaviour.enabled = true;
			}
		}
	}

	public static class WwiseIntegrationManager
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Init() => Work.For(30);
	}

	public static class PlatformSystems
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Init() => Work.For(20);
	}

	public static class RewiredIntegrationManager
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Init() => Work.For(10);
	}

	public class MusicController : MonoBehaviour
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Init() => Work.For(20);
	}

	public class Console : MonoBehaviour
	{
		/// <summary>
		/// Applies the player's saved settings through their convars: a frame rate limit of 144 and vsync on.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Awake()
		{
			SettingsConVars.FpsMaxConVar.instance.SetString("144");
			SettingsConVars.VSyncCountConVar.instance.SetString("1");
		}
	}

	public static class SettingsConVars
	{
		public sealed class FpsMaxConVar : BaseConVar
		{
			public static readonly FpsMaxConVar instance = new FpsMaxConVar();

			[MethodImpl(MethodImplOptions.NoInlining)]
			public override void SetString(string newValue) => Application.targetFrameRate = int.Parse(newValue);
		}

		public sealed class VSyncCountConVar : BaseConVar
		{
			public static readonly VSyncCountConVar instance = new VSyncCountConVar();

			[MethodImpl(MethodImplOptions.NoInlining)]
			public override void SetString(string newValue) => QualitySettings.vSyncCount = int.Parse(newValue);
		}
	}

	public class SystemInitializerAttribute : Attribute
	{
		private const int Initializers = 40;

		private static readonly long FRAME_TIME_THRESHOLD_MS = 22;

		public static bool hasExecuted { get; private set; }

		/// <summary>
		/// Runs the catalogs' initializers, waiting for the next frame whenever this frame's threshold is spent.
		/// </summary>
		public static IEnumerator ExecuteCoroutine()
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			for (int i = 0; i < Initializers; i++)
			{
				Work.For(1);
				if (stopwatch.ElapsedMilliseconds >= FRAME_TIME_THRESHOLD_MS)
				{
					yield return null;
					stopwatch.Restart();
				}
			}
			hasExecuted = true;
		}
	}

	internal static class Work
	{
		/// <summary>
		/// Keeps the main thread busy, as the game's own code would.
		/// </summary>
		internal static void For(double ms)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			while (stopwatch.Elapsed.TotalMilliseconds < ms)
			{
			}
		}
	}
}

namespace RoR2.ConVar
{
	public abstract class BaseConVar
	{
		public abstract void SetString(string newValue);
	}
}

namespace RoR2.UI.MainMenu
{
	public class MainMenuController : MonoBehaviour
	{
		public static event Action OnMainMenuInitialised;

		private void Awake()
		{
			RoR2Application.IsMainMenuInitialized = true;
			OnMainMenuInitialised?.Invoke();
		}
	}
}

// Stand-in for the Unity engine: objects and behaviours, the frame settings, time, scenes, textures and sprites, and
// one stand-in-only player loop that runs frames as the Unity player does. Only what FasterStartup, the game's
// stand-in and the example use; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public class Object
	{
		private bool destroyed;

		public string name { get; set; }

		public static implicit operator bool(Object obj) => (object)obj != null && !obj.destroyed;

		/// <summary>
		/// Sends OnDestroy and takes the object out of the player loop.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (!obj) return;
			obj.destroyed = true;
			(obj as MonoBehaviour)?.Send("OnDestroy");
		}
	}

	public class GameObject : Object
	{
		public GameObject(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// Creates the component, which the player loop then runs, and sends it Awake.
		/// </summary>
		public MonoBehaviour AddComponent(Type componentType)
		{
			MonoBehaviour component = (MonoBehaviour)Activator.CreateInstance(componentType);
			component.name = name;
			PlayerLoop.behaviours.Add(component);
			component.Send("Awake");
			return component;
		}
	}

	public class Behaviour : Object
	{
		public bool enabled { get; set; } = true;
	}

	public class MonoBehaviour : Behaviour
	{
		/// <summary>
		/// Runs the coroutine up to its first yield at once; the player loop steps it on each frame after that.
		/// </summary>
		public void StartCoroutine(IEnumerator routine)
		{
			PlayerLoop.Coroutine coroutine = new PlayerLoop.Coroutine(this, routine);
			if (coroutine.Step()) PlayerLoop.coroutines.Add(coroutine);
		}

		internal void Send(string message)
		{
			GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
		}
	}

	public static class Application
	{
		public static int targetFrameRate { get; set; } = -1;
	}

	public static class QualitySettings
	{
		public static int vSyncCount { get; set; } = 1;
	}

	public static class Mathf
	{
		public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
	}

	public static class Time
	{
		/// <summary>
		/// Seconds since the game started, as of the start of this frame; the player loop sets it.
		/// </summary>
		public static float unscaledTime { get; set; }
	}

	/// <summary>
	/// Stand-in only: what the Unity player does each frame. It steps the started coroutines, calls Update then
	/// LateUpdate on every live, enabled MonoBehaviour, and waits out the frame to Application.targetFrameRate, or to a
	/// 60 Hz display while vSyncCount is above 0.
	/// </summary>
	public static class PlayerLoop
	{
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		private static readonly Stopwatch clock = Stopwatch.StartNew();

		public static void RunFrame()
		{
			double frameStart = clock.Elapsed.TotalSeconds;
			Time.unscaledTime = (float)frameStart;

			behaviours.RemoveAll(b => !b);
			coroutines.RemoveAll(c => !c.Step());
			foreach (MonoBehaviour behaviour in behaviours.ToList()) if (behaviour && behaviour.enabled) behaviour.Send("Update");
			foreach (MonoBehaviour behaviour in behaviours.ToList()) if (behaviour && behaviour.enabled) behaviour.Send("LateUpdate");

			double frameSeconds = QualitySettings.vSyncCount > 0 ? QualitySettings.vSyncCount / 60d
				: Application.targetFrameRate > 0 ? 1d / Application.targetFrameRate : 0d;
			double wait = frameStart + frameSeconds - clock.Elapsed.TotalSeconds;
			if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
		}

		internal sealed class Coroutine
		{
			private readonly MonoBehaviour owner;
			// A yielded IEnumerator runs as a nested coroutine; the one that yielded it goes on once it ends.
			private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();

			internal Coroutine(MonoBehaviour owner, IEnumerator routine)
			{
				this.owner = owner;
				stack.Push(routine);
			}

			/// <summary>
			/// Runs to the next yield; false once the coroutine has ended or its owner is gone.
			/// </summary>
			internal bool Step()
			{
				while (owner && stack.Count > 0)
				{
					IEnumerator top = stack.Peek();
					if (!top.MoveNext()) stack.Pop();
					else if (top.Current is IEnumerator nested) stack.Push(nested);
					else return true;
				}
				return false;
			}
		}
	}

	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Rect
	{
		public float x;
		public float y;
		public float width;
		public float height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public class Texture2D : Object
	{
		private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public int width { get; private set; }

		public int height { get; private set; }

		/// <summary>
		/// Takes the image's size from a PNG header (no pixels are kept: nothing is drawn); false for anything else.
		/// </summary>
		public bool LoadImage(byte[] data)
		{
			if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
			width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
			height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
			return true;
		}
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }

		public Rect rect { get; private set; }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
		{
			return new Sprite { texture = texture, rect = rect };
		}
	}
}

namespace UnityEngine.Events
{
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
	public struct Scene
	{
		public string name { get; internal set; }
	}

	public static class SceneManager
	{
		private static Scene activeScene;

		public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

		public static Scene GetActiveScene() => activeScene;

		public static void LoadScene(string sceneName)
		{
			Scene previous = activeScene;
			activeScene = new Scene { name = sceneName };
			activeSceneChanged?.Invoke(previous, activeScene);
		}
	}
}

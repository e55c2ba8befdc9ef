// Stand-in for the game's content loading (RoR2.ContentManagement, HG): the content pack providers that the game and
// mods hand in, run through their load, generate and finalize passes. The game's own packs do a little work each step.
using System;
using System.Collections;
using System.Collections.Generic;
using HG;

namespace RoR2.ContentManagement
{
	public class LoadStaticContentAsyncArgs
	{
	}

	public class GetContentPackAsyncArgs
	{
	}

	public class FinalizeAsyncArgs
	{
	}

	public struct ReadOnlyContentPack
	{
	}

	public interface IContentPackProvider
	{
		string identifier { get; }

		IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);

		IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);

		IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
	}

	public static class ContentManager
	{
		public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);

		public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

		public static event CollectContentPackProvidersDelegate collectContentPackProviders = add =>
		{
			add(new GameContentPackProvider("RoR2.BaseContent", 20));
			add(new GameContentPackProvider("RoR2.DLC1", 10));
			add(new GameContentPackProvider("RoR2.Junk", 4));
		};

		public static event Action<ReadOnlyArray<ReadOnlyContentPack>> onContentPacksAssigned;

		/// <summary>
		/// Collects the providers, then runs every provider's load pass, then every generate pass, then every
		/// finalize pass, one step per MoveNext.
		/// </summary>
		public static IEnumerator LoadContentPacks()
		{
			List<IContentPackProvider> providers = new List<IContentPackProvider>();
			collectContentPackProviders?.Invoke(provider => providers.Add(provider));

			List<Func<IContentPackProvider, IEnumerator>> passes = new List<Func<IContentPackProvider, IEnumerator>>
			{
				p => p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()),
				p => p.GenerateContentPackAsync(new GetContentPackAsyncArgs()),
				p => p.FinalizeAsync(new FinalizeAsyncArgs()),
			};
			foreach (Func<IContentPackProvider, IEnumerator> pass in passes)
			{
				foreach (IContentPackProvider provider in providers)
				{
					IEnumerator steps = pass(provider);
					while (steps.MoveNext()) yield return null;
				}
			}

			// The packs handed to listeners here are empty default values, one for each provider,
			// unlike the game, which hands on the content packs it has loaded.
			onContentPacksAssigned?.Invoke(new ReadOnlyArray<ReadOnlyContentPack>(new ReadOnlyContentPack[providers.Count]));
		}
	}

	internal sealed class GameContentPackProvider : IContentPackProvider
	{
		private readonly int steps;

		internal GameContentPackProvider(string identifier, int steps)
		{
			this.identifier = identifier;
			this.steps = steps;
		}

		public string identifier { get; }

		public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) => Steps(steps);

		public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) => Steps(steps);

		public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) => Steps(steps / 2);

		private static IEnumerator Steps(int count)
		{
			for (int i = 0; i < count; i++)
			{
				Work.For(1);
				yield return null;
			}
		}
	}
}

namespace HG
{
	public struct ReadOnlyArray<T>
	{
		private readonly T[] src;

		public ReadOnlyArray(T[] src)
		{
			this.src = src;
		}

		public int Length => src.Length;
	}
}

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HG;
using RoR2;
using RoR2.ConVar;
using RoR2.ContentManagement;
using RoR2.UI.MainMenu;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;

namespace FasterStartup
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(RiskOfOptionsCompat.PluginGUID, BepInDependency.DependencyFlags.SoftDependency)]
    public class FasterStartupPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.elevated.FasterStartup";
        public const string PluginName = "FasterStartup";
        public const string PluginVersion = "1.0.1";

        internal static ManualLogSource Log;

        private static ConfigEntry<bool> unlockFrameRate;
        private static ConfigEntry<int> loadingFrameRateLimit;
        private static ConfigEntry<bool> changeLoadBudget;
        private static ConfigEntry<float> loadBudgetMs;
        private static ConfigEntry<bool> fastPostProcessingScan;
        private static ConfigEntry<bool> writeStartupReport;

        private bool timeline;
        private bool startupDone;
        private bool initializersDone;
        private int loadingFrames;

        public void Awake()
        {
            Log = Logger;

            unlockFrameRate = Config.Bind("Loading", "UnlockFrameRate", true,
                "Raise the frame rate limit to LoadingFrameRateCap and turn off vsync while the game loads. " +
                "Loading advances once per frame, and the game caps the loading screen at 60 FPS by default. " +
                "Your own settings are restored at the main menu.");
            loadingFrameRateLimit = Config.Bind("Loading", "LoadingFrameRateCap", 500,
                new ConfigDescription(
                    $"Frame rate limit while loading when UnlockFrameRate is on. At most {FramePacing.MaxLoadingFrameRate}: " +
                    "the loading screen is cheap to draw, and an unlimited frame rate can make powerful GPUs spike in power draw.",
                    new AcceptableValueRange<int>(30, FramePacing.MaxLoadingFrameRate)));
            changeLoadBudget = Config.Bind("Loading", "ChangeLoadBudget", true,
                "Replace the game's per-frame loading budget (16 ms for content packs, 22 ms for catalogs) with LoadBudgetMs. " +
                "The loader mostly waits on assets that only arrive between frames, so a short budget gets them in sooner.");
            loadBudgetMs = Config.Bind("Loading", "LoadBudgetMs", 2f,
                new ConfigDescription(
                    "How long the loader may run per frame, in milliseconds. Lower lets assets stream in faster; " +
                    "very low values slow down the CPU-heavy parts of loading.",
                    new AcceptableValueRange<float>(1f, 50f)));
            fastPostProcessingScan = Config.Bind("Mod loading", "FastPostProcessingScan", true,
                "When the loading screen starts, the game looks for post-processing effects in every loaded assembly, including " +
                "MMHOOK and every mod. With many mods that takes several seconds. Only scan the assemblies that can contain such " +
                "effects; finds the same effects.");
            writeStartupReport = Config.Bind("Diagnostics", "WriteStartupReport", true,
                "Write BepInEx/FasterStartup_Report.txt with how long each plugin and loading stage took. Needs the " +
                "FasterStartup patcher (installed with this mod).");

            // Risk of Options is a soft dependency; its types are only touched when the plugin is
            // actually loaded.
            if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsCompat.PluginGUID))
            {
                RiskOfOptionsCompat.Init(
                    Path.GetDirectoryName(Info.Location),
                    unlockFrameRate, loadingFrameRateLimit, changeLoadBudget, loadBudgetMs,
                    fastPostProcessingScan, writeStartupReport);
            }

            if (unlockFrameRate.Value)
            {
                FramePacing.Begin(loadingFrameRateLimit.Value);
            }

            if (changeLoadBudget.Value)
            {
                LoadPacer.Install(loadBudgetMs.Value);
            }

            if (fastPostProcessingScan.Value)
            {
                PostProcessScan.Install();
            }

            // Timing hooks are installed only when the patcher is present, since the report needs
            // it.
            timeline = writeStartupReport.Value && StartupReport.TimelineAvailable;
            if (writeStartupReport.Value && !timeline)
            {
                Log.LogWarning("The FasterStartup patcher isn't loaded, so no startup report will be written.");
            }

            if (timeline)
            {
                ContentPackTimer.Install();
                StageMarks.Install();
            }

            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            ContentManager.onContentPacksAssigned += OnContentPacksAssigned;
            RoR2Application.onLoadFinished += OnLoadFinished;
            RoR2Application.onLoad += OnLoad;
            MainMenuController.OnMainMenuInitialised += OnMainMenuInitialised;

            Log.LogInfo("Settings: " + SettingsSummary());
        }

        public void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            ContentManager.onContentPacksAssigned -= OnContentPacksAssigned;
            RoR2Application.onLoadFinished -= OnLoadFinished;
            RoR2Application.onLoad -= OnLoad;
            MainMenuController.OnMainMenuInitialised -= OnMainMenuInitialised;

            FramePacing.Restore();
            LoadPacer.Uninstall();
            ContentPackTimer.Uninstall();
            PostProcessScan.Uninstall();
            StageMarks.Uninstall();
        }

        public void Update()
        {
            // Enforced in both Update and LateUpdate so a change made elsewhere during the frame
            // is caught before it is drawn.
            FramePacing.Tick();

            if (startupDone)
            {
                return;
            }

            // Counts frames only until the main menu, giving the report the number of frames
            // loading took.
            loadingFrames++;

            if (!initializersDone && SystemInitializerAttribute.hasExecuted)
            {
                initializersDone = true;
                Stage("system initializers (catalogs) finished");
            }
        }

        public void LateUpdate()
        {
            FramePacing.Tick();
        }

        private static string SettingsSummary()
        {
            return $"UnlockFrameRate={unlockFrameRate.Value} (limit {loadingFrameRateLimit.Value}), " +
                   $"ChangeLoadBudget={changeLoadBudget.Value} ({loadBudgetMs.Value} ms), " +
                   $"FastPostProcessingScan={fastPostProcessingScan.Value}";
        }

        internal static void Stage(string name)
        {
            Log.LogInfo("Stage: " + name);
        }

        private void OnActiveSceneChanged(Scene oldScene, Scene newScene)
        {
            if (!startupDone)
            {
                Stage("scene '" + newScene.name + "' active");
            }
        }

        private static void OnContentPacksAssigned(ReadOnlyArray<ReadOnlyContentPack> contentPacks)
        {
            Stage($"content packs loaded ({contentPacks.Length} packs)");
        }

        private static void OnLoadFinished()
        {
            Stage("game content, sound banks and assets loaded");
        }

        private static void OnLoad()
        {
            Stage("startup finished (achievements, logbook, entity states, user profiles)");
        }

        private void OnMainMenuInitialised()
        {
            // The main menu can initialize again after startup; the report and restore happen only
            // the first time.
            if (startupDone)
            {
                return;
            }

            startupDone = true;
            Stage("main menu ready");

            // Restored here as well as by Tick, so settings come back the moment the menu is
            // ready.
            FramePacing.Restore();

            if (timeline)
            {
                try
                {
                    // A failure writing the report is logged and does not stop the menu from
                    // loading.
                    StartupReport.Write(loadingFrames, SettingsSummary());
                }
                catch (Exception e)
                {
                    Log.LogError("Failed to write the startup report: " + e);
                }
            }
        }
    }

    /// <summary>
    /// Raises the frame rate limit and turns off vsync while the game is loading, restoring player settings
    /// once the main menu is shown.
    ///
    /// The loader runs on Unity frames: unfinished assets wait in async queues and continuations that only end
    /// up scheduling work for the next frame. So loading advances once per frame, and the frame rate is the
    /// throughput limit. The game caps the loading screen at 60 FPS by default, and vsync can lock the
    /// loading screen to the display's refresh rate as well.
    ///
    /// The cost is power draw: at 60 FPS the GPU gets a break between frames, and an unlimited frame rate can
    /// make powerful cards spike. The loading screen is cheap to draw, so a limit of a few hundred fps is a
    /// reasonable compromise. The configured value is the limit while the game is loading; the player's
    /// setting is never changed, and is restored at the main menu.
    /// </summary>
    internal static class FramePacing
    {
        private const float RestoreTimeoutSeconds = 20f;

        // Too high a limit can make powerful GPUs spike in power draw.
        internal const int MaxLoadingFrameRate = 500;

        private static bool active;

        // What the loading frame rate limit and vsync are while loading.
        private static int loadingFrameRate;

        // What the game asked for that the loading limit replaces. Kept up to date while loading, restored at
        // the main menu.
        private static int savedFrameRate;
        private static int savedVSyncCount;

        // Hooks on the game's own fps_max and vsync handling, so changes the player or a mod makes while
        // loading are remembered and not overwritten. Hooking the convar setter reacts the moment the value
        // changes, where the per-frame check below acts up to a frame later.
        private static readonly List<Hook> convarHooks = new List<Hook>();

        private static float loadFinishedTime = -1f;

        internal static bool IsActive
        {
            get { return active; }
        }

        internal static void Begin(int frameRateDuringLoad)
        {
            // Clamped again here because the config range is not enforced on values passed in
            // directly.
            loadingFrameRate = Mathf.Clamp(frameRateDuringLoad, 1, MaxLoadingFrameRate);
            savedFrameRate = Application.targetFrameRate;
            savedVSyncCount = QualitySettings.vSyncCount;
            active = true;

            HookConVar("FpsMaxConVar", nameof(FpsMaxSetString));
            HookConVar("VSyncCountConVar", nameof(VSyncCountSetString));

            Enforce();
        }

        private static void HookConVar(string nestedTypeName, string handlerName)
        {
            MethodInfo setString = typeof(SettingsConVars).GetNestedType(
                nestedTypeName, BindingFlags.NonPublic | BindingFlags.Public)
                ?.GetMethod("SetString", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, new[] { typeof(string) }, null);
            if (setString == null)
            {
                FasterStartupPlugin.Log.LogWarning(
                    $"SettingsConVars.{nestedTypeName} not found; relying on frame checks to remember the player's setting.");
                return;
            }

            convarHooks.Add(new Hook(setString,
                typeof(FramePacing).GetMethod(handlerName, BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static void FpsMaxSetString(Action<BaseConVar, string> orig, BaseConVar self, string newValue)
        {
            orig(self, newValue);
            if (!active)
            {
                return;
            }

            // The convar has just written the player's new value to the engine; it is saved as the
            // value to restore, then overwritten at once with the loading limit.
            savedFrameRate = Application.targetFrameRate;
            Application.targetFrameRate = loadingFrameRate;
        }

        private static void VSyncCountSetString(Action<BaseConVar, string> orig, BaseConVar self, string newValue)
        {
            orig(self, newValue);
            if (!active)
            {
                return;
            }

            // Same as the frame rate: the new vsync setting is remembered for the main menu, and
            // vsync stays off while loading.
            savedVSyncCount = QualitySettings.vSyncCount;
            QualitySettings.vSyncCount = 0;
        }

        private static void UnhookConVars()
        {
            foreach (Hook hook in convarHooks)
            {
                hook.Dispose();
            }
            convarHooks.Clear();
        }

        internal static void Tick()
        {
            if (!active)
            {
                return;
            }

            if (ShouldRestore())
            {
                Restore();
                return;
            }

            Enforce();
        }

        private static void Enforce()
        {
            // Anything differing from the loading limit was set by the game or a mod since the
            // last check, so it becomes the value to restore instead of being lost.
            if (Application.targetFrameRate != loadingFrameRate)
            {
                savedFrameRate = Application.targetFrameRate;
                Application.targetFrameRate = loadingFrameRate;
            }

            if (QualitySettings.vSyncCount != 0)
            {
                savedVSyncCount = QualitySettings.vSyncCount;
                QualitySettings.vSyncCount = 0;
            }
        }

        private static bool ShouldRestore()
        {
            if (RoR2Application.IsMainMenuInitialized)
            {
                return true;
            }

            // If the main menu never initializes (changed scene name, or the load ended without reaching it),
            // give the player their settings back anyway.
            if (!RoR2Application.loadFinished)
            {
                return false;
            }

            // The timeout counts from the first frame on which loading is seen as finished, not
            // from startup.
            if (loadFinishedTime < 0f)
            {
                loadFinishedTime = Time.unscaledTime;
            }

            string sceneName = SceneManager.GetActiveScene().name;
            if (sceneName == "intro" || sceneName == "lobby" || sceneName == "logbook")
            {
                return true;
            }

            // Falls back after 20 seconds, e.g. loading done at 95 s restores settings at 115 s at
            // the latest.
            return Time.unscaledTime - loadFinishedTime > RestoreTimeoutSeconds;
        }

        internal static void Restore()
        {
            if (!active)
            {
                return;
            }

            // Cleared first so the convar hooks and Tick stop overriding before the saved values
            // are written back; calling Restore twice does nothing.
            active = false;
            UnhookConVars();
            Application.targetFrameRate = savedFrameRate;
            QualitySettings.vSyncCount = savedVSyncCount;
            FasterStartupPlugin.Log.LogInfo(
                $"Restored frame rate limit (fps_max {savedFrameRate}, vsync {savedVSyncCount}).");
        }
    }

    /// <summary>
    /// Replaces the game's per-frame loading budget with a configurable one.
    ///
    /// RoR2Application.LoadGameContent splits the work of loading content packs into slices per frame, and
    /// <see cref="SystemInitializerAttribute"/> builds the catalogs in a coroutine that yields to the next frame once
    /// its frame time threshold is spent. RoR2BepInExPack's FixSystemInitializer runs its own copy of that loop,
    /// which gets the same treatment.
    ///
    /// This replaces the frame budget check in all of those places with the configured budget, since the loader
    /// mostly waits on assets that only arrive between frames.
    /// </summary>
    internal static class LoadPacer
    {
        private static double budgetMs;

        private static int initializerSitesPatched;

        private static readonly List<ILHook> hooks = new List<ILHook>();

        internal static void Install(double workBudgetMs)
        {
            // Clamped to 1 ms so a budget of zero or below cannot make every frame stop after its
            // first slice.
            budgetMs = Math.Max(1d, workBudgetMs);

            MethodBase contentLoop = FindMoveNext(typeof(RoR2Application), "<LoadGameContent>");
            if (contentLoop != null)
            {
                hooks.Add(new ILHook(contentLoop, PatchContentBudget));
            }
            else
            {
                FasterStartupPlugin.Log.LogWarning(
                    "RoR2Application.LoadGameContent not found; content loading budget unchanged.");
            }

            List<MethodBase> initializerLoops = new List<MethodBase>();

            MethodBase vanillaLoop = FindMoveNext(typeof(SystemInitializerAttribute), "<ExecuteCoroutine>");
            if (vanillaLoop != null)
            {
                initializerLoops.Add(vanillaLoop);
            }

            // The BepInExPack copy of the initializer loop is patched alongside the game's own,
            // because either may be the one that actually runs.
            initializerLoops.AddRange(FindBepInExPackSystemInitializer());

            foreach (MethodBase method in initializerLoops)
            {
                hooks.Add(new ILHook(method, PatchInitializerBudget));
            }

            // The counter is filled by the ILHook callbacks, which run while each hook is
            // constructed above, so it is complete by this point.
            if (initializerSitesPatched == 0)
            {
                FasterStartupPlugin.Log.LogWarning(
                    "SystemInitializerAttribute frame budget not found; catalog initialization budget unchanged.");
            }
        }

        internal static void Uninstall()
        {
            foreach (ILHook hook in hooks)
            {
                hook.Dispose();
            }
            hooks.Clear();
        }

        internal static MethodBase FindMoveNext(Type declaringType, string iteratorNamePrefix)
        {
            Type iterator = declaringType.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(t => t.Name.StartsWith(iteratorNamePrefix, StringComparison.Ordinal));
            return iterator?.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        private static IEnumerable<MethodBase> FindBepInExPackSystemInitializer()
        {
            Assembly bepInExPack = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "RoR2BepInExPack");
            Type fix = bepInExPack?.GetType("RoR2BepInExPack.VanillaFixes.FixSystemInitializer");
            if (fix == null)
            {
                yield break;
            }

            foreach (Type nested in fix.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
            {
                // Only iterator state machines are patched; other nested types of the fix class
                // have no frame budget loop.
                if (!typeof(IEnumerator).IsAssignableFrom(nested))
                {
                    continue;
                }

                MethodInfo moveNext = nested.GetMethod("MoveNext",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (moveNext != null)
                {
                    yield return moveNext;
                }
            }
        }

        private static void PatchContentBudget(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            MethodInfo opLessThan = typeof(TimeSpan).GetMethod("op_LessThan", new[] { typeof(TimeSpan), typeof(TimeSpan) });

            int patched = 0;
            while (c.TryGotoNext(MoveType.Before,
                       x => x.MatchCall(opLessThan)))
            {
                c.Remove();
                // The original comparison's two TimeSpans are still on the stack; the delegate
                // consumes both and ignores the game's budget, so every elapsed < budget check in
                // the loop uses budgetMs.
                c.EmitDelegate<Func<TimeSpan, TimeSpan, bool>>((elapsed, vanillaBudget) => elapsed.TotalMilliseconds < budgetMs);
                patched++;
            }

            LogPatch("content loading", il, patched);
        }

        private static void PatchInitializerBudget(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            FieldInfo threshold = typeof(SystemInitializerAttribute).GetField("FRAME_TIME_THRESHOLD_MS",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

            int patched = 0;
            while (c.TryGotoNext(MoveType.Before,
                       x => x.MatchLdsfld(threshold)))
            {
                c.Remove();
                // The threshold is loaded as a long, so the budget is truncated to whole
                // milliseconds: 2.7 becomes 2. Install clamps it to at least 1, so this never
                // yields 0.
                c.EmitDelegate<Func<long>>(() => (long)budgetMs);
                patched++;
            }

            initializerSitesPatched += patched;
            // Loops without the threshold are expected among the BepInExPack iterators, so only
            // sites that were changed are logged here; the single warning when none at all were
            // found comes from Install.
            if (patched > 0)
            {
                LogPatch("system initializers", il, patched);
            }
        }

        private static void LogPatch(string what, ILContext il, int patched)
        {
            if (patched == 0)
            {
                FasterStartupPlugin.Log.LogWarning(
                    $"Could not find the frame budget check in {il.Method.FullName}; {what} budget unchanged.");
                return;
            }

            FasterStartupPlugin.Log.LogDebug(
                $"Set {what} frame budget to {budgetMs} ms: {il.Method.FullName} ({patched} site(s)).");
        }
    }

    /// <summary>
    /// Stops the game from scanning every assembly for post-processing effects each time the loading screen appears.
    ///
    /// PostProcessManager.ReloadBaseTypes collects the subclasses of PostProcessEffectSettings with
    /// RuntimeUtilities.GetAllTypesDerivedFrom, which walks every assembly in the AppDomain and calls GetTypes() on each
    /// of them - including MMHOOK (one assembly per plugin that uses hooks) and every mod. With many mods that
    /// takes several seconds.
    ///
    /// Effects derive from PostProcessEffectSettings, so they can only live in assemblies that reference
    /// Unity.Postprocessing.Runtime.dll (or that assembly itself). The result is the same set of types, found in a
    /// fraction of the time.
    /// </summary>
    internal static class PostProcessScan
    {
        private static ILHook hook;

        internal static int AssembliesScanned { get; private set; }

        internal static int AssembliesSkipped { get; private set; }

        internal static double ScanMs { get; private set; }

        internal static void Install()
        {
            MethodInfo reloadBaseTypes = typeof(PostProcessManager).GetMethod("ReloadBaseTypes",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (reloadBaseTypes == null)
            {
                FasterStartupPlugin.Log.LogWarning(
                    "PostProcessManager.ReloadBaseTypes not found; post-processing type scan unchanged.");
                return;
            }

            hook = new ILHook(reloadBaseTypes, il =>
            {
                ILCursor c = new ILCursor(il);
                if (c.TryGotoNext(MoveType.Before,
                        x => x.MatchCall(out var method) && method.Name == "GetAllTypesDerivedFrom" &&
                             method.DeclaringType.FullName == typeof(RuntimeUtilities).FullName))
                {
                    c.Remove();
                    // The replacement takes no arguments; this relies on GetAllTypesDerivedFrom
                    // being a generic call with nothing on the stack, returning the same
                    // IEnumerable<Type>.
                    c.EmitDelegate<Func<IEnumerable<Type>>>(FindEffectSettingsTypes);
                    return;
                }

                FasterStartupPlugin.Log.LogWarning(
                    "Post-processing type scan not found in PostProcessManager.ReloadBaseTypes; left unchanged.");
            });
        }

        internal static void Uninstall()
        {
            hook?.Dispose();
            hook = null;
        }

        private static IEnumerable<Type> FindEffectSettingsTypes()
        {
            Stopwatch timer = Stopwatch.StartNew();
            Type settingsType = typeof(PostProcessEffectSettings);
            Assembly owner = settingsType.Assembly;
            string ownerName = owner.GetName().Name;

            List<Type> types = new List<Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The owning assembly is always scanned. MMHOOK assemblies are skipped even though
                // they reference the post-processing assembly, because they only hold hook
                // wrappers and are the slowest to load.
                if (assembly != owner && (IsHookGenAssembly(assembly) || !References(assembly, ownerName)))
                {
                    // The counters are never reset, so if the loading screen appears again they
                    // add up across scans.
                    AssembliesSkipped++;
                    continue;
                }

                AssembliesScanned++;
                double before = timer.Elapsed.TotalMilliseconds;
                Type[] assemblyTypes = GetTypes(assembly);
                double cost = timer.Elapsed.TotalMilliseconds - before;
                // Only assemblies costing 50 ms or more are logged, to point out slow mods without
                // flooding the log.
                if (cost >= 50d)
                {
                    FasterStartupPlugin.Log.LogDebug(
                        $"Post-processing scan: {assembly.GetName().Name} took {cost:0} ms ({assemblyTypes.Length} types).");
                }

                foreach (Type type in assemblyTypes)
                {
                    if (type != null && type.IsSubclassOf(settingsType))
                    {
                        types.Add(type);
                    }
                }
            }

            ScanMs = timer.Elapsed.TotalMilliseconds;
            FasterStartupPlugin.Log.LogDebug(
                $"Post-processing effects: found {types.Count} types in {AssembliesScanned} assemblies " +
                $"(skipped {AssembliesSkipped} that can't contain any) in {ScanMs:0} ms.");
            return types;
        }

        private static bool IsHookGenAssembly(Assembly assembly)
        {
            return assembly.GetName().Name.StartsWith("MMHOOK_", StringComparison.Ordinal);
        }

        private static bool References(Assembly assembly, string assemblyName)
        {
            try
            {
                foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                {
                    if (reference.Name == assemblyName)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // If references can't be read, the assembly is scanned anyway so no effect type is
                // missed.
                return true;
            }
        }

        private static Type[] GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load come back as null entries; they are skipped below
                // instead of dropping the whole assembly.
                return e.Types ?? Array.Empty<Type>();
            }
            catch (Exception)
            {
                return Array.Empty<Type>();
            }
        }
    }

    /// <summary>
    /// Times how long each content pack takes to load and finalize.
    ///
    /// At startup RoR2Application.LoadGameContent hands the work of collecting, copying and finalizing content to
    /// ContentManager.LoadContentPacks, which collects every content pack provider and runs their load, generate and
    /// finalize passes. This measures each pack separately for the startup report.
    ///
    /// The timing needs no changes to the loader: it wraps the content pack providers as they are collected, and
    /// runs right before pack loading begins.
    /// </summary>
    internal static class ContentPackTimer
    {
        internal sealed class Timing
        {
            public string identifier;

            // Milliseconds this pack spent on the main thread, measured across frame boundaries.
            public double mainThreadMs;

            // Milliseconds after pack loading began at which each pass finished; -1 if the provider did not
            // run that pass.
            public double loadDoneMs = -1d;
            public double generateDoneMs = -1d;
            public double finalizeDoneMs = -1d;
        }

        internal static readonly List<Timing> timings = new List<Timing>();

        // Starts when pack loading begins; an async pass can end on any frame, so each pass records where the
        // clock is when it finishes.
        private static readonly Stopwatch sinceStart = new Stopwatch();

        private static FieldInfo collectField;
        private static ILHook hook;

        internal static void Install()
        {
            collectField = typeof(ContentManager).GetField("collectContentPackProviders",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodBase iterator = LoadPacer.FindMoveNext(typeof(RoR2Application), "<LoadGameContent>");
            if (collectField == null || iterator == null)
            {
                FasterStartupPlugin.Log.LogDebug("Content loading code not found; content packs won't be timed.");
                return;
            }

            // Wrap the providers as they are collected, so pack loading needs no other change.
            hook = new ILHook(iterator, il =>
            {
                ILCursor c = new ILCursor(il);
                MethodInfo loadContentPacks = typeof(ContentManager).GetMethod("LoadContentPacks");
                if (!c.TryGotoNext(MoveType.Before, x => x.MatchCall(loadContentPacks)))
                {
                    FasterStartupPlugin.Log.LogDebug(
                        "ContentManager.LoadContentPacks call not found; content packs won't be timed.");
                    return;
                }

                // The delegate is emitted before the call without removing it, so the providers
                // are wrapped just before LoadContentPacks reads the collect field, and the clock
                // starts at the same moment.
                c.EmitDelegate<Action>(WrapProviders);
            });
        }

        internal static void Uninstall()
        {
            hook?.Dispose();
            hook = null;
        }

        private static void WrapProviders()
        {
            try
            {
                ContentManager.CollectContentPackProvidersDelegate collect =
                    collectField.GetValue(null) as ContentManager.CollectContentPackProvidersDelegate;
                if (collect != null)
                {
                    // Each provider is wrapped as it is handed over; a null stays null, so the
                    // loader still sees exactly what the provider added.
                    ContentManager.CollectContentPackProvidersDelegate wrapped =
                        addContentPackProvider => collect(other => addContentPackProvider(
                            other == null ? null : new TimedProvider(other)));
                    collectField.SetValue(null, wrapped);
                }
                // Restarted even when the field held no delegate, so pass times are always
                // relative to the start of pack loading.
                sinceStart.Restart();
                FasterStartupPlugin.Stage("starting content packs");
            }
            catch (Exception e)
            {
                FasterStartupPlugin.Log.LogDebug("Could not time content packs: " + e);
            }
        }

        private sealed class TimedProvider : IContentPackProvider
        {
            private readonly IContentPackProvider inner;
            private readonly Timing timing;

            public TimedProvider(IContentPackProvider inner)
            {
                this.inner = inner;
                // The Timing is registered when the provider is collected, so packs that never
                // finish a pass still appear with -1 entries.
                timing = new Timing { identifier = inner.identifier };
                timings.Add(timing);
            }

            public string identifier
            {
                get { return inner.identifier; }
            }

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                return new TimedCoroutine(inner.LoadStaticContentAsync(args), timing,
                    ms => timing.loadDoneMs = ms);
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                return new TimedCoroutine(inner.GenerateContentPackAsync(args), timing,
                    ms => timing.generateDoneMs = ms);
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                return new TimedCoroutine(inner.FinalizeAsync(args), timing,
                    ms => timing.finalizeDoneMs = ms);
            }
        }

        // Wraps a provider coroutine and measures its time across frame boundaries. Only time the game spends
        // in this coroutine's MoveNext counts; asynchronous work that finishes while it waits is free.
        private sealed class TimedCoroutine : IEnumerator
        {
            private readonly IEnumerator inner;
            private readonly Timing timing;
            private readonly Action<double> onDone;

            public TimedCoroutine(IEnumerator inner, Timing timing, Action<double> onDone)
            {
                this.inner = inner;
                this.timing = timing;
                this.onDone = onDone;
            }

            public object Current
            {
                get { return inner?.Current; }
            }

            public bool MoveNext()
            {
                // A provider that returned no coroutine for a pass ends at once, leaving that pass
                // at -1 because onDone is never called.
                if (inner == null)
                {
                    return false;
                }

                double before = sinceStart.Elapsed.TotalMilliseconds;
                bool hasMore = inner.MoveNext();
                double after = sinceStart.Elapsed.TotalMilliseconds;
                // The elapsed time is read on the same clock before and after the inner step, so
                // only main-thread time inside this MoveNext is added; frames spent waiting
                // between calls never count.
                timing.mainThreadMs += after - before;

                if (!hasMore)
                {
                    // The pass is marked done at the clock reading of the final step, e.g. a pass
                    // whose last MoveNext ends 1840 ms after pack loading began records 1840.
                    onDone(after);
                }
                return hasMore;
            }

            public void Reset()
            {
                inner?.Reset();
            }
        }
    }
}

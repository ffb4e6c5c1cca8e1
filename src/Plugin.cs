/*
 * Entry point. On Awake it publishes the logger, config and a Harmony instance as statics used by
 * every feature, and binds the shared and startup-only options. It then binds and applies each
 * feature in order, catching failures so one broken feature does not stop the rest. Two scene-load
 * handlers write log summaries: one runs on the first main-menu load and reads counters from a
 * separately loaded preloader assembly through reflection. The other prints the features' counters
 * whenever they change.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace NorteTo;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
public class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Assigned at the very start of Awake, before any feature is bound, because features log and
    /// patch through these statics.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static Harmony Harmony = null!;
    internal static ConfigFile Cfg = null!;
    internal static ConfigEntry<bool> VerboseLogging = null!;

    static readonly System.Collections.Generic.List<Feature> Features = new();
    static string _lastStats = "";

    void Awake() {
        Log = Logger;
        Cfg = Config;
        Harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);

        VerboseLogging = Config.Bind("General", "VerboseLogging", false,
            "Log what each optimization does (for troubleshooting).");

        // Features are bound, applied and logged in this order.
        Features.Add(new UnityStackTraces());
        Features.Add(new SceneScanRegistry());
        Features.Add(new FairAIConfigCache());
        Features.Add(new TheComplexProcTextures());

        // Entries the preloader stage reads (it binds the same keys; changing one only needs a restart).
        Config.Bind("Startup", "TypeLookupIndex", true,
            "Answer Harmony's AccessTools.TypeByName / GetTypesFromAssembly from a per-assembly index instead of re-listing every type of every loaded assembly on each call (seconds of startup in big packs). Same results, same search order. Applies at next launch.");
        Config.Bind("Startup", "TheComplexTextureCache", true,
            "The Complex: keep a pre-compressed copy of each cached texture next to its own cache so later launches skip re-compressing ~500 textures on the main thread. Identical textures; costs some extra disk in BepInEx/cache/TheComplex. Applies at next launch.");
        Config.Bind("Startup", "TheComplexFastMeshAppend", true,
            "The Complex: faster MeshBuilder.Append while it builds its room templates at boot (same arithmetic written out inline, lists sized up front; bit-identical geometry). Applies at next launch.");
        Config.Bind("Startup", "SkipIdleOpenXR", true,
            "LCVR: when no VR runtime (SteamVR, Virtual Desktop, Oculus, WMR, ALVR, Pico, Vive) is running at launch, skip its OpenXR start-up attempt (~6 s, always fails without a headset) and go straight to flat mode. Start your VR runtime before the game to play in VR.");

        // Registered before features apply, so the first qualifying scene load reports both
        // summaries.
        SceneManager.sceneLoaded += LogStartupStats;
        SceneManager.sceneLoaded += (_, _) => LogFeatureStats();

        foreach (var f in Features) {
            try {
                // Bind registers the feature's settings and reports whether it is enabled; Apply
                // runs only when it is, so a disabled feature installs no patches.
                if (f.Bind(Config)) {
                    f.Apply();
                    Log.LogInfo($"{f.Name}: on");
                } else Log.LogInfo($"{f.Name}: off");
            } catch (System.Exception e) { Log.LogError($"{f.Name} failed to start and was skipped: {e}"); }
        }
    }

    /// Printed once (first main-menu load) so the log shows the cold-start savings of the startup
    /// features without turning on verbose mode.
    static void LogStartupStats(Scene scene, LoadSceneMode mode) {
        if (scene.name != "MainMenu") return;
        // Unsubscribing inside the handler limits the startup line to the first MainMenu load.
        SceneManager.sceneLoaded -= LogStartupStats;
        try {
            var pre = System.AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "NorteTo.Preloader");
            // Each reflective step is null-conditional, so a missing assembly, type or method
            // yields null instead of throwing.
            var stats = pre?.GetType("NorteTo.Preloader.TypeIndex")?.GetMethod("Stats")?.Invoke(null, null);
            var meshes = pre?.GetType("NorteTo.Preloader.TheComplexMeshes")?.GetMethod("Stats")?.Invoke(null, null);
            // A null TypeIndex result interpolates as empty, so mesh stats alone produce a line
            // starting with "; ".
            if (meshes != null) stats = $"{stats}; {meshes}";
            // Null stats means the TypeIndex stats were not found, which is reported as the
            // preloader being absent.
            Log.LogInfo(stats != null
                ? $"Startup: {stats}"
                : "Startup: preloader not installed (BepInEx/patchers/NorteTo), TypeLookupIndex inactive");
        } catch (System.Exception e) { Log.LogWarning("Startup stats: " + e.Message); }
    }

    /// Each optimization keeps counters of what it served from cache; print one summary line whenever
    /// those counters changed (scene or mod loads), so a log shows the feature was both on and active.
    static void LogFeatureStats() {
        try {
            var s = TheComplexProcTextures.Stats() + "; " + FairAIConfigCache.Stats();
            // _lastStats starts empty, so the first call always logs; later identical text is
            // suppressed, e.g. two scene loads with no new hits print once.
            if (s == _lastStats) return;
            _lastStats = s;
            Log.LogInfo(s);
        } catch { }
    }

    /// <summary>
    /// VerboseLogging is read on every call, so it must be bound before any feature calls this,
    /// which Awake guarantees.
    /// </summary>
    internal static void Verbose(string msg) { if (VerboseLogging.Value) Log.LogInfo(msg); }
}

/// <summary>
/// Contract for each optimization: Name labels its log lines, Bind registers settings and returns
/// whether it is enabled, and Apply runs only after Bind returned true.
/// </summary>
internal abstract class Feature {
    internal abstract string Name { get; }
    internal abstract bool Bind(ConfigFile cfg);
    internal abstract void Apply();
}

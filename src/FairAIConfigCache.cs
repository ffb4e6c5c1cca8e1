/*
 * Memoizes the bool answers of two static lookup methods in another plugin's assembly. They are
 * patched with Harmony once that assembly is found among the loaded ones or as soon as it loads. A
 * prefix first checks the cache against the other plugin's config file. On a hit it answers and
 * skips the original; on a miss it hands the argument tuple to the shared postfix as Harmony
 * state, and the postfix stores the computed result. The memo is emptied whenever that config
 * reports a changed or reloaded setting, or when its entry count differs from the last one seen.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace NorteTo;

/// Fair AI re-reads its config on every lookup (once or twice a frame) and turret/mine target check,
/// rebuilding a formatted config key and scanning all of its config entries each time. On a modpack
/// that is ~130 KB of garbage per frame. Serving the answers from a cache that is emptied whenever
/// its config changes gives the same answers.
internal sealed class FairAIConfigCache : Feature {
    ConfigEntry<bool> _enabled = null!;
    static ConfigFile? _cfg;
    static FieldInfo? _instanceField;
    static bool _patched;
    /// <summary>
    /// Starting at -1, which no real entry count matches, makes the first Valid call clear the memo
    /// and record the actual count.
    /// </summary>
    static int _count = -1;
    /// <summary>
    /// Can keys fill only the middle slot, while CanMob keys always have a non-null first slot, so
    /// the two methods' answers never collide.
    /// </summary>
    static readonly Dictionary<(string?, string, string?), bool> Memo = new();
    /// <summary>
    /// Only read by Stats for the log summary line.
    /// </summary>
    internal static long Hits, Misses;

    internal override string Name => "FairAIConfigCache";

    internal static string Stats() =>
        $"FairAIConfigCache: {Hits} answered from cache, {Misses} computed";

    internal override bool Bind(ConfigFile cfg) {
        _enabled = cfg.Bind(
            "Mods", Name, true,
            "Fair AI: remember the answers of its config lookups (asked every frame and per turret/mine target) " +
            "instead of re-scanning and re-formatting all of its config keys each time. Removes ~130 KB/frame of " +
            "garbage (GC stutter). Answers are refreshed whenever its config changes.");
        return _enabled.Value;
    }

    internal override void Apply() {
        // Subscribing before scanning the assemblies already loaded means one that loads in
        // between is still seen; the _patched flag stops a second patch.
        AppDomain.CurrentDomain.AssemblyLoad += (_, e) => TryPatch(e.LoadedAssembly);
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) TryPatch(a);
    }

    static void TryPatch(Assembly a) {
        if (_patched) return;
        string name;
        // An assembly whose name cannot be read is simply skipped.
        try { name = a.GetName().Name; } catch { return; }
        if (name != "FairAI") return;
        // Set before the reflection checks, so a mismatching or failing attempt is never retried
        // on later assembly loads.
        _patched = true;
        try {
            var pluginType = a.GetType("FairAI.Plugin", false);
            var can = pluginType?.GetMethod("Can", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            var canMob = pluginType?.GetMethod("CanMob", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(string), typeof(string) }, null);
            _instanceField = pluginType?.GetField("Instance", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            // The prefixes and postfix bind to string arguments and a bool __result, so anything
            // but that exact shape is left unpatched.
            if (can == null || canMob == null || can.ReturnType != typeof(bool) || canMob.ReturnType != typeof(bool) || _instanceField == null) {
                Plugin.Log.LogInfo("FairAIConfigCache: Fair AI looks different in this version; not patching.");
                return;
            }
            // One postfix serves both methods because each prefix passes its whole key through
            // __state.
            var post = new HarmonyMethod(typeof(FairAIConfigCache), nameof(Post));
            Plugin.Harmony.Patch(can, prefix: new HarmonyMethod(typeof(FairAIConfigCache), nameof(CanPrefix)), postfix: post);
            Plugin.Harmony.Patch(canMob, prefix: new HarmonyMethod(typeof(FairAIConfigCache), nameof(CanMobPrefix)), postfix: post);
            Plugin.Log.LogInfo("FairAIConfigCache: patched Fair AI");
        } catch (Exception e) {
            Plugin.Log.LogWarning($"FairAIConfigCache: not patched: {e.Message}");
        }
    }

    /// Fair AI's config and the number of entries it held last time; when that number changes, a key
    /// was (re)created and the cache is cleared.
    static bool Valid() {
        // The other plugin's instance is read lazily on the first lookup; until it and its config
        // exist, Valid returns false and lookups run uncached.
        if (_cfg == null) {
            if (_instanceField!.GetValue(null) is not BepInEx.BaseUnityPlugin self || self.Config == null) return false;
            _cfg = self.Config;
            // Either event empties the whole memo, since any setting may affect any cached answer.
            _cfg.SettingChanged += (_, _) => Memo.Clear();
            _cfg.ConfigReloaded += (_, _) => Memo.Clear();
        }
        int count = _cfg.Count;
        // Example: _count is 40 and a new key is bound, so Count reads 41; the memo is cleared and
        // _count becomes 41.
        if (count != _count) { Memo.Clear(); _count = count; }
        return true;
    }

    /// The key is the lookup's arguments; the first slot is unused (null) for `Can` and holds the
    /// parent identifier for `CanMob`. A lookup that is not cached yet runs the original method.
    /// Nothing is done if the cache cannot be read or trusted.
    static bool Lookup((string?, string, string?) key, ref bool result, ref (string?, string, string?)? state) {
        try {
            if (!Valid()) return true;
            // Returns Harmony's prefix flag: false skips the original because result already holds
            // the cached answer, true lets it run; any exception also runs the original.
            if (Memo.TryGetValue(key, out var hit)) { result = hit; Hits++; return false; }
            // Setting state is what makes Post store the computed answer; on a hit it stays null.
            state = key; Misses++;
        } catch { }
        return true;
    }

    static bool CanPrefix(string? identifier, ref bool __result, out (string?, string, string?)? __state, bool __runOriginal) {
        __state = null;
        // If an earlier prefix already skipped the original, the same flag is returned and
        // __result left alone; a null identifier is never cached.
        if (!__runOriginal || identifier == null) return __runOriginal;
        return Lookup((null, identifier, null), ref __result, ref __state);
    }

    /// The hot one: turret and mine extensions decide whether each nearby enemy counts as a target.
    static bool CanMobPrefix(string? parentIdentifier, string? identifier, string? mobName, ref bool __result,
                             out (string?, string, string?)? __state, bool __runOriginal) {
        __state = null;
        // Any null argument bypasses the cache, which keeps the first key slot non-null for every
        // CanMob entry.
        if (!__runOriginal || parentIdentifier == null || identifier == null || mobName == null) return __runOriginal;
        return Lookup((parentIdentifier, identifier, mobName), ref __result, ref __state);
    }

    static void Post(bool __result, (string?, string, string?)? __state) {
        // Only a recorded miss stores anything; on hits, skipped originals or null arguments
        // __state is null.
        if (__state != null) Memo[__state.Value] = __result;
    }
}

/*
 * Intercepts Unity's by-type object scans with Harmony prefixes and decides per type whether to
 * answer from its own registry. A type becomes tracked when it is named in config or scanned often
 * enough within a time window. Tracking hooks its Awake so new instances are recorded and seeds
 * the registry with one real scan. After each scene load a set number of scans return real results
 * while the registry is compared against them. Once those checks pass, scans that exclude inactive
 * objects are answered from the registry; any mismatch or exception moves the type to a rejected
 * set for the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NorteTo;

/// Serves repeated `FindObjectsOfType` / `FindObjectsByType` scans of hot types from a live-instance
/// registry instead of walking every loaded object on every call. Some mods (High Quota Fixes' webs,
/// LCVR Fixes' lever / gear stick) rescan the scene periodically.
///
/// A type is served only after its Awake methods have been observed creating instances and its live
/// set has been cross-checked against real scans (`ValidateScans` per type after every scene load);
/// any doubt hands that type back to Unity for the rest of the session. A consumer that mutates the
/// returned array cannot corrupt the registry: the registry never sees its own arrays again.
internal sealed class SceneScanRegistry : Feature {
    // Types known to be rescanned periodically.
    const string Defaults = "SandSpiderWebTrap, LCVR.Physics.Interactions.ShipLever, LCVR.Physics.Interactions.Car.GearStick";

    ConfigEntry<bool> _enabled = null!;
    static ConfigEntry<string> _types = null!, _exclude = null!;
    static ConfigEntry<bool> _auto = null!;
    static ConfigEntry<int> _autoCalls = null!, _validate = null!;
    static ConfigEntry<float> _autoWindow = null!;

    internal override string Name => "SceneScanRegistry";

    internal override bool Bind(ConfigFile cfg) {
        _enabled = cfg.Bind("SceneScans", "Enabled", true, "Answer repeated FindObjectsOfType scans for hot types from a live-instance registry instead of walking every loaded object.");
        _types = cfg.Bind("SceneScans", "Types", Defaults,
            "Types (name or full name) to track from their first scan. Known periodic scanners: High Quota Fixes (webs), LCVR Fixes (lever / gear stick).");
        _auto = cfg.Bind("SceneScans", "AutoTrack", true, "Also track any MonoBehaviour type that gets scanned repeatedly (see AutoTrackCalls / AutoTrackWindow).");
        _autoCalls = cfg.Bind("SceneScans", "AutoTrackCalls", 6, "Scans of the same type within AutoTrackWindow seconds before it is tracked.");
        _autoWindow = cfg.Bind("SceneScans", "AutoTrackWindow", 10f, "Window in seconds for AutoTrackCalls.");
        _validate = cfg.Bind("SceneScans", "ValidateScans", 1, "After each scene load, cross-check this many registry answers per type against a real scan (a mismatch hands the type back to Unity).");
        return _enabled.Value;
    }

    internal override void Apply() {
        // Trims each comma-separated name and drops empty ones, so a trailing comma or blank
        // setting adds nothing; a name matches a full or simple type name.
        _configured = new HashSet<string>(_types.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));

        var h = Plugin.Harmony;
        var findObjectsOfType = AccessTools.Method(typeof(UnityEngine.Object), nameof(UnityEngine.Object.FindObjectsOfType), new[] { typeof(Type), typeof(bool) });
        var findObjectsByType = AccessTools.Method(typeof(UnityEngine.Object), nameof(UnityEngine.Object.FindObjectsByType), new[] { typeof(Type), typeof(FindObjectsInactive), typeof(FindObjectsSortMode) });
        // LowerThanNormal lets other prefixes on these methods run first; if one skips the
        // original, __runOriginal is false and these do nothing.
        h.Patch(findObjectsOfType, prefix: new HarmonyMethod(typeof(SceneScanRegistry), nameof(FindObjectsOfTypePrefix)) { priority = Priority.LowerThanNormal });
        h.Patch(findObjectsByType, prefix: new HarmonyMethod(typeof(SceneScanRegistry), nameof(FindObjectsByTypePrefix)) { priority = Priority.LowerThanNormal });

        // Every tracked type, even one already validated, goes back to real scans for
        // ValidateScans calls after each scene load; disabled types never reach the check.
        SceneManager.sceneLoaded += (_, _) => {
            // ValidateScans is revisited after each scene load, not only the first few times ever
            foreach (var tr in _trackedList) tr.ValidateLeft = _validate.Value;
        };
    }

    static bool FindObjectsOfTypePrefix(Type type, bool includeInactive, bool __runOriginal, ref UnityEngine.Object[] __result) {
        // Returning false keeps the original skipped and leaves the earlier prefix's __result
        // untouched.
        if (!__runOriginal) return false;
        // TryServe returns true when it filled __result, so the prefix returns false to skip
        // Unity's scan.
        return !TryServe(type, includeInactive, ref __result);
    }

    static bool FindObjectsByTypePrefix(Type type, FindObjectsInactive findObjectsInactive, bool __runOriginal, ref UnityEngine.Object[] __result) {
        if (!__runOriginal) return false;
        return !TryServe(type, includeInactive: findObjectsInactive == FindObjectsInactive.Include, ref __result);
    }

    static readonly Dictionary<Type, Tracked> TrackedTypes = new();
    /// <summary>
    /// Array snapshot of TrackedTypes' values, rebuilt on each addition, so Awake hooks and the
    /// scene-load handler iterate it without touching the dictionary.
    /// </summary>
    static Tracked[] _trackedList = Array.Empty<Tracked>();
    /// <summary>
    /// Start time and scan count of each type's current auto-track window.
    /// </summary>
    static readonly Dictionary<Type, (float Start, int Calls)> Counts = new();
    static readonly HashSet<Type> Rejected = new();
    /// <summary>
    /// Awake methods already patched, so a base Awake shared by several tracked types gets one
    /// prefix.
    /// </summary>
    static readonly HashSet<MethodBase> HookedAwakes = new();
    static HashSet<string> _configured = new();
    /// <summary>
    /// Set while this code runs its own real scan so the prefixes let that scan reach Unity;
    /// thread-static, so scans on other threads are unaffected.
    /// </summary>
    [ThreadStatic] static bool _bypass;

    static bool TryServe(Type type, bool includeInactive, ref UnityEngine.Object[] result) {
        // The registry only returns active objects, so scans that include inactive ones always go
        // to Unity.
        if (_bypass || includeInactive || type == null) return false;
        try {
            if (!TrackedTypes.TryGetValue(type, out var tr)) {
                if (Rejected.Contains(type) || !ShouldTrack(type)) return false;
                // A type reaches StartTracking at most once: afterwards it is either in
                // TrackedTypes or in Rejected.
                tr = StartTracking(type);
                if (tr == null) return false;
            }
            if (tr.Disabled) return false;

            // While checks remain, the caller gets Unity's real result; the counter drops only on
            // a passing check, so a check that adopted a subclass repeats.
            if (tr.ValidateLeft > 0) {
                var real = NativeScan(type, false);
                if (Validate(tr, real)) tr.ValidateLeft--;
                result = real;
                return true;
            }
            result = Collect(tr);
            tr.Served++;
            return true;
        } catch (Exception e) {
            // Any exception rejects the type for the session and sends this call to Unity as well.
            Plugin.Log.LogWarning($"SceneScanRegistry: {type?.FullName} failed ({e.Message}); handing it back to Unity.");
            if (type != null) {
                Rejected.Add(type);
                if (TrackedTypes.TryGetValue(type, out var tr)) tr.Disabled = true;
            }
            return false;
        }
    }

    static bool ShouldTrack(Type type) {
        // Configured types start tracking on their first scan, without counting.
        if (_configured.Contains(type.FullName!) || _configured.Contains(type.Name)) return true;
        if (!_auto.Value) return false;
        float now = Time.realtimeSinceStartup;
        Counts.TryGetValue(type, out var c);
        // With 6 calls and a 10 s window, scans at 0, 2, 4, 6, 8 and 9 s reach 6 and start
        // tracking; if the fifth came at 11 s the window restarts at 11 with a count of 1.
        if (c.Calls == 0 || now - c.Start > _autoWindow.Value) c = (now, 0);
        c.Calls++;
        Counts[type] = c;
        return c.Calls >= _autoCalls.Value;
    }

    static UnityEngine.Object[] NativeScan(Type type, bool includeInactive) {
        _bypass = true;
        // This calls the patched method, re-entering the prefix; _bypass makes it decline, and
        // finally clears the flag even if the scan throws.
        try { return UnityEngine.Object.FindObjectsOfType(type, includeInactive); }
        finally { _bypass = false; }
    }

    // ---------- tracking ----------

    static Tracked? StartTracking(Type type) {
        // The auto-track counter is dropped whether tracking starts or the type is rejected.
        Counts.Remove(type);
        if (!typeof(MonoBehaviour).IsAssignableFrom(type) || type.ContainsGenericParameters) { Reject(type, "not a MonoBehaviour type"); return null; }
        var awake = FindAwake(type);
        if (awake == null) { Reject(type, "no Awake to hook"); return null; }
        // Hooked before the seeding scan, so an instance created after that scan is still
        // recorded.
        Hook(awake);

        // At least one check runs even with ValidateScans at 0, so a new registry is compared with
        // a real scan before it serves anything.
        var tr = new Tracked { Type = type, ValidateLeft = Math.Max(1, _validate.Value) };
        // Seeding includes inactive objects so ones whose Awake already ran stay known while
        // inactive; the bool conversion drops destroyed objects.
        foreach (var o in NativeScan(type, true))
            if (o is Component c && c) tr.Items[c.GetInstanceID()] = c;
        TrackedTypes[type] = tr;
        _trackedList = TrackedTypes.Values.ToArray();
        Plugin.Log.LogInfo($"SceneScanRegistry: tracking {type.FullName} (hooked {awake.DeclaringType?.Name}.Awake, {tr.Items.Count} live)");
        return tr;
    }

    static void Reject(Type type, string why) {
        Rejected.Add(type);
        Plugin.Verbose($"SceneScanRegistry: not tracking {type.FullName}: {why}");
    }

    /// The most-derived Awake implementation declared on the type itself or its Behaviour chain.
    static MethodInfo? FindAwake(Type t) {
        // Stops before Behaviour or MonoBehaviour and takes the first parameterless Awake with a
        // body; e.g. for C : B : MonoBehaviour where only B declares Awake, B.Awake is returned.
        for (var cur = t; cur != null && cur != typeof(MonoBehaviour) && cur != typeof(Behaviour); cur = cur.BaseType) {
            var awake = AccessTools.DeclaredMethod(cur, "Awake", Type.EmptyTypes);
            if (awake != null && !awake.IsAbstract && awake.GetMethodBody() != null) return awake;
        }
        return null;
    }

    static void Hook(MethodInfo awake) {
        // Add returns false for an Awake already patched, so each method gets one prefix.
        if (!HookedAwakes.Add(awake)) return;
        // Priority.First records the instance ahead of any other prefix on the same Awake.
        Plugin.Harmony.Patch(awake, prefix: new HarmonyMethod(typeof(SceneScanRegistry), nameof(AwakePrefix)) { priority = Priority.First });
    }

    /// Runs on every instance of a hooked Awake, for every tracked type it belongs to (a base-class
    /// Awake reaches all its subclasses, and two unrelated tracked types can share a hook).
    static void AwakePrefix(Component __instance) {
        // Keying by instance ID makes a repeated Awake overwrite rather than duplicate; the type
        // test skips untracked subclasses reached through a shared base Awake.
        if (__instance == null) return;
        foreach (var tr in _trackedList)
            if (!tr.Disabled && tr.Type.IsInstanceOfType(__instance))
                tr.Items[__instance.GetInstanceID()] = __instance;
    }

    // ---------- serving / validation ----------

    static readonly List<int> Dead = new();
    /// <summary>
    /// Scratch lists shared by every Collect call, reused to avoid allocating per scan.
    /// </summary>
    static readonly List<KeyValuePair<int, Component>> Buf = new();

    static UnityEngine.Object[] Collect(Tracked tr) {
        Dead.Clear(); Buf.Clear();
        foreach (var kv in tr.Items) {
            var c = kv.Value;
            // Unity's bool conversion is false for destroyed objects; they are removed after the
            // loop because the dictionary cannot change while enumerated, and inactive objects
            // stay registered but are not returned.
            if (!c) Dead.Add(kv.Key);
            else if (c.gameObject.activeInHierarchy) Buf.Add(kv);
        }
        foreach (int id in Dead) tr.Items.Remove(id);
        // Unity returns instance-ID order; match it
        Buf.Sort((a, b) => a.Key.CompareTo(b.Key));
        // The array's element type is the tracked type itself, so callers that cast the result to
        // that specific array type still work.
        var arr = (UnityEngine.Object[])Array.CreateInstance(tr.Type, Buf.Count);
        for (int i = 0; i < Buf.Count; i++) arr[i] = Buf[i].Value;
        Buf.Clear();
        return arr;
    }

    static bool Validate(Tracked tr, UnityEngine.Object[] real) {
        // Collect prunes and filters first, so ours holds only live active instances, the same set
        // a real scan without inactive objects returns.
        var ours = new HashSet<int>(Collect(tr).Select(o => o.GetInstanceID()));
        var realIds = new HashSet<int>();
        bool adopted = false;
        foreach (var o in real) {
            if (o == null) continue;
            int id = o.GetInstanceID();
            realIds.Add(id);
            if (ours.Contains(id)) continue;
            // An instance no hooked Awake saw being created. Only safe if its Awake belongs to a
            // type we have not hooked yet (e.g. a subclass we did not know about): hook it, adopt
            // the instance, and re-validate next time. Anything else, hand the type back to Unity.
            var awake = o is Component c ? FindAwake(c.GetType()) : null;
            if (awake == null || HookedAwakes.Contains(awake)) { Disable(tr, $"registry missed {o.GetType().FullName} '{o.name}'"); return false; }
            Hook(awake);
            tr.Items[id] = (Component)o;
            adopted = true;
        }
        // Example: ours {10, 12, 15} against real {10, 12} gives 1 extra, and the type is
        // disabled.
        int extra = ours.Count(id => !realIds.Contains(id));
        if (extra > 0) { Disable(tr, $"registry had {extra} object(s) Unity doesn't return"); return false; }
        // Returning false leaves ValidateLeft unchanged, so the next scan is again a real one that
        // rechecks the adopted instances.
        if (adopted) { Plugin.Verbose($"SceneScanRegistry: {tr.Type.Name}: hooked a subclass Awake, re-validating"); return false; }
        Plugin.Verbose($"SceneScanRegistry: {tr.Type.Name} validated ({realIds.Count} live, {tr.Served} served so far)");
        return true;
    }

    static void Disable(Tracked tr, string why) {
        // Clearing Items and adding the type to Rejected sends its scans to Unity for the rest of
        // the session; its Awake hooks remain, but AwakePrefix skips disabled entries.
        tr.Disabled = true;
        tr.Items.Clear();
        Rejected.Add(tr.Type);
        Plugin.Log.LogWarning($"SceneScanRegistry: stopped tracking {tr.Type.FullName}: {why}. Scans of it go to Unity again.");
    }

    /// <summary>
    /// Items maps instance ID to component and may hold inactive or not-yet-pruned destroyed ones;
    /// Served counts registry answers for the validation log line.
    /// </summary>
    sealed class Tracked {
        public Type Type = null!;
        public int ValidateLeft;
        public long Served;
        public bool Disabled;
        public readonly Dictionary<int, Component> Items = new();
    }
}

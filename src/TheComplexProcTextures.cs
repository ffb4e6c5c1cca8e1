/*
 * Caches the textures built by a fixed list of int-argument generator methods in the
 * BackroomsLevel0 assembly, patching each matching method once that assembly loads. The prefix
 * builds a per-call file path from the method and its arguments. If a file with a matching header
 * exists, the prefix returns textures rebuilt from it and skips the generator. On a miss the
 * generator runs while a Texture2D.Apply prefix keeps its textures readable, and the postfix hands
 * their raw bytes to a background write. The finalizer updates the timing counters and makes those
 * textures non-readable once the outermost uncached generator ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace NorteTo;

/// <summary>
/// The Complex (BackroomsLevel0) paints several of its textures at runtime, per-pixel. Every tile of grime,
/// the carpet stain, and the pool caustics and haze go through it. It happens during the lobby load and then
/// again on the first Poolrooms landing (~1.4 s). All the calls are deterministic functions of their int
/// arguments, so the work is repeated for nothing on every launch.
///
/// This keeps the bytes on disk. The first time a machine builds a given texture it is saved; every later
/// build is a single read, upload and Apply(). Identical pixels; the game does not look different.
/// </summary>
internal sealed class TheComplexProcTextures : Feature
{
    /// <summary>
    /// Written first in every cache file and checked on load; bumping either constant makes every
    /// existing file fail the header check and regenerate.
    /// </summary>
    private const int Magic   = 0x58435042;
    private const int Version = 1;

    // Resolved when BackroomsLevel0 is found; a DLL update changes the stamp and rebuilds.
    private static string _dir;
    /// <summary>
    /// Length and last-write ticks of the BackroomsLevel0 assembly file, stored in each cache
    /// file's header; a mismatch on load forces a rebuild.
    /// </summary>
    private static long _dllLen, _dllTicks;
    /// <summary>
    /// Set before patching is attempted, so a failed attempt is never repeated on a later assembly
    /// load.
    /// </summary>
    private static bool _patched;
    // Nesting depth of generators running without a cache hit. While > 0, Apply(..., makeNoLongerReadable: true)
    // keeps the texture readable so its pixels can still be saved; GenFinalizer makes it non-readable afterwards.
    private static int _depth;

    internal override string Name => "TheComplexProcTextures";

    internal override bool Bind(BepInEx.Configuration.ConfigFile cfg) =>
        cfg.Bind("Mods", "TheComplexProcTextures", true,
                 "The Complex: keep its procedurally painted grime, carpet-stain and pool-caustic " +
                 "textures on disk (BepInEx/cache/NorteTo) instead of re-painting them pixel by pixel on every launch " +
                 "(seconds during lobby load, ~1.4 s hitch on the first Poolrooms landing). Identical textures; refreshed " +
                 "automatically when The Complex updates.").Value;

    // (type name, method name). Each must be static and return Texture2D or Texture2D[], with every
    // parameter an int.
    private static readonly (string, string)[] Generators =
    {
        ("BackroomsLevel0.GrimeTextures", "Make"),
        ("BackroomsLevel0.GrimeTextures", "MakeTear"),
        ("BackroomsLevel0.GrimeTextures", "MakeFloor"),
        ("BackroomsLevel0.GrimeTextures", "MakeWear"),
        ("BackroomsLevel0.L0Carpet", "StainTexture"),
        ("BackroomsLevel0.PoolroomsLight", "MakeCaustics"),
        ("BackroomsLevel0.PoolroomsLight", "MakeHaze"),
    };

    internal override void Apply()
    {
        // The handler covers assemblies loaded later and the loop covers ones already loaded;
        // whichever sees BackroomsLevel0 first patches it, and _patched stops the other.
        AppDomain.CurrentDomain.AssemblyLoad += (_, e) => TryPatch(e.LoadedAssembly);
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) TryPatch(a);
    }

    private static void TryPatch(Assembly a)
    {
        if (_patched) return;
        string name;
        // Any failure reading an assembly's name just skips that assembly.
        try { name = a.GetName().Name; } catch { return; }
        if (name != "BackroomsLevel0") return;
        _patched = true;

        try
        {
            var fi = new FileInfo(a.Location);
            _dllLen = fi.Length; _dllTicks = fi.LastWriteTimeUtc.Ticks;
            _dir = Path.Combine(Paths.CachePath, "NorteTo", "TheComplex");

            int patched = 0;
            foreach (var (tn, mn) in Generators)
            {
                // A missing type or method, another return type or any non-int parameter skips
                // that entry, so only methods whose int arguments fully form the cache key are
                // patched.
                var m = a.GetType(tn, false)?.GetMethod(mn,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (m is null) continue;
                if (!(m.ReturnType == typeof(Texture2D) || m.ReturnType == typeof(Texture2D[]))) continue;
                bool okArgs = true;
                foreach (var p in m.GetParameters()) okArgs &= p.ParameterType == typeof(int);
                if (!okArgs) continue;

                // Single-texture methods get SinglePrefix and array methods get ArrayPrefix; both
                // share the same postfix and finalizer.
                Plugin.Harmony.Patch(m,
                    prefix   : new HarmonyMethod(typeof(TheComplexProcTextures),
                                m.ReturnType == typeof(Texture2D) ? nameof(SinglePrefix) : nameof(ArrayPrefix)),
                    postfix  : new HarmonyMethod(typeof(TheComplexProcTextures), nameof(GenPostfix)),
                    finalizer: new HarmonyMethod(typeof(TheComplexProcTextures), nameof(GenFinalizer)));
                patched++;
            }
            // If no generator matched, Texture2D.Apply is left unpatched too.
            if (patched == 0) { Plugin.Log.LogInfo("TheComplexProcTextures: The Complex looks different in this version; not patching."); return; }

            // While a generator runs uncached, keep the textures it creates readable so GenPostfix can save
            // their pixels; GenFinalizer makes them non-readable once the generator is done.
            var apply = AccessTools.Method(typeof(Texture2D), nameof(Texture2D.Apply), new[] { typeof(bool), typeof(bool) });
            // Priority.First runs this prefix ahead of lower-priority prefixes on Apply.
            Plugin.Harmony.Patch(apply,
                prefix: new HarmonyMethod(typeof(TheComplexProcTextures), nameof(ApplyPrefix)) { priority = Priority.First });

            Plugin.Log.LogInfo($"TheComplexProcTextures: caching {patched} texture generators");
        }
        catch (Exception e) { Plugin.Log.LogWarning("TheComplexProcTextures: not patched: " + e.Message); }
    }

    /// <summary>
    /// Produces text such as "7 restored from cache in 12 ms, 0 generated in 0 ms" after the
    /// prefix; invariant culture keeps the number format fixed.
    /// </summary>
    internal static string Stats() => System.FormattableString.Invariant(
        $"TheComplexProcTextures: {_hits} restored from cache in {_hitMs:F0} ms, {_misses} generated in {_missMs:F0} ms");
    private static int _hits, _misses;
    private static double _hitMs, _missMs;

    private static string FileFor(MethodBase m, object[] args)
    {
        // Uses the type name without its namespace plus each int argument, so GrimeTextures.Make
        // called with (3, 64) maps to GrimeTextures.Make_3_64.bin under _dir.
        var key = m.DeclaringType!.Name + "." + m.Name;
        foreach (var v in args) key += "_" + v; // ints
        return Path.Combine(_dir, key + ".bin");
    }

    /// <summary>
    /// Per-call data passed from prefix to postfix and finalizer: cache path, start timestamp and
    /// whether the cache supplied the result.
    /// </summary>
    private sealed class State { public string File; public long T0; public bool Hit; }

    private static bool SinglePrefix(MethodBase __originalMethod, object[] __args, ref Texture2D __result, out State __state, bool __runOriginal)
    {
        var texs = Begin(__originalMethod, __args, out __state, __runOriginal);
        // Null state means an earlier prefix already skipped the original, so returning false
        // keeps it skipped; otherwise this is a miss and the generator runs.
        if (texs is null) return __state != null;
        // A cached file holding several textures cannot serve a single result; it is treated as a
        // miss, taking the _depth step Begin skipped on its hit path, so the postfix overwrites
        // the file.
        if (texs.Length != 1) { _depth++; __state!.Hit = false; return true; } // stale/odd cache entry: regenerate
        __result = texs[0];
        return false;
    }

    private static bool ArrayPrefix(MethodBase __originalMethod, object[] __args, ref Texture2D[] __result, out State __state, bool __runOriginal)
    {
        var texs = Begin(__originalMethod, __args, out __state, __runOriginal);
        if (texs is null) return __state != null;
        __result = texs;
        return false;
    }

    // Returns the cached textures (result already decided) or null (run the original).
    private static Texture2D[] Begin(MethodBase m, object[] args, out State state, bool runOriginal)
    {
        state = null;
        // Leaving state null makes the postfix and finalizer ignore this call.
        if (!runOriginal) return null; // another prefix already skipped it
        state = new State { File = FileFor(m, args), T0 = System.Diagnostics.Stopwatch.GetTimestamp() };
        try
        {
            var cached = TryLoad(state.File);
            // An absent or empty result, or a read error below, falls through to a miss.
            if (cached is { Length: > 0 }) { state.Hit = true; return cached; }
        }
        catch (Exception e) { Plugin.Verbose("TheComplexProcTextures: cache read failed: " + e.Message); }
        // Each miss raises _depth and GenFinalizer lowers it, so nested generator calls keep
        // textures readable until the outermost one ends.
        _depth++;
        return null;
    }

    // __1 is Apply's makeNoLongerReadable. Textures applied while a generator runs stay readable; the
    // finalizer makes them non-readable after their pixels were saved.
    private static readonly List<Texture2D> Captured = new();
    private static void ApplyPrefix(Texture2D __instance, ref bool __1)
    {
        // Only Apply calls that would drop the CPU copy are intercepted, and only while an
        // uncached generator is running.
        if (_depth <= 0 || !__1) return;
        // Forcing false keeps the pixels readable for Save; the texture is remembered so
        // GenFinalizer can make it non-readable later.
        __1 = false;
        Captured.Add(__instance);
    }

    private static void GenPostfix(object __result, State __state)
    {
        // Cache hits need no save, and a null state means the call was not handled here.
        if (__state is null || __state.Hit) return;
        try
        {
            // Any other result, including null, is not saved.
            Texture2D[] texs = __result is Texture2D[] arr ? arr : __result is Texture2D t ? new[] { t } : null;
            if (texs is not null) Save(__state.File, texs);
        }
        catch (Exception e) { Plugin.Verbose("TheComplexProcTextures: cache write failed: " + e.Message); }
    }

    // Runs after the original generator (or after our cache load): time the work, count it, and, once the
    // outermost generator is done, make the textures held readable by ApplyPrefix non-readable.
    private static Exception GenFinalizer(Exception __exception, State __state)
    {
        if (__state is null) return __exception;
        // Converts Stopwatch ticks to milliseconds: a difference of 14,000,000 ticks at a
        // frequency of 10,000,000 gives 1400 ms.
        var ms = (System.Diagnostics.Stopwatch.GetTimestamp() - __state.T0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        // Harmony runs finalizers even when the generator throws, so _depth stays balanced on
        // failure too; the exception is returned unchanged and still propagates.
        if (__state.Hit) { _hits++; _hitMs += ms; }
        else
        {
            _misses++; _missMs += ms;
            if (--_depth <= 0)
            {
                // Reset to zero before re-applying, so these Apply calls pass through ApplyPrefix
                // without being captured again.
                _depth = 0;
                foreach (var t in Captured)
                {
                    // Save has already read the bytes synchronously in the postfix, so dropping
                    // the CPU copy now loses nothing; failures are ignored per texture.
                    try { if (t != null && t.isReadable) t.Apply(false, true); } catch { }
                }
                Captured.Clear();
            }
        }
        return __exception;
    }

    // ---- file format: magic, version, dllLen, dllTicks, count, then per texture the metadata + raw ----

    private static Texture2D[] TryLoad(string file)
    {
        if (!File.Exists(file)) return null;
        using var r = new BinaryReader(File.OpenRead(file));
        // The header must match magic, version and the current assembly's length and write time;
        // any mismatch returns null, so the generator runs and the file is rewritten.
        if (r.ReadInt32() != Magic || r.ReadInt32() != Version || r.ReadInt64() != _dllLen || r.ReadInt64() != _dllTicks) return null;
        int count = r.ReadInt32();
        // A count outside 1..4096 marks the file as unusable.
        if (count is <= 0 or > 4096) return null;
        var meta = new (string name, int w, int h, int fmt, int mips, bool linear, int wrapU, int wrapV, int wrapW, int filter, int aniso, float bias, int hide)[count];
        var data = new byte[count][];
        // All entries are read before any Texture2D is created, so a truncated file returns null
        // or throws without leaving half-built textures.
        for (int i = 0; i < count; i++)
        {
            // Field order must match the write order in Save exactly.
            var (name, w, h, fmt, mips) = (r.ReadString(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            // Saved as the inverse of isDataSRGB and passed as the constructor's linear flag.
            var linear = r.ReadBoolean();
            var (wu, wv, ww, f, aniso, bias, hide) = (r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadSingle(), r.ReadInt32());
            int len = r.ReadInt32();
            var bytes = r.ReadBytes(len);
            if (bytes.Length != len) return null;
            meta[i] = (name, w, h, fmt, mips, linear, wu, wv, ww, f, aniso, bias, hide);
            data[i] = bytes;
        }
        var texs = new Texture2D[count];
        for (int i = 0; i < count; i++)
        {
            var d = meta[i];
            var tex = new Texture2D(d.w, d.h, (TextureFormat)d.fmt, d.mips, d.linear) { name = d.name };
            tex.wrapModeU = (TextureWrapMode)d.wrapU; tex.wrapModeV = (TextureWrapMode)d.wrapV; tex.wrapModeW = (TextureWrapMode)d.wrapW;
            tex.filterMode = (FilterMode)d.filter; tex.anisoLevel = d.aniso; tex.mipMapBias = d.bias;
            tex.LoadRawTextureData(data[i]);
            // Loaded textures are uploaded and made non-readable at once; they are never saved
            // again, because the hit path skips the postfix.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            tex.hideFlags = (HideFlags)d.hide;
            texs[i] = tex;
        }
        return texs;
    }

    private static void Save(string file, Texture2D[] texs)
    {
        // Read back before the textures are marked non-readable (which drops the CPU copy).
        var data = new List<(Texture2D t, byte[] bytes)>();
        foreach (var t in texs)
        {
            // If any texture is null or already non-readable, nothing is written and a later
            // launch generates it again.
            if (t == null || !t.isReadable) return;
            data.Add((t, t.GetRawTextureData()));
        }
        // Metadata is gathered here, before the background task, so the task touches only plain
        // values; the last six fields sit in a nested tuple read back as Item8.
        var meta = new List<(string, int, int, int, int, bool, int, (int, int, int, int, float, int))>();
        foreach (var (t, _) in data)
            meta.Add((t.name, t.width, t.height, (int)t.format, t.mipmapCount, !t.isDataSRGB,
                      (int)t.wrapModeU, ((int)t.wrapModeV, (int)t.wrapModeW, (int)t.filterMode, t.anisoLevel, t.mipMapBias, (int)t.hideFlags)));
        // Copied to locals so the task writes the stamp as it is now.
        long len = _dllLen, ticks = _dllTicks;
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Writing to a .part file and moving it into place means the final name only ever
                // holds a complete file.
                string tmp = file + ".part";
                using (var w = new BinaryWriter(File.Create(tmp)))
                {
                    w.Write(Magic); w.Write(Version); w.Write(len); w.Write(ticks); w.Write(data.Count);
                    for (int i = 0; i < data.Count; i++)
                    {
                        var d = meta[i];
                        w.Write(d.Item1 ?? ""); w.Write(d.Item2); w.Write(d.Item3); w.Write(d.Item4); w.Write(d.Item5); w.Write(d.Item6);
                        w.Write(d.Item7); w.Write(d.Item8.Item1); w.Write(d.Item8.Item2); w.Write(d.Item8.Item3); w.Write(d.Item8.Item4); w.Write(d.Item8.Item5); w.Write(d.Item8.Item6);
                        w.Write(data[i].bytes.Length); w.Write(data[i].bytes);
                    }
                }
                // File.Move does not overwrite, so an existing file is deleted first.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
            catch (Exception) { /* next launch regenerates */ }
        });
    }
}

using System.Text.RegularExpressions;
using BackroomsLevel0;
using BepInEx;
using UnityEngine;
using Xunit;

namespace NorteTo.Tests;

public class TheComplexProcTexturesTests
{
    static (int Restored, int Generated) Counters()
    {
        // The pattern matches Stats() text such as "3 restored from cache in 12 ms, 5 generated"
        // and yields (3, 5).
        var m = Regex.Match(TheComplexProcTextures.Stats(), @"(\d+) restored from cache in \d+ ms, (\d+) generated");
        return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
    }

    static string CacheFile(string name) => Path.Combine(Paths.CachePath, "NorteTo", "TheComplex", name);

    // The cache files are written in the background.
    static byte[] WaitForFile(string name, Func<byte[], bool>? written = null)
    {
        var path = CacheFile(name);
        // The file is polled every 20 ms for up to ten seconds. A missing or half-written file
        // raises an IOException and is tried again.
        for (var until = DateTime.Now.AddSeconds(10); ; Thread.Sleep(20))
        {
            try { var bytes = File.ReadAllBytes(path); if (written?.Invoke(bytes) ?? true) return bytes; } catch (IOException) { }
            Assert.True(DateTime.Now < until, $"{name} was not written");
        }
    }

    /// <summary>
    /// The comparison covers every property the restore must reproduce, but not the pixels, since
    /// these textures are unreadable.
    /// </summary>
    static string Describe(Texture2D t) =>
        $"{t.name} {t.width}x{t.height} {t.format} {t.mipmapCount} {t.isDataSRGB} {t.isReadable} " +
        $"{t.wrapModeU} {t.wrapModeV} {t.wrapModeW} {t.filterMode} {t.anisoLevel} {t.mipMapBias} {t.hideFlags}";

    [Fact]
    public void AGeneratedTextureIsSavedAndLaterCallsRestoreItFromTheCache()
    {
        Assert.Contains("TheComplexProcTextures: caching 7 texture generators", Game.Log());
        var (restored, generated) = Counters();
        // Generated grows by one for the call, even though MakeCaustics(2, 8) returns two
        // textures.
        var made = PoolroomsLight.MakeCaustics(2, 8);
        Assert.Equal((restored, generated + 1), Counters());
        // The textures come back unreadable, as Painter leaves them after Apply(false, true).
        Assert.All(made, t => Assert.False(t.isReadable));
        WaitForFile("PoolroomsLight.MakeCaustics_2_8.bin");

        // A second call with the same arguments must be served from the saved file.
        var again = PoolroomsLight.MakeCaustics(2, 8);
        Assert.Equal((restored + 1, generated + 1), Counters());
        Assert.Equal(made.Select(Describe), again.Select(Describe));
    }

    [Fact]
    public void AnotherVersionACutShortFileOrSeveralTexturesForOneAreRegeneratedAndRewritten()
    {
        Game.Log();
        GrimeTextures.Make(7, 8);
        var good = WaitForFile("GrimeTextures.Make_7_8.bin");
        var otherVersion = (byte[])good.Clone();
        // Adding one to byte 4 makes the copy the test calls another version.
        otherVersion[4]++;
        GrimeTextures.MakeWear(2, 8);
        var twoTextures = WaitForFile("GrimeTextures.MakeWear_2_8.bin");

        // Each bad file costs exactly one generation, and the file is then rewritten identical to
        // the good one, because the generator paints the same bytes from the same arguments.
        foreach (var bad in new[] { otherVersion, good[..(good.Length / 2)], twoTextures })
        {
            File.WriteAllBytes(CacheFile("GrimeTextures.Make_7_8.bin"), bad);
            var generated = Counters().Generated;
            GrimeTextures.Make(7, 8);
            Assert.Equal(generated + 1, Counters().Generated);
            WaitForFile("GrimeTextures.Make_7_8.bin", bytes => bytes.SequenceEqual(good));
        }
    }
}

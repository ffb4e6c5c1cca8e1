using BepInEx;
using Xunit;

namespace NorteTo.Tests;

public class FairAIConfigCacheTests
{
    [Fact]
    public void ARepeatedLookupIsAnsweredFromTheCache()
    {
        Assert.Contains("FairAIConfigCache: patched Fair AI", Game.Log());
        // The first lookups bind Fair AI's key, and a new key empties the cache once.
        FairAI.Plugin.CanMob("Ship", "Turret", "Blob");
        FairAI.Plugin.CanMob("Ship", "Turret", "Blob");
        // The counters are noted only after two warm-up calls, so the third identical call is
        // measured against a settled cache.
        var (hits, misses) = (FairAIConfigCache.Hits, FairAIConfigCache.Misses);
        Assert.True(FairAI.Plugin.CanMob("Ship", "Turret", "Blob"));
        // Only Hits moves: the answer comes from the cache with no new miss.
        Assert.Equal((hits + 1, misses), (FairAIConfigCache.Hits, FairAIConfigCache.Misses));
    }

    [Fact]
    public void AChangedReloadedOrNewSettingEmptiesTheCacheAndNullArgumentsAreNeverCached()
    {
        // Reading the log runs Game's static constructor first, so the plugin and Fair AI have
        // started before Instance is used.
        Game.Log();
        var config = FairAI.Plugin.Instance.Config;
        for (int i = 0; i < 3; i++) FairAI.Plugin.Can("Landmine");
        // Bind returns the entry Fair AI already bound, and setting Value saves the file and
        // raises SettingChanged, so the cached true must not be served.
        config.Bind("General", "Landmine targets enemies", true, "").Value = false;
        Assert.False(FairAI.Plugin.Can("Landmine"));

        var file = Path.Combine(Paths.ConfigPath, "FairAI.cfg");
        // The change is made on disk only; Reload then rereads the file and raises ConfigReloaded,
        // which must also drop the cached false.
        File.WriteAllText(file, File.ReadAllText(file).Replace("Landmine targets enemies = false", "Landmine targets enemies = true"));
        config.Reload();
        Assert.True(FairAI.Plugin.Can("Landmine"));

        var misses = FairAIConfigCache.Misses;
        // Binding an unrelated key still counts as a new key, so the next Landmine lookup is a
        // miss.
        config.Bind("General", "Retarget delay", 2, "A new key.");
        FairAI.Plugin.Can("Landmine");
        Assert.Equal(misses + 1, FairAIConfigCache.Misses);

        var counters = (FairAIConfigCache.Hits, FairAIConfigCache.Misses);
        // With a null identifier, both calls must pass through uncounted: neither counter changes.
        FairAI.Plugin.CanMob("Ship", null!, "Blob");
        FairAI.Plugin.CanMob("Ship", null!, "Blob");
        Assert.Equal(counters, (FairAIConfigCache.Hits, FairAIConfigCache.Misses));
    }
}

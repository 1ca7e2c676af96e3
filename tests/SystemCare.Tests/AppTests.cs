/*
 * Checks that text lookup picks the Thai table or its overrides by language, that saved
 * preferences survive a reload and fall back to defaults on a broken file, and that system metrics
 * carry the machine's own values with detail text taken from the lookup.
 */
using GardeLia.SystemCare.Models;
using GardeLia.SystemCare.Services;

namespace GardeLia.SystemCare.Tests;

public class AppTests
{
    private readonly LocalizationService _text = new();

    [Fact]
    public void LanguageLookupPrefersThaiOverridesAndReturnsUnknownKeys()
    {
        Assert.Equal("Home", _text.Get("nav.dashboard", AppLanguage.En));
        // nav.dashboard is also in the Thai table ("แดชบอร์ด"); the override wins.
        Assert.Equal("หน้าแรก", _text.Get("nav.dashboard", AppLanguage.Th));
        Assert.Equal("EN", _text.Get("toggle.language", AppLanguage.Th));
        // An unknown key comes back unchanged, not as null, an empty string or an exception.
        Assert.Equal("missing.key", _text.Get("missing.key", AppLanguage.Th));
    }

    [Fact]
    public void PreferencesRoundTripAndFallBackToDefaults()
    {
        var paths = new AppPaths();
        var preferences = new AppPreferenceService(paths);
        preferences.Save(new AppPreferences(AppLanguage.Th, AppTheme.Dark));
        // A second service over the same paths has to read the file back, and the comparison is by
        // value.
        Assert.Equal(new AppPreferences(AppLanguage.Th, AppTheme.Dark), new AppPreferenceService(paths).Load());

        // Unreadable JSON in the settings file makes Load return a default AppPreferences rather
        // than throw; the file is then removed so the next test does not start from it.
        File.WriteAllText(Path.Combine(paths.AppRoot, "system-care.settings.json"), "{ not json");
        Assert.Equal(new AppPreferences(), preferences.Load());
        File.Delete(Path.Combine(paths.AppRoot, "system-care.settings.json"));
    }

    [Fact]
    public void MetricsFollowTheLanguage()
    {
        var snapshot = new SystemSnapshotService();
        var english = snapshot.GetMetrics(_text, AppLanguage.En);
        Assert.Contains(english, metric => metric.Value == Environment.MachineName);
        Assert.Contains(english, metric => metric.Value == Environment.ProcessorCount.ToString() && metric.Detail == "Detected locally");
        // The processor metric's detail comes from the lookup, so under Thai it must differ from
        // the English text.
        Assert.Contains(snapshot.GetMetrics(_text, AppLanguage.Th), metric => metric.Detail == _text.Get("metric.processor.detail", AppLanguage.Th) && metric.Detail != "Detected locally");
    }
}

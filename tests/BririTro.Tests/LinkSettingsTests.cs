/*
 * Checks that LinkSettings.Load and Save round-trip the audio-link choices through a JSON file in
 * a temporary folder, and that an unparseable file yields defaults which the next Save replaces.
 */
namespace BririTro.Tests;

public class LinkSettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("briritro-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Saved_choices_load_back()
    {
        // The AudioLink subfolder does not exist yet, so Load starts from a missing file and the
        // later Save must create the folder.
        var path = Path.Combine(_folder, "AudioLink", "settings.json");
        var settings = LinkSettings.Load(path);
        Assert.True(settings.Enabled);
        Assert.Null(settings.ZoneId);

        settings.Enabled = false;
        settings.PlayOnHost = true;
        settings.ManualAddress = "127.0.0.1";
        settings.HostKey = "127.0.0.1";
        settings.ZoneId = "hall";
        settings.Save();

        var loaded = LinkSettings.Load(path);
        Assert.Equal((false, true, "127.0.0.1", "127.0.0.1", "hall"),
            (loaded.Enabled, loaded.PlayOnHost, loaded.ManualAddress, loaded.HostKey, loaded.ZoneId));
    }

    [Fact]
    public void Unreadable_file_gives_defaults_and_is_rewritten()
    {
        var path = Path.Combine(_folder, "settings.json");
        // Text that is not valid JSON; Load must not throw on it.
        File.WriteAllText(path, "{ not json");

        var settings = LinkSettings.Load(path);
        Assert.True(settings.Enabled);
        settings.ZoneId = "hall";
        settings.Save();

        Assert.Equal("hall", LinkSettings.Load(path).ZoneId);
    }
}

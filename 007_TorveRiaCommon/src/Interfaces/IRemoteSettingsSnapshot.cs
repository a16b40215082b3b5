/*
 * Settings groups collected into one snapshot object: startup and autosave, Art-Net output, site
 * location, cache, OSC, timecode and access login. Each group is a plain mutable class whose
 * defaults come from property initializers, and the root creates every group up front. Range,
 * StringLength and Required attributes take effect only when DataAnnotations validation is run;
 * plain assignment is never checked. Validator does not descend into nested objects by itself, so
 * each group must be validated on its own.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace TorveRia.Common.Interfaces;

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class RemoteSettingsSnapshot
{
    /// <summary>
    /// Every section is created by its initializer, so a new snapshot has no null sections unless a
    /// caller assigns null.
    /// </summary>
    public StartupOptions Startup { get; set; } = new();
    public ArtNetOptions ArtNet { get; set; } = new();
    public LocationOptions Location { get; set; } = new();
    public CacheOptions Cache { get; set; } = new();
    public OscOptions Osc { get; set; } = new();
    public TimecodeOptions Timecode { get; set; } = new();
    public AccessOptions Access { get; set; } = new();
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class StartupOptions
{
    public bool RunOnWindowsStart { get; set; }
    public bool OpenProjectOnStartup { get; set; }
    public bool StartSchedulerOnStartup { get; set; }
    public bool EnableArtNetOnStartup { get; set; }
    public bool HideUiOnAutoLoadFile { get; set; }
    public bool AutoPlayTimelineOnProjectOpen { get; set; }
    public bool BackupUseCustomFolder { get; set; }
    public bool ShowFPS { get; set; }
    [StringLength(32767)]
    public string ProjectFilename { get; set; } = "";
    public bool AutosaveEnabled { get; set; } = true;
    [Range(1, 1440)]
    public int AutosaveIntervalMinutes { get; set; } = 10;
    [Range(1, 1000)]
    public int AutosaveKeepCount { get; set; } = 5;
    [Range(1, 1000)]
    public int PreviousKeepCount { get; set; } = 3;
    /// <summary>
    /// Zero passes validation here, while both keep counts must be at least 1.
    /// </summary>
    [Range(0, 100000)]
    public int BackupFolderLimitGb { get; set; } = 10;
    public bool AutosaveBeforeExport { get; set; } = true;
    [StringLength(32767)]
    public string BackupCustomFolder { get; set; } = "";
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class ArtNetOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Zero is within range, and it is also the default.
    /// </summary>
    [Range(0, 32)]
    public int SendWorkers { get; set; }
    public bool SendViaOsRouting { get; set; }
    public string PhysicalAddress { get; set; } = "";
    [Range(1, 240)]
    public int Fps { get; set; } = 30;
    public bool Sync { get; set; }
    public bool DontTouchAutomatically { get; set; }
    public string ProjectId { get; set; } = "";
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class LocationOptions
{
    [StringLength(200)]
    public string Name { get; set; } = "";
    [StringLength(1000)]
    public string Address { get; set; } = "";
    public string Sunrise { get; set; } = "";
    public string Sunset { get; set; } = "";
    public string TimeZone { get; set; } = "";
    /// <summary>
    /// RangeAttribute bounds are inclusive, so exactly -90 and 90 pass; the default of 0 is valid
    /// for both coordinates.
    /// </summary>
    [Range(-90d, 90d)]
    public double Latitude { get; set; }
    [Range(-180d, 180d)]
    public double Longitude { get; set; }
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class CacheOptions
{
    public bool CacheVideoSequence { get; set; }
    /// <summary>
    /// Values below 10 fail validation for both cache limits; the defaults of 100 pass.
    /// </summary>
    [Range(10, 100000)]
    public int CachedFrames { get; set; } = 100;
    [Range(10, 100000)]
    public int LimitGb { get; set; } = 100;
    public string Folder { get; set; } = "";
    public long UsedBytes { get; set; }
    /// <summary>
    /// Starts at -1, while UsedBytes starts at 0; neither has a validation bound.
    /// </summary>
    public long FreeBytes { get; set; } = -1;
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class OscOptions
{
    public bool Enabled { get; set; }
    public bool AutoIp { get; set; }
    public bool Running { get; set; }
    /// <summary>
    /// Port 0 fails validation; the input and feedback defaults are 8000 and 8001.
    /// </summary>
    [Range(1, 65535)]
    public int InputPort { get; set; } = 8000;
    [Range(1, 65535)]
    public int FeedbackPort { get; set; } = 8001;
    /// <summary>
    /// StringLength limits only the length; the text is not checked to be an IP address.
    /// </summary>
    [StringLength(64)]
    public string FeedbackIp { get; set; } = "127.0.0.1";
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class TimecodeOptions
{
    public bool AllInterfaces { get; set; }
    public bool OutputEnabled { get; set; }
    [Range(0, 63)]
    public int LtcChannel { get; set; }
    public string PhysicalAddress { get; set; } = "";
    [StringLength(512)]
    public string LtcDevice { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, not null; validation does not inspect its elements.
    /// </summary>
    public List<LtcDeviceDto> LtcDevices { get; set; } = new();
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class LtcDeviceDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to 2 and carries no range attribute.
    /// </summary>
    public int Channels { get; set; } = 2;
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class LtcStatusDto
{
    public bool Running { get; set; }
    public bool HasSignal { get; set; }
    public string Timecode { get; set; } = "";
    public string Fps { get; set; } = "";
    public int LevelDb { get; set; }
    public bool Reverse { get; set; }
    /// <summary>
    /// Error is the only nullable member; the other strings default to empty.
    /// </summary>
    public string? Error { get; set; }
}

[Obfuscation(Exclude = true, ApplyToMembers = true)]
public class AccessOptions
{
    /// <summary>
    /// RequiredAttribute rejects empty strings unless AllowEmptyStrings is set, so a new
    /// AccessOptions fails validation until Login is filled in.
    /// </summary>
    [Required]
    [StringLength(128)]
    public string Login { get; set; } = "";

    /// <summary>
    /// Validated to 1–10080 minutes; the default is 60.
    /// </summary>
    [Range(1, 10080)]
    public int TokenLifetimeMinutes { get; set; } = 60;
}

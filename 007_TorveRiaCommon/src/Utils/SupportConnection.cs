namespace TorveRia.Common.Utils;

/// <summary>Запись об одном подключении поддержки к компьютеру клиента.</summary>
public sealed class SupportConnection
{
    /// <summary>
    /// Duration of the session; stored as read, 0 when missing.
    /// </summary>
    public int Minutes { get; set; }

    public DateTime At { get; set; } = DateTime.Now;

    public string Who { get; set; } = "";

    /// <summary>
    /// Rights granted; "see" is the default when none is stored.
    /// </summary>
    public string Rights { get; set; } = "see";

    public List<(DateTime, string)> Log { get; set; } = new List<(DateTime, string)>();
}

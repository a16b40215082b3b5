namespace TorveRia.Common.Interfaces;

/// <summary>
/// Reines Datenobjekt: eine pro Ziel gewählte Adresse mit Pfad in die Payload
/// sowie Skalierung und Offset.
/// </summary>
public sealed class WeatherFieldMapping
{
	/// <summary>Adresse der Projekt-Domain (z.B. "weather/current", "ip4:1.1", "home/…").</summary>
	public string Address { get; set; } = string.Empty;

	/// <summary>Dot-/Bracket-Pfad in eine verschachtelte Payload (z.B. "main.temp").</summary>
	public string Path { get; set; } = string.Empty;

	/// <summary>
	/// Scale defaults to 1.0 and Offset to 0, so a mapping with neither set passes values through
	/// unchanged; applying scale before offset is not shown here.
	/// </summary>
	public double Scale { get; set; } = 1.0;
	public double Offset { get; set; }
}

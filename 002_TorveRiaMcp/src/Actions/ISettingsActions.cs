namespace TorveRia.Mcp.Actions
{
    public interface ISettingsActions
    {
        object Get();

        /// <summary>
        /// Each Update method changes only its own settings section.
        /// </summary>
        object UpdateStartup(StartupSpec spec);

        object UpdateArtNet(ArtNetSpec spec);

        object UpdateWebServer(WebServerSpec spec);

        object UpdateTimecode(TimecodeSpec spec);

        object UpdateOsc(OscSpec spec);

        /// <summary>
        /// Latitude, longitude and altitude. Feeds the day times (sun, moon, civil twilight) in the scene
        /// time-of-day rules. Daylight saving time and the UTC offset follow from these automatically;
        /// the project timezone field stays empty.
        /// </summary>
        object UpdateLocation(LocationSpec spec);

        object UpdateCache(CacheSpec spec);

        /// <summary>
        /// Settings that belong to no other section go here.
        /// </summary>
        object UpdateMisc(MiscSpec spec);
    }
}

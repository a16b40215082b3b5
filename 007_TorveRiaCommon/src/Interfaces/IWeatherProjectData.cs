/*
 * Project weather settings: city, API key, a polling switch and an interval in minutes,
 * coordinates and provider name. It also holds a custom URL, a headers string and a mutable list
 * of field mappings, and saves to and loads from the project XML.
 */
using System.Collections.Generic;
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface IWeatherProjectData
    {
        string City { get; set; }
        string ApiKey { get; set; }
        bool PollingEnabled { get; set; }
        int PollIntervalMinutes { get; set; }
        double Latitude { get; set; }
        double Longitude { get; set; }
        string Provider { get; set; }
        string CustomUrl { get; set; }
        string CustomHeaders { get; set; }
        IList<WeatherFieldMapping> CustomFields { get; }

        void SaveToXml(XmlDocument document);

        void LoadFromXml(XmlDocument document);
    }
}

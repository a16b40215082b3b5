/*
 * Root of an open project. It exposes each subsystem: fixture library, preferences, grid, patch,
 * groups, media, scene, video, DMX USB, Art-Net, calendar, Modbus, weather, screens and gamma. It
 * also holds the file name and XmlDocument and offers resize, synchronous and async save, and
 * async load.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Xml;
using TorveRia.Common.Modbus;

namespace TorveRia.Common.Interfaces
{
    public interface ILSProject : IDisposable
    {
        public void Resize(Size size);

        public IProjectFixtureLibrary ProjectFixtureLibrary { get; }
        IProjectPreferences Preferences { get; }

        public IGrid Grid { get; }

        public IPatchManager Patch { get; }

        public IGroupFixturesManager GroupFixturesManager { get; }

        public IProjectMediaLibrary ProjectMediaLibrary { get; }

        public IScene Scene { get; }

        public IVideoStorage VideoStorage { get; }

        public IDmxUsbStorage DmxUsbStorage { get; }
        public IArtNetProjectData ArtNetProjectData { get; }
        public ICalendarEventStorage CalendarEventStorage { get; }

        public IModBusProjectData ModBusProjectData { get; }

        public IWeatherProjectData WeatherProjectData { get; }

        public IScreensManager ScreensManager { get; }

        public IGammaCorrectionSettings GammaCorrection { get; }

        public string Filename { get; set; }

        public XmlDocument XmlDocument { get; set; }

        /// <summary>
        /// SaveOptions is the same options type taken by the media library, scene and archive save
        /// methods.
        /// </summary>
        public void Save(string filename, SaveOptions options);

        public Task SaveAsync(string outFilename, SaveOptions options);

        /// <summary>
        /// Load receives an already parsed document together with a progress reporter and a preview
        /// render service.
        /// </summary>
        public Task LoadAsync(XmlDocument doc, string filename, ILoadProgressReporter reporter, IPreviewRenderService previewService);
    }
}

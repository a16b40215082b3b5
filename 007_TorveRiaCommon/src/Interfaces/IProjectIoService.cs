/*
 * Project save and load service. It saves the project and the web controls asynchronously and
 * loads asynchronously from a parsed document. It also offers demo and version checks on a
 * document, loaded and cancelled events, and a busy flag.
 */
using System;
using System.Threading.Tasks;
using System.Xml;

namespace TorveRia.Common.Interfaces
{
    public interface IProjectIoService
    {
        public event EventHandler ProjectLoaded;
        event EventHandler ProjectLoadCanceled;

        public bool IsDemo(XmlDocument document);

        public Version LoadVersion(XmlDocument document);

        Task SaveAsync(string filename, SaveOptions options);

        Task SaveWebControlsAsync(string filename);

        Task LoadAsync(XmlDocument document, string filename);

        bool IsProjectOperationInProgress { get; }
    }
}

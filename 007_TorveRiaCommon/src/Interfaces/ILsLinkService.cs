/*
 * Disposable link service with an instance role and an observable list of consoles. It can apply a
 * new role, deploy to a console, fetch a project as a path and JSON pair, and set a console's
 * mapping path.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using TorveRia.Common.Enums;
using TorveRia.Common.LsLink;

namespace TorveRia.Common.Interfaces
{
    public interface ILsLinkService : IDisposable
    {
        LsInstanceRole Role { get; }

        ObservableCollection<LsLinkConsoleInfo> Consoles { get; }

        void Start();

        void ApplyRole(LsInstanceRole role);

        Task<string> DeployToConsoleAsync(LsLinkConsoleInfo target);

        Task<(string path, string json)> FetchProjectFromConsoleAsync(LsLinkConsoleInfo target);

        void SetMappingPath(LsLinkConsoleInfo target, string mappingPath);
    }
}

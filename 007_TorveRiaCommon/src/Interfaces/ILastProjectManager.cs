/*
 * A list of recent projects with add and remove, plus an UpProject call keyed by file name.
 */
using System.Collections.Generic;

namespace TorveRia.Common.Interfaces
{
    public interface ILastProjectManager
    {
        IEnumerable<ILastProject> LastProjectsList { get; }

        void UpProject(string filename);

        void RemoveProject(ILastProject last);

        void AddProject(ILastProject last);

    }
}

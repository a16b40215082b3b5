namespace TorveRia.Common.Interfaces
{
    using System;

    /// <summary>
    /// Represents information about a demo project, including file metadata and modification status.
    /// </summary>
    public sealed class DemoProjectInfo
    {
        /// <summary>
        /// File name of demo project.
        /// </summary>
        public required string Filename { get; init; }

        /// <summary>
        /// Datetime of last project modification.
        /// </summary>
        public DateTime Datetime { get; init; }

        /// <summary>
        /// Whether the project has been modified.
        /// </summary>
        public bool IsModified { get; init; }
    }
}

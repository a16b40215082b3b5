using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TorveRia.Common.Utils
{
    /// <summary>Why a backup copy of a project was made.</summary>
    public enum ProjectBackupKind
    {
        /// <summary>The previous file, kept when a save replaces it.</summary>
        BeforeSave,
        /// <summary>A copy the user asked for.</summary>
        Manual
    }

    /// <summary>
    /// Backup copies of a project file: they live in a "Backups" folder beside the project, named
    /// "&lt;project&gt; (&lt;kind&gt; yyyy-MM-dd HH-mm-ss-fff)&lt;ext&gt;", and only the newest
    /// <see cref="KeepPerKind"/> of each kind are kept.
    /// </summary>
    public static class ProjectBackups
    {
        public const string FolderName = "Backups";

        public const int KeepPerKind = 10;

        private const string StampFormat = "yyyy-MM-dd HH-mm-ss-fff";

        /// <summary>A new, not yet existing path for a backup of <paramref name="projectPath"/>.</summary>
        public static string NewPath(string projectPath, ProjectBackupKind kind, DateTime time)
        {
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(projectPath))!, FolderName);
            string name = Path.GetFileNameWithoutExtension(projectPath);
            string ext = Path.GetExtension(projectPath);
            string path = Path.Combine(folder, $"{name} ({Tag(kind)} {time.ToString(StampFormat, CultureInfo.InvariantCulture)}){ext}");
            // Two copies within one millisecond get a counter rather than overwrite each other.
            for (int n = 2; File.Exists(path); n++)
                path = Path.Combine(folder, $"{name} ({Tag(kind)} {time.ToString(StampFormat, CultureInfo.InvariantCulture)} {n}){ext}");
            return path;
        }

        /// <summary>True for a file in a backup folder whose name carries a backup kind and time stamp.</summary>
        public static bool IsBackupFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string? folder = Path.GetFileName(Path.GetDirectoryName(path));
            if (!string.Equals(folder, FolderName, StringComparison.OrdinalIgnoreCase)) return false;
            string name = Path.GetFileNameWithoutExtension(path);
            return Enum.GetValues<ProjectBackupKind>().Any(kind => TryParseStamp(name, kind, out _, out _));
        }

        /// <summary>Deletes all but the newest <see cref="KeepPerKind"/> backups of this kind of this project.</summary>
        public static void Prune(string projectPath, ProjectBackupKind kind)
        {
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(projectPath))!, FolderName);
            if (!Directory.Exists(folder)) return;
            string project = Path.GetFileNameWithoutExtension(projectPath);
            string ext = Path.GetExtension(projectPath);
            var old = Directory.GetFiles(folder, "*" + ext)
                .Select(path => (path, ok: TryParseStamp(Path.GetFileNameWithoutExtension(path), kind, out string owner, out DateTime time), owner, time))
                .Where(b => b.ok && string.Equals(b.owner, project, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(b => b.time)
                .ThenByDescending(b => b.path, StringComparer.Ordinal)
                .Skip(KeepPerKind);
            foreach (var backup in old)
                File.Delete(backup.path);
        }

        private static string Tag(ProjectBackupKind kind) => kind == ProjectBackupKind.Manual ? "manual" : "before save";

        private static bool TryParseStamp(string name, ProjectBackupKind kind, out string project, out DateTime time)
        {
            project = string.Empty;
            time = default;
            string marker = " (" + Tag(kind) + " ";
            int at = name.LastIndexOf(marker, StringComparison.Ordinal);
            if (at < 0 || !name.EndsWith(')')) return false;
            string stamp = name.Substring(at + marker.Length, name.Length - at - marker.Length - 1);
            // A counter after the stamp (" 2") belongs to a copy made within the same millisecond.
            if (stamp.Length > StampFormat.Length) stamp = stamp.Substring(0, StampFormat.Length);
            if (!DateTime.TryParseExact(stamp, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                return false;
            project = name.Substring(0, at);
            return true;
        }
    }
}

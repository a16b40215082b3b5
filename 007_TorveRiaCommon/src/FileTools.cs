using TorveRia.Common.Utils;
using System.IO;
using System.Threading;
using System.Xml;

namespace TorveRia.Common
{
    public static class FileTools
    {
        /// <summary>
        /// Delays between attempts on a locked file; its length sets the retry count, so three
        /// entries mean up to four attempts and about 1.75 s of waiting before the lock error
        /// propagates.
        /// </summary>
        internal static int[] LockedRetryDelaysMs = { 250, 500, 1000 };

        /// <summary>
        /// Сохраняет <paramref name="doc"/> в <paramref name="destination"/> безопасным путём: временный файл в том же каталоге,
        /// затем перемещение/замена и, при возможности, пруны бэкапов. При исключении во время записи временный файл удаляется, целевой файл не переписывается.
        /// </summary>
        public static void ReplaceWithBackup(string destination, XmlDocument doc)
        {
            ReplaceWithBackup(destination, doc, null, true);
        }

        /// <summary>
        /// Замена файла; при <paramref name="streamed"/> с непустым набором тело записывается поточно, иначе обычное <see cref="XmlDocument.Save(string)"/>.
        /// </summary>
        public static void ReplaceWithBackup(string destination, XmlDocument doc, XmlStreamedPayloads? streamed, bool keepPrevious = true)
        {
            if (string.IsNullOrWhiteSpace(destination))
                throw new ArgumentException(@"Destination path is required.", nameof(destination));
            if (doc is null)
                throw new ArgumentNullException(nameof(doc));

            string? dir = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(dir!);
            // The temp file sits in the destination's own directory so the later replace or move
            // stays on one volume.
            string tempFile = Path.Combine(dir!, Path.GetRandomFileName());

            try
            {
                // A streamed payload set that is null or empty falls back to a plain
                // XmlDocument.Save.
                if (streamed != null && streamed.Count > 0)
                {
                    const int streamBufferBytes = 1024 * 1024;
                    using FileStream fs = new FileStream(
                        tempFile,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        streamBufferBytes);
                    XmlStreamedPayloads.WriteDocument(doc, fs, streamed);
                }
                else
                {
                    doc.Save(tempFile);
                }
            }
            catch
            {
                // A failed write leaves the destination untouched; only the partial temp file is
                // removed, and a failure to delete it must not hide the original exception.
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch
                {
                    // ignore cleanup failure
                }

                throw;
            }

            // No backup is taken when the target is itself a backup file, when there is nothing to
            // back up, or when keepPrevious is false.
            string? backupPath = keepPrevious && File.Exists(destination) &&
                                 !ProjectBackups.IsBackupFile(destination)
                ? PrepareBeforeSaveBackup(destination)
                : null;

            try
            {
                // Replace: swaps the temp file into `destination`. A failed replace (e.g. the
                // destination is locked) throws an IOException that is handled below.
                if (File.Exists(destination))
                {
                    // A backup path that PrepareBeforeSaveBackup placed on another volume cannot
                    // be handed to File.Replace, so the old file is copied first.
                    if (backupPath != null && !SameVolume(destination, backupPath))
                    {
                        // If the copy fails, backupPath becomes null, so pruning is skipped
                        // because no new backup exists.
                        if(!TryCopy(destination, backupPath))
                            backupPath = null;
                        // File.Replace requires the backup path on the same volume; otherwise
                        // the backup is copied beforehand and the replace runs without one.
                        RetryWhileLocked(() => File.Replace(tempFile, destination, null, true));
                    }
                    else
                    {
                        // The local copy keeps the lambda from capturing backupPath.
                        string? backup = backupPath;
                        RetryWhileLocked(() => File.Replace(tempFile, destination, backup, true));
                    }
                }
                else
                    File.Move(tempFile, destination);
            }
            catch (IOException)
            {
                // Fallback after Replace or Move failed: keep a backup if none was written yet,
                // then delete the destination and move the temp file in. An exception here
                // propagates.
                if (backupPath != null && !File.Exists(backupPath) && File.Exists(destination))
                    TryCopy(destination, backupPath);
                // If the main file is still busy and Replace failed, remove the destination and move the temp file.
                if (File.Exists(destination))
                    RetryWhileLocked(() => File.Delete(destination));
                RetryWhileLocked(() => File.Move(tempFile, destination));
            }
            finally
            {
                // Runs on every path; a leftover temp file is removed only while the destination
                // exists, so the new content is kept if the destination is gone.
                if (File.Exists(tempFile) && File.Exists(destination))
                    File.Delete(tempFile);
            }

            if (backupPath != null)
            {
                try
                {
                    // Old BeforeSave backups are pruned only after a new one was requested, and a
                    // pruning error never fails the save.
                    ProjectBackups.Prune(destination, ProjectBackupKind.BeforeSave);
                }
                catch (Exception)
                {
                    // ignore pruning failure
                }
            }
        }

        /// <summary>
        /// Имя копии «до записи в destination» (<see cref="TorveRia.Common.Utils.ProjectBackupKind.BeforeSave"/>): ее создаст
        /// <see cref="ReplaceWithBackup(string, System.Xml.XmlDocument, XmlStreamedPayloads?, bool)"/> перед заменой файла.
        /// Возвращает <see langword="null"/>, если подготовить копию не удалось — тогда сохранение пройдёт без бэкапа.
        /// </summary>
        static string? PrepareBeforeSaveBackup(string destination)
        {
            try
            {
                string backupPath = ProjectBackups.NewPath(destination, ProjectBackupKind.BeforeSave, DateTime.Now);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                return backupPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>True for the Win32 "sharing violation" (32) / "lock violation" (33) errors — the file is held open by another process.</summary>
        public static bool IsFileLocked(Exception ex)
        {
            if (ex is not System.IO.IOException ioEx || ioEx is FileNotFoundException or DirectoryNotFoundException)
                return false;
            // The low 16 bits of the HResult hold the Win32 error code.
            int win32 = ioEx.HResult & 0xFFFF;
            return win32 is 32 or 33;
        }

        /// <summary>
        /// Runs <paramref name="action"/>, retrying with back-off while it throws a locked-file <see cref="System.IO.IOException"/>.
        /// Any other failure (disk full, permissions) and any <see cref="System.UnauthorizedAccessException"/> propagate immediately.
        /// </summary>
        static void RetryWhileLocked(Action action)
        {
            // Attempt i sleeps LockedRetryDelaysMs[i]; once i reaches the array length the filter
            // is false and the exception propagates.
            for (int i = 0; ; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException ex) when (IsFileLocked(ex) && i < LockedRetryDelaysMs.Length)
                {
                    Thread.Sleep(LockedRetryDelaysMs[i]);
                }
            }
        }

        static bool TryCopy(string from, string to)
        {
            try
            {
                // overwrite: false means an existing file at the backup path makes this return
                // false.
                File.Copy(from, to, overwrite: false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static bool SameVolume(string a, string b)
        {
            try
            {
                // Roots are compared case-insensitively, e.g. "C:\" and "c:\" count as one volume;
                // any path error counts as different volumes.
                return string.Equals(
                    Path.GetPathRoot(Path.GetFullPath(a)),
                    Path.GetPathRoot(Path.GetFullPath(b)),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

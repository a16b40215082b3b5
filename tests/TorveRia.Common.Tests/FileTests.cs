/*
 * Tests saving a project XML through FileTools.ReplaceWithBackup: the previous file is kept in a
 * backup folder, backups are pruned per kind and project, streamed payloads are written into their
 * elements, and a failed write leaves the folder unchanged. Each test instance works in its own
 * temp folder, which Dispose deletes.
 */
using System.Xml;
using TorveRia.Common.Utils;

namespace TorveRia.Common.Tests;

public sealed class FileTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("torveria-files-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Builds a minimal project document whose name attribute identifies which save a file came
    /// from.
    /// </summary>
    private static XmlDocument Doc(string value)
    {
        var doc = new XmlDocument();
        doc.LoadXml($"<project name=\"{value}\"/>");
        return doc;
    }

    /// <summary>
    /// Loads a saved file and returns its name attribute, using Also to load inside one expression.
    /// </summary>
    private static string NameIn(string path) => new XmlDocument().Also(d => d.Load(path)).DocumentElement!.GetAttribute("name");

    [Fact]
    public void Save_replaces_the_file_and_keeps_the_previous_one_as_a_backup()
    {
        string project = Path.Combine(_dir, "Show.sp5");
        FileTools.ReplaceWithBackup(project, Doc("first"));
        // A first save has nothing to back up, so no backup folder is created.
        Assert.Empty(Directory.GetDirectories(_dir));

        FileTools.ReplaceWithBackup(project, Doc("second"));
        Assert.Equal("second", NameIn(project));
        string backup = Assert.Single(Directory.GetFiles(Path.Combine(_dir, ProjectBackups.FolderName)));
        Assert.True(ProjectBackups.IsBackupFile(backup));
        Assert.False(ProjectBackups.IsBackupFile(project));
        Assert.Equal("first", NameIn(backup));

        // Saving over a backup makes no backup of the backup.
        FileTools.ReplaceWithBackup(backup, Doc("third"));
        Assert.Single(Directory.GetFiles(Path.Combine(_dir, ProjectBackups.FolderName)));
        // No temp file remains after any save.
        Assert.Empty(Directory.GetFiles(_dir, "*.tmp"));
    }

    [Fact]
    public void Prune_keeps_the_newest_backups_of_one_kind_and_project()
    {
        string project = Path.Combine(_dir, "Show.sp5");
        var start = new DateTime(2025, 1, 1, 12, 0, 0);
        // Makes three more manual backups than are kept, one minute apart, so the three oldest
        // must go.
        for (int i = 0; i < ProjectBackups.KeepPerKind + 3; i++)
            Touch(ProjectBackups.NewPath(project, ProjectBackupKind.Manual, start.AddMinutes(i)));
        string other = ProjectBackups.NewPath(project, ProjectBackupKind.BeforeSave, start);
        Touch(other);
        string otherProject = ProjectBackups.NewPath(Path.Combine(_dir, "Show 2.sp5"), ProjectBackupKind.Manual, start);
        Touch(otherProject);

        ProjectBackups.Prune(project, ProjectBackupKind.Manual);

        var left = Directory.GetFiles(Path.GetDirectoryName(other)!);
        // The kept manual backups plus the BeforeSave backup and the other project's backup.
        // Pruning touches only one kind of one project.
        Assert.Equal(ProjectBackups.KeepPerKind + 2, left.Length);
        Assert.Contains(other, left);
        Assert.Contains(otherProject, left);
        // The oldest manual backup is among those removed.
        Assert.DoesNotContain(ProjectBackups.NewPath(project, ProjectBackupKind.Manual, start), left);
    }

    private static void Touch(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
    }

    [Fact]
    public void Streamed_payloads_are_written_into_their_elements()
    {
        var doc = Doc("p");
        var media = doc.CreateElement("media");
        media.SetAttribute("id", "1");
        doc.DocumentElement!.AppendChild(media);
        var payloads = new XmlStreamedPayloads();
        // The callback writes three bytes as base64 while the file is saved, so the content is
        // never held in the document.
        payloads.Add(media, w => w.WriteBase64(new byte[] { 1, 2, 3 }, 0, 3));

        string project = Path.Combine(_dir, "Streamed.sp5");
        FileTools.ReplaceWithBackup(project, doc, payloads);

        var loaded = new XmlDocument();
        loaded.Load(project);
        var node = (XmlElement)loaded.SelectSingleNode("/project/media")!;
        Assert.Equal("1", node.GetAttribute("id"));
        Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String(node.InnerText));
    }

    [Fact]
    public void Failed_write_leaves_the_project_and_folder_as_they_were()
    {
        string project = Path.Combine(_dir, "Show.sp5");
        FileTools.ReplaceWithBackup(project, Doc("good"));
        var doc = Doc("bad");
        var media = doc.CreateElement("media");
        doc.DocumentElement!.AppendChild(media);
        var payloads = new XmlStreamedPayloads();
        // The payload throws during the save, which simulates a failure partway through writing.
        payloads.Add(media, _ => throw new IOException("disk full"));

        Assert.Throws<IOException>(() => FileTools.ReplaceWithBackup(project, doc, payloads));
        Assert.Equal("good", NameIn(project));
        // The folder holds only the project: no temp file and no backup folder was left by the
        // failed save.
        Assert.Equal(new[] { project }, Directory.GetFileSystemEntries(_dir));
    }
}

/// <summary>
/// Lets a value be changed by an action inside an expression and then returned unchanged as the
/// result.
/// </summary>
internal static class TestExtensions
{
    public static T Also<T>(this T value, Action<T> act)
    {
        act(value);
        return value;
    }
}

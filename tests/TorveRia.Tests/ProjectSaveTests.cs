/*
 * Drives project saving and collecting through the shared web host. One test mixes the web API's
 * backup and save routes with the project actions, and checks the dirty flag and the before-save
 * copy in Backups. The other opens a hand-written project that names its files by absolute path,
 * and checks that a collect copies those files and rewrites their paths relative to the output.
 */
using System.Net;
using System.Text.Json;
using System.Xml;
using TorveRia.Common;
using Prism.Ioc;
using TorveRia.Mcp.Actions;

namespace TorveRia.Tests;

/// <summary>Saves over MCP and the web API: the previous version kept, the save point, the collect of the files a project names.</summary>
[Collection("web")]
public sealed class ProjectSaveTests
{
    private readonly WebHostFixture _web;
    private readonly string _dir;

    public ProjectSaveTests(WebHostFixture web)
    {
        _web = web;
        // The locator is static and other classes may point it at their own container, so each
        // test here points it back at the fixture's container.
        ContainerLocator.SetContainerExtension(web.Container);
        // Each test gets a fresh folder under the fixture's documents, so the fixed name show.ls
        // never collides between tests.
        _dir = Path.Combine(web.Docs, "save-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(_dir);
    }

    private IProjectActions Project => _web.Container.Resolve<IProjectActions>();

    [Fact]
    public async Task A_save_keeps_the_previous_version_and_marks_the_project_saved_and_a_backup_does_not()
    {
        (HttpClient client, _) = await _web.SignedInAsync();
        string file = Path.Combine(_dir, "show.ls");
        await Project.NewAsync(_dir, "show", true);
        ISceneActions scene = _web.Container.Resolve<ISceneActions>();

        scene.CreateFolder("a", null, null);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/projects/backup", null)).StatusCode);
        // The backup returned OK, yet the project is still unsaved; only the save below clears the
        // flag.
        Assert.True(GlobalCommands.CommandsManager.IsDirty);
        await Project.SaveAsync(null!);
        Assert.False(GlobalCommands.CommandsManager.IsDirty);
        // Exactly one file matching the before-save name sits in Backups after both the backup and
        // the save.
        Assert.Single(Directory.GetFiles(Path.Combine(_dir, "Backups"), "show (before save *.ls"));

        scene.CreateFolder("b", null, null);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/projects/save", null)).StatusCode);
        await Project.OpenAsync(file, false);
    }

    [Fact]
    public async Task A_collect_copies_the_model_and_the_background_image_and_names_them_relative()
    {
        string model = Path.Combine(_dir, "hall.obj"), image = Path.Combine(_dir, "sky.png"), file = Path.Combine(_dir, "show.ls");
        File.WriteAllText(model, "v 0 0 0");
        File.WriteAllText(image, "png");
        File.WriteAllText(file, $"""<project><Scene><Environment BackgroundTexturePath="{image}" /><Item Kind="model" Header="hall" File="{model}" /></Scene></project>""");
        await Project.OpenAsync(file, true);

        // Serializing the returned object lets its members be read by name, whatever its type.
        JsonElement result = JsonSerializer.SerializeToElement(await Project.CollectAsync(Path.Combine(_dir, "out"), false));

        Assert.Equal(2, result.GetProperty("mediaFilesCollected").GetInt32());
        string output = result.GetProperty("path").GetString()!;
        XmlDocument collected = new();
        collected.Load(Path.Combine(output, "show.ls"));
        const string data = "CollectProjectData";
        Assert.Equal(Path.Combine(data, "hall.obj"), collected.SelectSingleNode("//Item/@File")!.Value);
        Assert.Equal(Path.Combine(data, "sky.png"), collected.SelectSingleNode("//Environment/@BackgroundTexturePath")!.Value);
        Assert.Equal("v 0 0 0", File.ReadAllText(Path.Combine(output, data, "hall.obj")));
        Assert.Equal("png", File.ReadAllText(Path.Combine(output, data, "sky.png")));
    }
}

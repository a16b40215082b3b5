using System.Text.Json.Nodes;
using TorveRia.Support.Tools;

namespace TorveRia.Support.Core;

/// <summary>Набор инструментов удалённой поддержки и их выборка по областям сеанса.</summary>
public sealed class RemoteToolRegistry
{
    public RemoteToolRegistry(IEnumerable<IRemoteTool> tools)
    {
        All = tools.ToArray();
    }

    /// <summary>Инструменты программы: сведения, состояние, проект, настройки, эфир Art-Net, плееры, система, пакет диагностики.</summary>
    public static RemoteToolRegistry CreateDefault() => new(
    [
        new AppInfoTool(),
        new AppStateTool(),
        new ProjectSummaryTool(),
        new SettingsReadTool(),
        new ArtNetListenTool(),
        new PlayersStatusTool(),
        new SystemQueryTool(),
        new DiagnosticsBundleTool(),
    ]);

    public IReadOnlyList<IRemoteTool> All { get; }

    /// <summary>Инструменты, чья область разрешена.</summary>
    public IEnumerable<IRemoteTool> For(IEnumerable<string> scopes)
    {
        var allowed = scopes.ToHashSet(StringComparer.Ordinal);
        return All.Where(t => allowed.Contains(t.Scope));
    }

    /// <summary>Инструмент по имени среди разрешённых; нет — null.</summary>
    public IRemoteTool? Find(string name, IEnumerable<string> scopes)
        => For(scopes).FirstOrDefault(t => t.Name == name);

    /// <summary>Перечень разрешённых инструментов для хаба: имя, описание, область, уровень, схема аргументов.</summary>
    public JsonNode Manifest(IEnumerable<string> scopes)
    {
        var tools = new JsonArray();
        foreach (var t in For(scopes))
        {
            tools.Add(new JsonObject
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["scope"] = t.Scope,
                ["level"] = t.Level.ToString(),
                ["schema"] = t.Schema,
            });
        }
        return tools;
    }
}

using Prism.Ioc;
using TorveRia.Common.Interfaces;

namespace TorveRia.Support.Core;

/// <summary>Папки программы, которые видит поддержка: документы программы и логи в них.</summary>
public static class RemotePaths
{
    /// <summary>Папка документов программы из настроек; без настроек — Документы/TorveRia Apps/TorveRia 4.</summary>
    public static string ProgramDocs()
    {
        try
        {
            var docs = ContainerLocator.Container?.Resolve<ISettingsService>()?.PathProgrammDocs;
            if (!string.IsNullOrEmpty(docs)) return docs;
        }
        catch (Exception) { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorveRia Apps", "TorveRia 4");
    }

    public static string LogsDir() => Path.Combine(ProgramDocs(), "logs");
}

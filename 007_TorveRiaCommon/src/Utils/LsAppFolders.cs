using System;
using System.IO;

namespace TorveRia.Common.Utils;

/// <summary>
/// Папки приложения: локальные данные (кэши, дампы, сессии) — в LocalApplicationData, настройки — в ApplicationData,
/// обе под <see cref="AppSubPath"/>; временные данные — в подпапке системного temp.
/// </summary>
public static class LsAppFolders
{
    /// <summary>Подпуть проектной папки (LocalApplicationData и ApplicationData).</summary>
    public static readonly string AppSubPath = Path.Combine("Light Stream Apps", "Light Stream 4");

    /// <summary>Имя подпапки системного temp.</summary>
    public const string TempSubPath = @"Light Stream Apps";

    /// <summary>Имя папки кэша медиа внутри <see cref="LocalRoot"/>.</summary>
    public const string MediaCacheName = "MediaCache";

    /// <summary>
    /// Both paths are read again on each access; nothing is cached. DoNotVerify: a folder that does not exist
    /// yet (~/.local/share, ~/.config on a fresh Linux machine) is still named, not answered as "".
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>Локальная проектная папка — корень кэшей, дампов, сессий.</summary>
    public static string LocalRoot => Path.Combine(Local, AppSubPath);

    /// <summary>Роуминговая проектная папка — корень пользовательских настроек.</summary>
    public static string RoamingRoot => Path.Combine(Roaming, AppSubPath);

    /// <summary>Проектная папка системного temp.</summary>
    public static string TempRoot => Path.Combine(Path.GetTempPath(), TempSubPath);

    /// <summary>Кэш графических конвейеров — под локальной проектной папкой.</summary>
    public static string EffectsCache => Path.Combine(LocalRoot, "EffectsCache");

    /// <summary>Полный путь файла кэша конвейеров.</summary>
    public static string PipelineCacheFile => Path.Combine(EffectsCache, "pipeline_cache.bin");

    /// <summary>Кэш медиа — папка <see cref="MediaCacheName"/> внутри <see cref="LocalRoot"/>.</summary>
    public static string MediaCache => Path.Combine(LocalRoot, MediaCacheName);

    /// <summary>Кэш трёхмерных моделей.</summary>
    public static string ModelsCache => Path.Combine(LocalRoot, "ModelsCache");

    /// <summary>Кэш последовательностей.</summary>
    public static string SequenceCache => Path.Combine(LocalRoot, "SequenceCache");

    /// <summary>Кэш библиотеки фикстур.</summary>
    public static string FixturesCache => Path.Combine(LocalRoot, "FixturesCache");

    /// <summary>Кэш тайлов и данных OpenStreetMap.</summary>
    public static string OsmCache => Path.Combine(LocalRoot, "OsmCache");

    /// <summary>Папка дампов крашей.</summary>
    public static string CrashDumps => Path.Combine(LocalRoot, "CrashDumps");

    /// <summary>Папка сессий.</summary>
    public static string Sessions => Path.Combine(LocalRoot, "Sessions");

    /// <summary>Настройки — в роуминговой проектной папке.</summary>
    public static string SettingsRoot => Path.Combine(RoamingRoot, "Settings");

    /// <summary>ConsoleSettings — в роуминговой проектной папке.</summary>
    public static string ConsoleSettingsRoot => Path.Combine(RoamingRoot, "ConsoleSettings");

    /// <summary>Дампы шейдеров — подпапка проектной папки системного temp.</summary>
    public static string ShaderDumps => Path.Combine(TempRoot, "ShaderDumps");

    /// <summary>Прежняя локальная папка — для миграции.</summary>
    public static string LegacyLocalRoot => Path.Combine(Local, "LightStream");

    /// <summary>Прежний кэш медиа — для миграции.</summary>
    public static string LegacyMediaCache => Path.Combine(LegacyLocalRoot, "Cache");
}

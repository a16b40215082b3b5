using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using TorveRia.Common.Utils;
using NLog;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Предохранитель от падения VK_ERROR_DEVICE_LOST на создании ray-query-пайплайна.
/// Перед созданием ставится отметка с ключом GPU и драйвера, счётчиком падений и
/// идентификатором сессии; после сборки отметка снимается. Если отметка осталась,
/// значит предыдущий запуск упал на создании пайплайна.
///
/// Отметка в локальном каталоге (<see cref="LsAppFolders.LocalRoot"/>):
///   rayquery_pipeline.pending — строки "vendorId:deviceId:driverVersion",
///   число падений и идентификатор сессии, записавшей отметку.
/// </summary>
public static class RayQueryCrashGuard {
    public const string FileName = "rayquery_pipeline.pending";

    /// <summary>
    /// Сколько раз ray-query-создание может упасть на одних и тех же драйвере и GPU,
    /// прежде чем <see cref="CrashedBefore(string,string)"/> вернёт true.
    /// Повторная запись той же сессией счётчик не увеличивает
    /// (см. <see cref="Arm(string,string,string)"/>).
    /// </summary>
    public const int MaxStrikes = 2;

    /// <summary>Принудительное включение ray query через LS_FORCE_RAY_QUERY=1.</summary>
    public static bool ForcedByEnv =>
        Environment.GetEnvironmentVariable("LS_FORCE_RAY_QUERY") == "1";

    /// <summary>Вызывающий не называет папку: метка всегда в локальной папке LightStream.</summary>
    public static string DefaultDirectory => LsAppFolders.LocalRoot;

    /// <summary>
    /// Старая папка, оставшаяся после перехода на <see cref="LsAppFolders"/>.
    /// </summary>
    public static string LegacyDirectory => LsAppFolders.LegacyLocalRoot;

    /// <summary>
    /// Hex key without padding, compared ordinally, e.g. vendorId 255, deviceId 16, driverVersion 1
    /// give "FF:10:1"; a driver update changes the key, so the count starts again.
    /// </summary>
    public static string KeyOf(uint vendorId, uint deviceId, uint driverVersion) =>
        $"{vendorId:X}:{deviceId:X}:{driverVersion:X}";

    /// <summary>
    /// Идентификатор процесса: его pid и время его запуска.
    /// </summary>
    private static string BuildSessionId() {
        // The process start time tells apart two runs that reuse the same pid, so a restart after
        // a crash counts as a new session.
        try {
            using var process = Process.GetCurrentProcess();
            return Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "@" +
                    process.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        } catch {
            return Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "@" +
                    Environment.TickCount64.ToString(CultureInfo.InvariantCulture);
        }
    }

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Computed once per process, so every Arm from this process writes the same session, and
    /// repeated arming here never adds a strike.
    /// </summary>
    private static readonly string CurrentSession = BuildSessionId();
    /// <summary>
    /// Count of builds in progress per directory, compared case-insensitively; all access happens
    /// under lock on this dictionary.
    /// </summary>
    private static readonly Dictionary<string, int> Active = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Число падений ray-query-создания на этом GPU и драйвере, записанное в отметке;
    /// 0, если отметки нет или она от другого железа.
    /// </summary>
    public static int Strikes(string directory, string key) {
        try {
            string target = Path.Combine(directory, FileName);
            if (!TryRead(target, out string markerKey, out int markerStrikes,
                out string markerSession)) {
                return 0;             // нет отметки – первый запуск на этом железе
            }
            // Only a marker for the same GPU and driver counts toward strikes.
            if (string.Equals(markerKey, key, StringComparison.Ordinal)) {
                return markerStrikes;
            }
            // A marker from other hardware or another driver is deleted, so its count never
            // carries over.
            File.Delete(target);      // старая отметка – GPU/драйвер сменили
            return 0;
        } catch (Exception ex) {
            Logger.Warn(ex, "RayQueryCrashGuard: не удалось прочитать метку");
            return 0;
        }
    }

    /// <summary>
    /// With MaxStrikes 2, this is true once a marker survives two different sessions on the same
    /// key.
    /// </summary>
    public static bool CrashedBefore(string directory, string key) => Strikes(directory, key) >= MaxStrikes;

    /// <summary>
    /// Число построений ray-query-пайплайнов, идущих сейчас в этой папке.
    /// </summary>
    public static int ActiveBuilds(string directory) {
        lock (Active) {
            return Active.TryGetValue(directory, out int n) ? n : 0;
        }
    }

    /// <summary>
    /// Начать построение: первое активное построение в папке ставит отметку.
    /// </summary>
    public static void Acquire(string directory, string key) {
        lock (Active) {
            _ = Active.TryGetValue(directory, out int n); // отсутствие ключа = 0 строк
            Active[directory] = n + 1;
            // Only the 0→1 transition writes the marker; overlapping builds in the same directory
            // share one marker.
            if (n == 0) {
                Arm(directory, key, CurrentSession);
            }
        }
    }

    /// <summary>
    /// Завершить построение: последнее активное построение в папке снимает отметку.
    /// </summary>
    public static void Release(string directory) {
        lock (Active) {
            // A missing entry or the last build both remove the marker, so an extra Release still
            // leaves no marker and no negative count.
            if (!Active.TryGetValue(directory, out int n) || n <= 1) {
                _ = Active.Remove(directory);
                Disarm(directory);
                return;
            }
            Active[directory] = n - 1;
        }
    }

    /// <summary>Пометить начало ray-query-пайплайнирования на этом GPU и драйвере.</summary>
    /// <remarks>
    /// Отметка содержит идентификатор сессии, которая её записала. Повторная запись
    /// той же сессией не увеличивает счётчик.
    /// </remarks>
    public static void Arm(string directory, string key) => Arm(directory, key, CurrentSession);

    public static void Arm(string directory, string key, string session) {
        try {
            _ = Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, FileName);
            // A new or foreign key starts at 1. If a marker for this key is left by another
            // session, that session crashed, so it becomes e.g. 1 → 2.
            int strikes = 1;
            if (TryRead(target, out string markerKey, out int markerStrikes,
                out string markerSession) &&
                string.Equals(markerKey, key, StringComparison.Ordinal)) {
                // Та же сессия – не новое падение, счётчик остаётся прежним.
                strikes = string.Equals(markerSession, session, StringComparison.Ordinal)
                    ? markerStrikes
                    : markerStrikes + 1;
            }
            // Three lines: key, strike count, session. TryRead parses them in this order.
            File.WriteAllText(target, key + "\n" + strikes.ToString(CultureInfo.InvariantCulture) +
                "\n" + session);
        } catch (Exception ex) {
            Logger.Warn(ex, "RayQueryCrashGuard: не удалось записать метку");
        }
    }

    /// <summary>
    /// Снять отметку. Антивирус и индексатор часто держат файл сразу после
    /// записи, поэтому неудачное удаление повторяется до трёх раз.
    /// </summary>
    public static void Disarm(string directory) {
        string path = Path.Combine(directory, FileName);
        // Attempt 0 plus three retries, 15 ms apart, then give up with a warning. A marker left
        // behind counts as a crash on the next run.
        for (int attempt = 0; ; attempt++) {
            try {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
                return;
            } catch (Exception ex) {
                if (attempt >= 3) {
                    Logger.Warn(ex, "RayQueryCrashGuard: не удалось снять метку");
                    return;
                }
                Thread.Sleep(15);
            }
        }
    }

    /// <summary>Сбросить отметку и счётчик (тесты).</summary>
    public static void Reset(string directory) => Disarm(directory);

    private static bool TryRead(string path, out string key, out int strikes,
        out string session) {
        key = "";
        strikes = 0;
        session = "";
        if (!File.Exists(path)) {
            return false;
        }
        // Split on '\n' only; Trim removes a trailing '\r' if the file got CRLF endings.
        string[] lines = File.ReadAllText(path).Split('\n');
        key = lines[0].Trim();
        // An empty first line counts as no marker.
        if (key.Length == 0) {
            return false;
        }
        // A missing, unparsable or non-positive count still means one crash, because the marker
        // exists.
        strikes = 1;
        if (lines.Length > 1 &&
            int.TryParse(lines[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture,
                out int parsed) && parsed > 0) {
            strikes = parsed;
        }
        if (lines.Length > 2) {
            session = lines[2].Trim();
        }
        return true;
    }
}

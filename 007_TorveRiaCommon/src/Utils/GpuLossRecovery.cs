using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorveRia.Common.Interfaces;
using SmartAssembly.Attributes;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Автоматическое восстановление после потери устройства GPU.
    ///
    /// Цикл: первая потеря пишет состояние на диск, и приложение может перезапуститься; в запуске восстановления
    /// старый кэш конвейеров не читается, открывается тот же проект (или копия «recovery»); первый удачный кадр
    /// подтверждает успех; новая потеря в этом запуске — отказ, без повторного перезапуска.
    ///
    /// Состояние — маленький JSON в локальной папке приложения: {id, phase, project, copy, time, report, logs}. Отчёт — файл
    /// gpu-loss-&lt;id&gt;.txt в папке журналов приложения, один и тот же в обоих запусках.
    /// </summary>
    public static class GpuLossRecovery
    {
        /// <summary>Фазы состояния в файле.</summary>
        public const string PhaseLost = "lost";

        /// <summary>
        /// The phases follow the order lost, restarting, recovering, and end in recovered or
        /// failed.
        /// </summary>
        public const string PhaseRestarting = "restarting";
        public const string PhaseRecovering = "recovering";
        public const string PhaseRecovered = "recovered";
        public const string PhaseFailed = "failed";

        /// <summary>Аргумент запуска: идентификатор попытки восстановления.</summary>
        public const string RecoveryArg = "--gpu-recovery=";

        /// <summary>Аргумент запуска: pid завершающегося процесса, выхода которого ждёт перезапуск.</summary>
        public const string WaitPidArg = "--gpu-recovery-wait-pid=";

        /// <summary>Аргумент перезапуска: открыть без проекта.</summary>
        public const string NoProjectArg = "--no-project";

        private const string IdKey = "id";
        private const string PhaseKey = "phase";
        private const string ProjectKey = "project";
        private const string CopyKey = "copy";
        private const string TimeKey = "time";
        private const string ReportKey = "report";
        private const string LogsKey = "logs";

        /// <summary>
        /// Mirror of the state file without the time and logs keys, which are written but never
        /// read back.
        /// </summary>
        internal sealed class State
        {
            public string Id;
            public string Phase;
            public string Project;
            public string Copy;
            public string Report;
        }

        private static readonly object Gate = new object();
        private static bool _lossNoted;
        private static int _repeatDetections;
        private static bool _restartBegun;
        private static bool _previewQueueNoted;

        /// <summary>Папка состояния. По умолчанию локальная папка приложения; с override (тесты).</summary>
        internal static string FolderOverride { get; set; }
        public static string Folder => FolderOverride ?? Path.Combine(LsAppFolders.LocalRoot, "GpuRecovery");
        public static string StatePath => Path.Combine(Folder, "gpu_recovery.json");

        /// <summary>Папка отчётов (= папка журналов приложения). null до настройки — тогда папка состояния.</summary>
        public static string LogsFolder { get; set; }

        /// <summary>Поставщик текущего этапа работы приложения.</summary>
        public static Func<string> StageProvider { get; set; }

        /// <summary>Поставщик недавних превью.</summary>
        public static Func<IEnumerable<string>> RecentPreviewsProvider { get; set; }

        /// <summary>Идентификатор текущей попытки; null — попытки в этом запуске нет.</summary>
        public static string AttemptId { get; private set; }

        /// <summary>Это запуск восстановления.</summary>
        public static bool IsRecoveryStart { get; private set; }

        /// <summary>Предыдущий запуск восстановления не дошёл до итога (процесс снят или упал).</summary>
        public static bool PreviousRecoveryAborted { get; private set; }

        /// <summary>Кэш конвейеров в этом запуске не читается.</summary>
        public static bool SkipPipelineCacheLoad => IsRecoveryStart;

        /// <summary>Первый удачный кадр в этом запуске виден.</summary>
        public static bool FirstGoodFrameSeen { get; private set; }

        /// <summary>Очередь превью ждёт первого удачного кадра (запуск восстановления без новой потери).</summary>
        public static bool DeferPreviews => IsRecoveryStart && !FirstGoodFrameSeen && !_lossNoted;

        public static GpuLossOutcome Outcome { get; private set; }

        /// <summary>Путь общего отчёта текущей попытки.</summary>
        public static string ReportPath { get; private set; }

        /// <summary>Проект попытки (null — без проекта).</summary>
        public static string RecoveryProject { get; private set; }

        public static string RecoveryCopy { get; private set; }

        /// <summary>Разобрать аргументы запуска и файл состояния и решить, является ли запуск восстановлением.</summary>
        /// <returns>pid процесса, выхода которого нужно дождаться (0 — не ждать).</returns>
        public static int Startup(string[] args)
        {
            lock (Gate)
            {
                string argId = null;
                int waitPid = 0;
                string[] a = args ?? Array.Empty<string>();
                for (int i = 0; i < a.Length; i++)
                {
                    string s = a[i];
                    if (s == null) continue;
                    // The id is whatever follows the prefix. An empty id counts as no argument in
                    // DecideStartup.
                    if (s.StartsWith(RecoveryArg, StringComparison.OrdinalIgnoreCase)) argId = s.Substring(RecoveryArg.Length).Trim();
                    else if (s.StartsWith(WaitPidArg, StringComparison.OrdinalIgnoreCase)) int.TryParse(s.Substring(WaitPidArg.Length), out waitPid);
                }
                State st = ReadState();
                string phase = st?.Phase;
                StartupKind kind = DecideStartup(argId, st?.Id, phase);
                switch (kind)
                {
                    case StartupKind.Recovery:
                        IsRecoveryStart = true;
                        // Recovery without an argument is possible only when the state file holds
                        // an id (phase lost or restarting), so st is not null here.
                        AttemptId = !string.IsNullOrEmpty(argId) ? argId : st.Id;
                        // The report path from the state is reused only when it belongs to the
                        // same attempt, so both runs write into one report.
                        ReportPath = st?.Id == AttemptId && !string.IsNullOrEmpty(st.Report) ? st.Report : DefaultReportPath(AttemptId);
                        RecoveryProject = st?.Project;
                        RecoveryCopy = st?.Copy;
                        // Written before any rendering, so a crash later in this run leaves the
                        // phase at recovering and the next start treats the attempt as aborted.
                        WriteState(AttemptId, PhaseRecovering, RecoveryProject, RecoveryCopy);
                        Append("ЗАПУСК ВОССТАНОВЛЕНИЯ",
                            "Время: " + Now(),
                            "Сборка: " + BuildVersion(),
                            "Процесс: " + Environment.ProcessId + (waitPid > 0 ? " (ждёт выхода прежнего " + waitPid + ")" : ""),
                            "Перезапуск: " + DescribeRestartKind(argId, phase),
                            "Проект: " + (RecoveryProject ?? "—") + (RecoveryCopy != null ? " (копия «recovery»: " + RecoveryCopy + ")" : ""),
                            "Кэш конвейеров: старый файл НЕ читается в этом запуске",
                            "Очередь превью: отложена до первого удачного кадра");
                        break;
                    case StartupKind.AbortedRecovery:
                        PreviousRecoveryAborted = true; // только пометка сеанса
                        AttemptId = st.Id;
                        ReportPath = st.Report ?? DefaultReportPath(st.Id);
                        RecoveryProject = st.Project;
                        WriteState(st.Id, PhaseFailed, st.Project, st.Copy);
                        Append("ВОССТАНОВЛЕНИЕ НЕ ЗАВЕРШИЛОСЬ",
                            "Время: " + Now(),
                            "Запуск восстановления оборвался без итога (процесс снят или упал). Проект само не открывается.");
                        // The attempt is closed straight away: later Note and NotePreviewQueue
                        // calls write nothing, and a new loss starts a fresh id.
                        AttemptId = null;
                        ReportPath = null;
                        break;
                }
                return waitPid;
            }
        }

        /// <summary>Наименование перезапуска для отчёта: автоматический по аргументу, иначе вручную («вручную» уточняется фазой).</summary>
        public static string DescribeRestartKind(string argId, string phase)
        {
            if (!string.IsNullOrEmpty(argId)) return "автоматический";
            if (phase == PhaseRestarting) return "вручную (автоматический перезапуск не дошёл до старта)";
            return "вручную (прошлый сеанс закрыт без перезапуска)";
        }

        /// <summary>Итог разбора аргументов и состояния при входе в запуск.</summary>
        [DoNotObfuscateType]
        public enum StartupKind
        {
            Normal,

            /// <summary>Запуск восстановления: состояние пишется как recovering с id.</summary>
            Recovery,

            /// <summary>Прошлый запуск восстановления оборвался: состояние failed, проект не открывается.</summary>
            AbortedRecovery
        }

        /// <summary>Решение при входе в запуск (чистая функция). argId — из аргумента запуска, stateId и phase — из файла состояния.
        /// С аргументом: совпадение с состоянием в фазе recovering — оборванное восстановление, в фазах recovered/failed —
        /// обычный запуск, иначе — восстановление. Без аргумента: lost/restarting — восстановление, recovering — оборванное.</summary>
        public static StartupKind DecideStartup(string argId, string stateId, string phase)
        {
            if (!string.IsNullOrEmpty(argId))
            {
                // The same id in phase lost or restarting means the restart was never confirmed in
                // the state, so this run is still the recovery.
                if (string.Equals(argId, stateId, StringComparison.Ordinal) && phase != PhaseRestarting && phase != PhaseLost)
                    return phase == PhaseRecovering ? StartupKind.AbortedRecovery : StartupKind.Normal;
                return StartupKind.Recovery; // новый id или перезапуск ещё не начат
            }
            if (string.IsNullOrEmpty(stateId)) return StartupKind.Normal;
            // Without an argument the user started the app by hand after a loss, and this run
            // becomes the recovery.
            if (phase == PhaseLost || phase == PhaseRestarting) return StartupKind.Recovery; // ручной запуск после потери
            if (phase == PhaseRecovering) return StartupKind.AbortedRecovery;
            return StartupKind.Normal; // recovered/failed — попытка уже завершена
        }

        /// <summary>Ждать выхода процесса pid (до timeout). Процесса нет — уже вышел; иная ошибка или не завершился — false.</summary>
        public static bool WaitForProcessExit(int pid, TimeSpan timeout)
        {
            // An invalid pid or our own pid is never waited on, so a restart cannot block on
            // itself.
            if (pid <= 0 || pid == Environment.ProcessId) return true;
            try
            {
                using (Process p = Process.GetProcessById(pid))
                    return p.WaitForExit((int)timeout.TotalMilliseconds);
            }
            catch (ArgumentException) { return true; } // PID already exited
            catch (Exception) { return false; }
        }

        /// <summary>Зафиксировать потерю устройства: первая — состояние и отчёт попытки (свежая попытка всегда новый id); повторная — отчёт и сигнатура, без перезапуска.</summary>
        public static GpuLossOutcome NoteDeviceLost(string where, IReadOnlyList<string> details)
        {
            lock (Gate)
            {
                if (_lossNoted)
                {
                    _repeatDetections++;
                    // At most 20 repeat lines go into the report, so a loss reported every frame
                    // cannot flood the file.
                    if (_repeatDetections <= 20)
                        Append(null, "Повторное обнаружение потери в этом сеансе #" + _repeatDetections + ": " + where + " (" + Now() + ")");
                    // Later detections return the outcome of the first one, so callers never start
                    // a second restart.
                    return Outcome;
                }
                _lossNoted = true;
                // A loss inside the recovery run ends the attempt as failed. There is no second
                // automatic restart.
                if (IsRecoveryStart)
                {
                    Outcome = GpuLossOutcome.RepeatedAfterRecovery;
                    List<string> lines = new List<string>
                    {
                        "Время: " + Now(),
                        "ПОВТОРНАЯ ПОТЕРЯ УСТРОЙСТВА в запуске восстановления — автоматического перезапуска нет.",
                        "Первый удачный кадр до потери: " + (FirstGoodFrameSeen ? "был" : "не было"),
                        "Кэш конвейеров в этом запуске не читался — потеря повторилась без него"
                    };
                    lines.AddRange(details ?? Array.Empty<string>());
                    Append("ПОВТОРНАЯ ПОТЕРЯ GPU", lines.ToArray());
                    WriteState(AttemptId, PhaseFailed, RecoveryProject, RecoveryCopy);
                }
                else
                {
                    Outcome = GpuLossOutcome.FirstLoss;
                    // Первая потеря всегда начинает новую попытку с новым id.
                    AttemptId = NewId();
                    ReportPath = DefaultReportPath(AttemptId);
                    List<string> lines = new List<string>
                    {
                        "ID попытки: " + AttemptId,
                        "Время: " + Now(),
                        "Сборка: " + BuildVersion(),
                        "Процесс: " + Environment.ProcessId
                    };
                    lines.AddRange(details ?? Array.Empty<string>());
                    Append("ПОТЕРЯ УСТРОЙСТВА VULKAN", lines.ToArray());
                    // The project and copy stay null until TryBeginRestart fills them in.
                    WriteState(AttemptId, PhaseLost, null, null);
                }
                return Outcome;
            }
        }

        /// <summary>
        /// Отметить начало перезапуска: только один раз и только после первой потери (иначе false).
        /// Состояние: {id, phase=restarting, project, copy}; в отчёт — как выполняется перезапуск, проект и копия.
        /// </summary>
        public static bool TryBeginRestart(string project, string copy, string how)
        {
            lock (Gate)
            {
                // Only the first loss of a normal run may restart, and only once per process.
                if (_restartBegun || Outcome != GpuLossOutcome.FirstLoss || AttemptId == null) return false;
                _restartBegun = true;
                RecoveryProject = project;
                RecoveryCopy = copy;
                WriteState(AttemptId, PhaseRestarting, project, copy);
                Append("ПЕРЕЗАПУСК",
                    "Время: " + Now(),
                    "Как: " + how,
                    "Проект: " + (project ?? "— (без проекта)"),
                    "Копия «recovery»: " + (copy ?? "—"));
                return true;
            }
        }

        /// <summary>Строка в отчёт текущей попытки. Без попытки ничего не пишется.</summary>
        public static void Note(string line)
        {
            lock (Gate)
            {
                if (AttemptId == null) return;
                Append(null, Now() + " " + line);
            }
        }

        /// <summary>
        /// Первый удачный кадр (вызов идемпотентен, после потери не учитывается). В запуске восстановления пишет
        /// подтверждение в отчёт и состояние recovered.
        /// </summary>
        public static void NoteFirstGoodFrame(string details)
        {
            lock (Gate)
            {
                // A frame after a loss in this run is not counted as success, so a failed phase is
                // never overwritten with recovered.
                if (FirstGoodFrameSeen || _lossNoted) return;
                FirstGoodFrameSeen = true;
                if (!IsRecoveryStart || AttemptId == null) return;
                Append("ПЕРВЫЙ УДАЧНЫЙ КАДР — восстановление подтверждено",
                        "Время: " + Now(), details, "Очередь превью: возвращена в обычный режим");
                WriteState(AttemptId, PhaseRecovered, RecoveryProject, RecoveryCopy);
            }
        }

        /// <summary>Запись о пуске очереди превью — один раз и только в запуске восстановления.</summary>
        public static void NotePreviewQueue(string result)
        {
            lock (Gate)
            {
                if (!IsRecoveryStart || AttemptId == null || _previewQueueNoted) return;
                _previewQueueNoted = true;
                Append(null, Now() + " Очередь превью: " + result);
            }
        }

        /// <summary>Аргументы запуска процесса приложения: файл, --gpu-recovery=, --gpu-recovery-wait-pid=, --no-project.</summary>
        public static string BuildRestartArguments(string file, string id, int waitPid, bool noProject)
        {
            StringBuilder sb = new StringBuilder();
            // The file is quoted because paths may contain spaces.
            if (!string.IsNullOrEmpty(file)) sb.Append('"').Append(file).Append("\" ");
            if (!string.IsNullOrEmpty(id)) sb.Append(RecoveryArg).Append(id).Append(' ');
            if (waitPid > 0) sb.Append(WaitPidArg).Append(waitPid).Append(' ');
            if (noProject) sb.Append(NoProjectArg);
            return sb.ToString().Trim();
        }

        public static bool HasNoProjectArg(string[] args)
        {
            string[] a = args ?? Array.Empty<string>();
            for (int i = 0; i < a.Length; i++)
                if (string.Equals(a[i], NoProjectArg, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static State ReadState()
        {
            try
            {
                // A missing, unreadable or malformed file gives null, which DecideStartup treats
                // as a normal start.
                if (!File.Exists(StatePath)) return null;
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(StatePath)))
                {
                    JsonElement r = doc.RootElement;
                    return new State
                    {
                        Id = Str(r, IdKey),
                        Phase = Str(r, PhaseKey),
                        Project = Str(r, ProjectKey),
                        Copy = Str(r, CopyKey),
                        Report = Str(r, ReportKey)
                    };
                }
            }
            catch (Exception) { return null; }
        }

        private static void WriteState(string id, string phase, string project, string copy)
        {
            try
            {
                JsonObject o = new JsonObject
                {
                    [IdKey] = id,
                    [PhaseKey] = phase,
                    [ProjectKey] = project,
                    [CopyKey] = copy,
                    [TimeKey] = DateTime.Now.ToString("o"),
                    [ReportKey] = ReportPath,
                    [LogsKey] = LogsFolder
                };
                Directory.CreateDirectory(Folder);
                // The state is written to a temporary file and then moved over the old one, so a
                // reader never sees a half-written file.
                string tmp = StatePath + ".tmp";
                File.WriteAllText(tmp, o.ToJsonString());
                File.Move(tmp, StatePath, true);
            }
            catch (Exception) { }
        }

        private static string DefaultReportPath(string id)
        {
            // Reports go into the logs folder once it is set, and into the state folder before
            // that.
            return Path.Combine(!string.IsNullOrEmpty(LogsFolder) ? LogsFolder : Folder, "gpu-loss-" + id + ".txt");
        }

        /// <summary>Дописать строки в отчёт попытки: непустой title — отдельная строка-шапка секции + пустая строка перед ней.</summary>
        private static void Append(string title, params string[] lines)
        {
            string report = ReportPath;
            // Nothing is written without a report path, which exists only during an attempt.
            if (string.IsNullOrEmpty(report)) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                if (title != null)
                {
                    sb.AppendLine();
                    sb.Append("=== ").Append(title).Append(" — ID ").Append(AttemptId).AppendLine(" ===");
                }
                foreach (string l in lines)
                    if (l != null) sb.AppendLine(l);
                Directory.CreateDirectory(Path.GetDirectoryName(report));
                File.AppendAllText(report, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Id to the second plus the pid, for example 20240101-120000-4321, so two processes losing
        /// the device in the same second still get distinct ids.
        /// </summary>
        private static string NewId() => DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Environment.ProcessId;

        private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        private static string BuildVersion()
        {
            try
            {
                string p = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(p) && File.Exists(p)) return FileVersionInfo.GetVersionInfo(p).FileVersion ?? "?";
            }
            catch (Exception) { }
            return "?";
        }

        /// <summary>Тестовый сброс состояний попытки; файл состояния не трогает — тест задаёт временную папку через FolderOverride.</summary>
        internal static void ResetForTests()
        {
            lock (Gate)
            {
                AttemptId = null;
                IsRecoveryStart = false;
                PreviousRecoveryAborted = false;
                FirstGoodFrameSeen = false;
                Outcome = GpuLossOutcome.None;
                ReportPath = null;
                RecoveryProject = null;
                RecoveryCopy = null;
                _lossNoted = false;
                _repeatDetections = 0;
                _restartBegun = false;
                _previewQueueNoted = false;
            }
        }

        private static string Str(JsonElement r, string name)
        {
            return r.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
    }
}

using System;

namespace TorveRia.Common
{
    /// <summary>
    /// Запись одного переименования в историю команд: <see cref="ValueChangeCommand"/>
    /// «rename» с именами «до»/«после», применяемыми через установщик имени цели.
    /// </summary>
    public static class RenameHistory
    {
        /// <summary> Видимый шаг истории. </summary>
        public const string StepName = "rename";

        /// <summary>
        /// Исполнить изменение имени и записать переименование шагом истории.
        /// <para><paramref name="apply"/> исполняется первым. Если при этом в историю
        /// <paramref name="manager"/> (по умолчанию — общую) уже была записана команда,
        /// отдельная запись не создаётся. «Новое» имя затем снимается через
        /// <paramref name="read"/>.</para>
        /// </summary>
        /// <param name="oldName">
        /// Имя «до» — фиксируется вызывающей стороной ДО редактирования.
        /// </param>
        public static void Commit(string oldName, Action apply, Func<string> read, Action<string> write, CommandsManager manager = null)
        {
            if (manager == null)
                manager = GlobalCommands.CommandsManager;
            // The stamp changes when apply records a command of its own, and then a second rename
            // entry would duplicate it.
            var stamp = manager.RecordStamp;
            apply();
            if (manager.RecordStamp != stamp) return;
            // The new name is read after apply, so the record holds what the target actually
            // accepted, not the requested name.
            Record(oldName, read(), write, manager);
        }

        /// <summary>
        /// Записать переименование: <paramref name="write"/> — установщик имени цели.
        /// Запись идёт в <paramref name="manager"/>, а без него — в общую историю.
        /// Не записывается: no-op (<paramref name="oldName"/> == <paramref name="newName"/>)
        /// и сбой самой истории (проглатывается).
        /// </summary>
        public static void Record(string oldName, string newName, Action<string> write, CommandsManager manager = null)
        {
            if (write == null) return;

            // Неизменённое имя запись не создаёт.
            if (string.Equals(oldName ?? string.Empty, newName ?? string.Empty, System.StringComparison.Ordinal))
                return;

            try
            {
                // The command is only added to the history here and is not executed; apply or the
                // caller has already changed the name.
                var command = new ValueChangeCommand(
                    v => write(v as string),
                    oldName,
                    newName,
                    StepName);
                (manager ?? GlobalCommands.CommandsManager).AddCommand(command);
            }
            catch (Exception)
            {
                // Сбой записи истории не мешает переименованию.
            }
        }
    }
}

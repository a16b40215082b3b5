namespace LightStreamSiteImport;

/// <summary>Распределение Universe по контроллеру и порту.</summary>
public sealed class ControllerUniverses
    {
        /// <summary>Объект документа БД.</summary>
        public required SiteController Controller { get; init; }

        /// <summary>Номер консоли.</summary>
        public required int ConsoleNumber { get; init; }

        /// <summary>Стартовый Universe.</summary>
        public required int StartUniverse { get; init; }

        /// <summary>Юниверсов на порт.</summary>
        public required int UniverseCountPerPort { get; init; }
    }


    /// <summary>План Universe по портам.</summary>
    public static class UniversePlanner
    {
        /// <summary>Портов контроллера.</summary>
        public const int PortCount = 32;

        /// <summary>Каналов в одном Universe.</summary>
        public const int ChannelsPerUniverse = 512;

        /// <summary>
        /// <para>Строит план Universe по контроллерам в порядке сети. Юниверсов на порт
        /// U = ⌈макс. занятые каналы порта / 512⌉ (не меньше 1).</para>
        /// <para><see cref="PortLayoutMode.MachineFixed"/>: нумерация своя для каждой консоли.</para>
        /// <para>Остальные режимы: сквозная нумерация, U не больше <see cref="SiteImportConfig.UniversesPerPort"/>.</para>
        /// </summary>
        public static IReadOnlyDictionary<string, ControllerUniverses> Plan(
            IReadOnlyList<TubeAssignment> assignments, NetworkPlan network, SiteImportConfig config)
        {
            // The port count comes from the config, not from PortCount.
            var portCount = config.EffectivePortCount;
            var usedChannels = new Dictionary<(string ControllerId, int Port), int>();
            foreach (var a in assignments)
            {
                var key = (a.Controller.Id, a.Port);
                // Channel counts sum per controller and port across all assigned tubes.
                usedChannels[key] = usedChannels.GetValueOrDefault(key) + config.ChannelsOf(a.Tube.LengthM);
            }

            var plan = new Dictionary<string, ControllerUniverses>();
            var perController = config.PortLayout != PortLayoutMode.MachineFixed;
            var perConsole = new Dictionary<int, int>();
            var sequential = 0;

            foreach (var cn in network.Controllers)
            {
                // Universes per port start at 1, so an empty controller still reserves one
                // universe per port.
                var perPort = 1;
                for (var p = 1; p <= portCount; p++)
                    if (usedChannels.TryGetValue((cn.Controller.Id, p), out var ch))
                        perPort = Math.Max(perPort, (ch + ChannelsPerUniverse - 1) / ChannelsPerUniverse);
                // The ceiling applies only in the renumbering modes; MachineFixed accepts any
                // count.
                if (config.PortLayout != PortLayoutMode.MachineFixed && perPort > config.UniversesPerPort)
                    throw new SitePlanValidationException(
                        $"Контроллер {cn.Controller.Id}: порт требует {perPort} юниверсов при потолке {config.UniversesPerPort}");

                int start;
                // Controllers get consecutive ranges in network order, each of width portCount ×
                // perPort. For example, with 32 ports and 2 universes per port, starts are 0, 64,
                // 128 and so on, counted globally or within each console.
                if (perController)
                {
                    start = sequential;
                    sequential += portCount * perPort;
                }
                else
                {
                    start = perConsole.GetValueOrDefault(cn.ConsoleNumber);
                    perConsole[cn.ConsoleNumber] = start + portCount * perPort;
                }
                plan[cn.Controller.Id] = new ControllerUniverses
                {
                    Controller = cn.Controller, ConsoleNumber = cn.ConsoleNumber,
                    StartUniverse = start, UniverseCountPerPort = perPort,
                };
            }
            return plan;
        }
    }

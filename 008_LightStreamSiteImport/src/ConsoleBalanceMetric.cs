namespace LightStreamSiteImport;

/// <summary>Метрика балансировки нагрузки по консолям.</summary>
public enum ConsoleBalanceMetric
    {
        /// <summary>Занятые порты.</summary>
        ActivePorts,

        /// <summary>Пиксели трубок.</summary>
        Pixels,
    }

    /// <summary>Алгоритм распределения портов по контроллерам.</summary>
    public enum PortLayoutMode
    {
        /// <summary>Порты как в БД, нумерация Universe своя для каждой консоли.</summary>
        FromDatabase,

        /// <summary>Перепаковка портов.</summary>
        Repack,

        /// <summary>Свёртка портов БД.</summary>
        FoldDbPorts,
    }

    /// <summary>Конвенция угла поворота панели.</summary>
    public enum PanelRotationConvention
    {
        /// <summary>Против часовой стрелки.</summary>
        CounterClockwise,

        /// <summary>По часовой стрелке.</summary>
        Clockwise,
    }

    /// <summary>Ориентир высоты трубки.</summary>
    public enum TubeHeightBasis
    {
        /// <summary>Верх трубки.</summary>
        TubeTop,

        /// <summary>Точка выхода троса.</summary>
        CableAnchor,

        /// <summary>Низ трубки.</summary>
        TubeBottom,

        /// <summary>Общее место крепления.</summary>
        CommonAnchor,
    }

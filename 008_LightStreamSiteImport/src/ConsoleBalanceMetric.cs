namespace LightStreamSiteImport;

/// <summary>Метрика балансировки нагрузки по консолям.</summary>
public enum ConsoleBalanceMetric
    {
        /// <summary>Занятые порты.</summary>
        ActivePorts,

        /// <summary>Пиксели трубок.</summary>
        Pixels,

        /// <summary>Каналы DMX трубок.</summary>
        Channels,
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

namespace LightStreamSiteImport;

/// <summary>Раскладка портов: управляет назначением порта и места трубок.</summary>
public enum PortLayoutMode
{
    /// <summary>Машинная раскладка из БД (прежнее поведение).</summary>
    MachineFixed,
    /// <summary>Перепаковка по инженерному виду: контроллеры и порты создаются заново.</summary>
    Repack,
    /// <summary>Укладка в порты машинных контроллеров до ёмкости порта.</summary>
    FoldDbPorts,
}

public sealed class SiteImportConfig
{
    // ==================== Геометрия ====================

    /// <summary>Пикселей на метр длины трубки</summary>
    public int PixelsPerMeter { get; set; } = 12;
    /// <summary>Дополнительные пиксели на трубку</summary>
    public int TipPixels { get; set; } = 1;
    /// <summary>Каналов DMX на пиксель</summary>
    public int ChannelsPerPixel { get; set; } = 4;
    /// <summary>Максимум трубок на порту</summary>
    public int MultiTubesPerPort { get; set; } = 3;
    /// <summary>Портов на конвертер</summary>
    public int PortsPerConverter { get; set; } = 8;
    /// <summary>Юниверсов на порт</summary>
    public int UniversesPerPort { get; set; } = 3;
    /// <summary>Число пультов</summary>
    public int ConsoleCount { get; set; } = 4;
    /// <summary>Коммутаторов на пульт</summary>
    public int SwitchCount { get; set; } = 16;
    /// <summary>Раскладка портов</summary>
    public PortLayoutMode PortLayout { get; set; }

    /// <summary>
    /// With a fixed machine layout the port count is 32 regardless of PortsPerConverter; this value
    /// sizes the universe range checked per console.
    /// </summary>
    public int EffectivePortCount =>
        PortLayout != PortLayoutMode.MachineFixed ? PortsPerConverter : 32;

    // ==================== Атлас ====================

    /// <summary>Ширина атласа, пикс</summary>
    public int AtlasWidth { get; set; } = 4096;

    // ==================== Геометрия 3D (высота) ====================

    /// <summary>Общая отметка отсчёта высоты, м</summary>
    public double AnchorHeightM { get; set; } = 25.35;
    /// <summary>Базис отсчёта высоты трубки</summary>
    public TubeHeightBasis HeightBasis { get; set; } = TubeHeightBasis.TubeBottom;
    /// <summary>CSV-файл с высотами</summary>
    public string HeightsCsvPath { get; set; } = "";

    /// <summary>Файл .lightstream-project.json с зонами ШУ</summary>
    public string ShuCatalogPath { get; set; } = "";

    /// <summary>Единицы сцены на метр</summary>
    public double SceneUnitsPerMeter { get; set; } = 1000.0;
    /// <summary>Размер 3D-пикселя трубки</summary>
    public double TubePixelSize { get; set; } = 51.0;
    /// <summary>Число пикселей трубки по её длине</summary>
    public int PixelsOf(double lengthM) => (int)Math.Round(lengthM * PixelsPerMeter) + TipPixels;

    /// <summary>Каналов DMX по длине трубки</summary>
    public int ChannelsOf(double lengthM) => PixelsOf(lengthM) * ChannelsPerPixel;

    // ==================== Сеть ====================

    /// <summary>Шаблон адреса подсети: {n} — номер ШУ</summary>
    public string SubnetTemplate { get; set; } = "10.{n}.0.0";
    /// <summary>Длина префикса подсети</summary>
    public int SubnetPrefixLength { get; set; } = 23;
    /// <summary>Смещение первого адреса хоста в подсети</summary>
    public int FirstHostOffset { get; set; } = 267;

    /// <summary>Шаблон адреса шлюза: {n} — номер ШУ</summary>
    public string GatewayTemplate { get; set; } = "10.{n}.1.1";

    /// <summary>База VLAN: VLAN = база + номер ШУ</summary>
    public int VlanBase { get; set; } = 100;

    // ==================== FixtureGdtf / маркировка ====================

    public Guid? FixtureGuid { get; set; }
    public string? FixtureDmxModeId { get; set; }

    /// <summary>Метрика распределения по пультам</summary>
    public ConsoleBalanceMetric BalanceMetric { get; set; } = ConsoleBalanceMetric.Channels;

    /// <summary>Соглашение о развороте панели</summary>
    public PanelRotationConvention PanelRotation { get; set; }
}

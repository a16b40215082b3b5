namespace LightStreamSiteImport;

/// <summary>Формулы DMX-адресации трубок.</summary>
public static class AddressMath
{
    /// <summary>Стартовый канал трубки: трубка начинается после суммы каналов всех предыдущих трубок.</summary>
    public static int StartChannel(IEnumerable<double> previousLengthsM, SiteImportConfig config)
    {
        // Channels accumulate from zero; the returned start is 1-based, so with no previous tubes
        // the first tube starts at channel 1.
        var channel = 0;
        foreach (var length in previousLengthsM)
            channel += config.ChannelsOf(length);
        return channel + 1;
    }

    /// <summary>Номер канала → (вселенная от 0, адрес от 1).</summary>
    public static (int Universe, int Address) Locate(int startChannel)
    {
        // Shift to 0-based so that channel 512 stays in universe 0 at address 512, and 513 becomes
        // universe 1, address 1.
        var zero = startChannel - 1;
        return (zero / 512, zero % 512 + 1);
    }
}

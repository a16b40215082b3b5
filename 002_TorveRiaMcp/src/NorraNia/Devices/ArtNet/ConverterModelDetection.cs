using TorveRia.Common.Enums;

namespace NorraNia.Devices.ArtNet
{
    /// <summary>Port counts of the TorveRia converter models: the fixed models have a set number of ports.</summary>
    public static class ConverterModelDetection
    {
        public static bool HasFixedPortCount(TorveRiaConverterModel model) => model != TorveRiaConverterModel.Custom;

        public static int PortCountOf(TorveRiaConverterModel model) => model switch
        {
            TorveRiaConverterModel.Converter2 => 2,
            TorveRiaConverterModel.Converter6 => 6,
            TorveRiaConverterModel.Converter8Lite => 8,
            _ => 1,
        };
    }
}

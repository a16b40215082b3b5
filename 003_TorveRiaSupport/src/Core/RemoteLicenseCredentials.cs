using Prism.Ioc;
using TorveRia.Common.Interfaces;

namespace TorveRia.Support.Core;

/// <summary>
/// Лицензия этой машины, как её видит хаб поддержки: строка лицензии и ключ продукта из снимка
/// лицензии программы (<see cref="ILicenseSnapshotProvider"/>). Без действующей лицензии
/// поддержка с хабом не работает: <see cref="Get"/> отказывает, <see cref="IsActive"/> — false.
/// </summary>
public sealed record RemoteLicenseCredentials(string License, string ProductKey)
{
    /// <summary>Лицензия есть и не истекла.</summary>
    public static bool IsActive(IContainerProvider services) => Active(Snapshot(services));

    /// <summary>Данные лицензии для хаба; без действующей лицензии — исключение.</summary>
    public static RemoteLicenseCredentials Get(IContainerProvider services)
    {
        var snapshot = Snapshot(services);
        if (!Active(snapshot)) throw new InvalidOperationException("Для удалённой поддержки нужна активная лицензия.");
        return new RemoteLicenseCredentials(snapshot!.LicenseString!, snapshot.ProductKey ?? "");
    }

    /// <summary>Снимок лицензии программы; источника лицензии нет — null.</summary>
    internal static LicenseSnapshot? Snapshot(IContainerProvider services)
    {
        try { return services?.Resolve<ILicenseSnapshotProvider>()?.Get(); }
        catch (Exception) { return null; }
    }

    private static bool Active(LicenseSnapshot? snapshot)
        => snapshot is not null
           && !string.IsNullOrWhiteSpace(snapshot.LicenseString)
           && (snapshot.ExpiredOn is null || snapshot.ExpiredOn.Value > DateTime.Now);

    /// <summary>Ключ в логах и отладочном выводе не показывается.</summary>
    public override string ToString() => "RemoteLicenseCredentials { *** }";
}

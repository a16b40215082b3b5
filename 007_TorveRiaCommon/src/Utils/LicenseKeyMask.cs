namespace TorveRia.Common.Utils;

/// <summary>
/// Маска ключа в окне лицензии: всё, кроме последних 4 знаков, — приглушённая часть, последние 4 — видимый хвост.
/// Ключ не длиннее 4 знаков весь идёт в приглушённую часть.
/// </summary>
public static class LicenseKeyMask
{
    public const int VisibleTail = 4;

    /// <summary>Приглушённая голова и видимый хвост. Дефис прямо перед хвостом уходит в хвост.</summary>
    public static (string Dim, string Tail) Split(string key)
    {
        key ??= string.Empty;
        if (key.Length <= VisibleTail)
            return (key, string.Empty);

        var tailStart = key.Length - VisibleTail;
        // For "ABCD-EFGH" the tail becomes "-EFGH" and the dim part "ABCD", so no dash is left
        // dangling at the end of the dim part.
        if (key[tailStart - 1] == '-')
            tailStart--;

        return (key[..tailStart], key[tailStart..]);
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace TorveRia.Common.Utils;

/// <summary>
/// Лицензионное соглашение — поиск файла, текст и правообладатель для подписи «© Имя правообладателя, год».
/// Текст лежит рядом с программой, в папке Legal: EULA_ru.txt и EULA_en.txt.
/// </summary>
public static class LicenseAgreement
{
    public const string FolderName = "Legal";
    public const string RussianFileName = "EULA_ru.txt";
    public const string EnglishFileName = "EULA_en.txt";

    public static string DefaultFolder => Path.Combine(AppContext.BaseDirectory, FolderName);

    /// <summary>Имя файла соглашения под культуру интерфейса: ru — русское, прочие — английское. Не учитывает наличие файла.</summary>
    public static string FileNameFor(CultureInfo? culture)
        => culture is not null && string.Equals(culture.TwoLetterISOLanguageName, "ru", StringComparison.OrdinalIgnoreCase)
            ? RussianFileName
            : EnglishFileName;

    /// <summary>Путь к существующему файлу соглашения под культуру; если своего нет — другой язык из той же папки; null — файлов нет.</summary>
    public static string? FindFor(CultureInfo? culture, string? folder = null)
    {
        folder ??= DefaultFolder;
        var own = Path.Combine(folder, FileNameFor(culture));
        if (File.Exists(own))
            return own;

        // Falls back to the other language in the same folder only; no other folder is searched.
        var other = Path.Combine(folder, FileNameFor(culture) == RussianFileName ? EnglishFileName : RussianFileName);
        return File.Exists(other) ? other : null;
    }

    /// <summary>Строка «Правообладатель:» ищется в первых 200 строках файла.</summary>
    private static readonly string[] RightholderPrefixes = { "Правообладатель:", "Rightholder:", "Right holder:" };

    /// <summary>Правообладатель из строки «Правообладатель: ...» (или «Rightholder: ...») выбранного файла; null — файла нет или строки в начале нет.</summary>
    public static string? ReadRightholder(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        try
        {
            using var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return ParseRightholder(reader);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Правообладатель из первых строк текста соглашения; null — строки «Правообладатель:» в начале нет.</summary>
    public static string? ParseRightholder(TextReader reader)
    {
        string? line;
        int scanned = 0;
        // scanned++ is checked after ReadLine, so a 201st line is read but never examined.
        while ((line = reader.ReadLine()) is not null && scanned++ < 200)
        {
            // A BOM can survive on the first line when the reader is given without encoding
            // detection.
            var trimmed = line.Trim().TrimStart('\uFEFF');
            foreach (var prefix in RightholderPrefixes)
            {
                if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var rightholder = trimmed[prefix.Length..].Trim();
                // The first matching prefix wins even if its value is empty; the scan returns null
                // and does not go on looking.
                return rightholder.Length > 0 ? rightholder : null;
            }
        }

        return null;
    }

    /// <summary>Подпись «© Правообладатель, год»; null — правообладателя нет.</summary>
    public static string? CopyrightLine(string? rightholder, int year)
    {
        var short_ = ShortRightholder(rightholder);
        return short_ is not null ? $"© {short_}, {year}" : null;
    }

    /// <summary>Имя правообладателя — без уточнений в скобках и после запятой; null — пусто.</summary>
    public static string? ShortRightholder(string? rightholder)
    {
        if (string.IsNullOrWhiteSpace(rightholder))
            return null;

        var name = rightholder!;
        for (; ; )
        {
            var open = name.IndexOf('(');
            if (open < 0) break;
            var close = name.IndexOf(')', open);
            // An unclosed '(' drops everything from it onward; each closed pair is removed and the
            // loop repeats until none is left.
            name = close < 0 ? name[..open] : name.Remove(open, close - open + 1);
        }

        var comma = name.IndexOf(',');
        if (comma >= 0)
            name = name[..comma];

        // Collapses the gaps left by removed brackets, e.g. "A  B" becomes "A B".
        name = string.Join(" ", name.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        return name.Length > 0 ? name : null;
    }

    /// <summary>Полный текст файла; null — файла нет или не прочитать.</summary>
    public static string? ReadText(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return null;

        try
        {
            // File.ReadAllText may keep a BOM character in the text, so it is trimmed off.
            return File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}

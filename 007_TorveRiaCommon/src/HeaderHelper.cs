using TorveRia.Common.Interfaces;
using System.Globalization;

namespace TorveRia.Common
{
    public static class HeaderHelper
    {
        #region GetNumber

        /// <summary>
        /// Извлекаем число из заголовков с конца
        /// </summary>
        /// <param name="header"></param>
        /// <returns></returns>
        public static int GetNumber(string header)
        {
            if (!string.IsNullOrEmpty(header))
            {
                bool hasDigits = false;
                int firstDigitPosition = 0;

                // Only a trailing run of digits counts, so "Ch2a" yields -1.
                if (char.IsDigit(header.LastOrDefault()))
                {
                    for (int i = (header.Length - 1); i >= 0; i--)
                    {
                        if (!char.IsDigit(header[i]))
                            break;

                        hasDigits = true;
                        firstDigitPosition = i;
                    }
                }

                if (hasDigits)
                {
                    string number = header.Substring(firstDigitPosition, header.Length - firstDigitPosition);

                    if (!string.IsNullOrEmpty(number))
                    {
                        // "000" trims to empty and returns -1, so an all-zero suffix reads as no
                        // number; "Layer007" gives 7.
                        string trimmed = number.TrimStart('0');

                        if (!string.IsNullOrWhiteSpace(trimmed))
                        {
                            try
                            {
                                return int.Parse(trimmed, CultureInfo.InvariantCulture);
                            }
                            catch
                            {
                                // A digit run too large for int, e.g. twelve nines, returns -1.
                                return -1;
                            }
                        }
                    }
                }
            }

            return -1;
        }
        #endregion

        #region RemoveNumber

        public static string RemoveNumber(string header)
        {
            if (!string.IsNullOrEmpty(header))
            {
                bool hasDigits = false;
                int firstDigitPosition = 0;

                if (char.IsDigit(header.LastOrDefault()))
                {
                    for (int i = (header.Length - 1); i >= 0; i--)
                    {
                        if (!char.IsDigit(header[i]))
                            break;

                        hasDigits = true;
                        firstDigitPosition = i;
                    }
                }

                if (hasDigits)
                {
                    // "Layer007" gives "Layer"; a name made only of digits gives an empty string.
                    return header.Substring(0, firstDigitPosition);
                }
            }

            return header;
        }
        #endregion

        #region SetNumber

        /// <summary>
        /// Добавляет и модифицирует номер в заголовке
        /// </summary>
        /// <param name="header">Заголовок</param>
        /// <param name="number">Номер</param>
        /// <returns>Новый заголовок</returns>
        public static string SetNumber(string header, int number)
        {
            if (number >= 0 && !string.IsNullOrEmpty(header))
                return RemoveNumber(header) + number.ToString("D3", CultureInfo.InvariantCulture);
            return header;
        }
        #endregion

        #region IncNumber

        /// <summary>
        /// Увеличивает номер на 1 у заголовка
        /// </summary>
        /// <param name="header"></param>
        /// <returns></returns>
        public static string IncNumber(string header)
        {
            int num = GetNumber(header);
            if (num >= 0)
                num++;
            else
                num = 1;

            // A header with no usable number becomes number 1, e.g. "Layer" gives "Layer001".
            return SetNumber(header, num);
        }
        #endregion

        #region GetUniqueName

        /// <summary>
        /// Получаем уникальное имя в проекте
        /// </summary>
        public static string GetUniqueName(IEnumerable<INamedObject> namedList, string mpHeader)
        {
            return GetUniqueName(namedList.Select(x => x.Header), mpHeader);
        }

        public static string GetUniqueName(IEnumerable<string> existingHeaders, string mpHeader)
        {
            int num = GetNumber(mpHeader);
            string baseName = RemoveNumber(mpHeader);

            // Находим все заголовки с тем же базовым именем
            List<string> sameNames = existingHeaders
                .Where(h => RemoveNumber(h) == baseName)
                .ToList();

            // Проверяем, есть ли без номера
            bool hasWithoutNumber = sameNames.Contains(baseName);

            // Занятые номера
            List<int> numberedLayers = sameNames
                .Select(h => GetNumber(h))
                .Where(n => n > 0)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            // Случай 1: пытаемся использовать заголовок со счётчиком
            if (num > 0)
            {
                // Проверяем, не занят ли заголовок с таким номером
                if (!sameNames.Contains(mpHeader))
                    return mpHeader;
                else
                {
                    // Если занят, ищем следующий свободный номер
                    int nextNumber = FindNextAvailableIndex(numberedLayers);
                    // FindNextAvailableIndex gives the lowest gap, not max+1: taken {1,3} yields
                    // "X002".
                    return SetNumber(baseName, nextNumber);
                }
            }

            // Случай 2: пытаемся использовать заголовок без счётчика
            else
            {
                // Если заголовок без счётчика свободен
                if (!hasWithoutNumber && numberedLayers.Count == 0)
                {
                    return baseName;
                }

                // Если заголовок без счётчика свободен и есть только один пронумерованный
                if (!hasWithoutNumber && numberedLayers.Count == 1)
                {
                    // With only one numbered sibling and no bare name, the bare name is returned,
                    // e.g. existing "X001" and request "X" gives "X".
                    return baseName;
                }

                // Ищем первый свободный номер начиная с 1
                int nextNumber = FindNextAvailableIndex(numberedLayers);
                return SetNumber(baseName, nextNumber);
            }
        }

        /// <summary>
        /// Имя как есть, без числового суффикса.
        /// Если имя занято, добавляет « N» (начиная с 2) до свободного.
        /// </summary>
        public static string GetUniqueNameLiteral(IEnumerable<string> existingHeaders, string baseName)
        {
            baseName = (baseName ?? string.Empty).Trim();
            // Matching is ordinal and case-sensitive, so "Layer" and "layer" are different names.
            HashSet<string> taken = new(existingHeaders, StringComparer.Ordinal);
            if (!taken.Contains(baseName))
                return baseName;
            for (int n = 2; ; n++)
            {
                string candidate = $"{baseName} {n}";
                if (!taken.Contains(candidate))
                    return candidate;
            }
        }

        /// <summary>
        /// Expects a sorted list of distinct positive numbers; {1,2,4} gives 3, and an empty list
        /// gives 1.
        /// </summary>
        private static int FindNextAvailableIndex(List<int> existingNumbers)
        {
            int nextNumber = 1;

            // Находим первый пропущенный номер в последовательности
            foreach (int number in existingNumbers)
            {
                if (number != nextNumber)
                    break;
                nextNumber++;
            }

            return nextNumber;
        }

        public static void SetHeaderIndex(Node node)
        {
            if (node == null) return;

            string h = RemoveNumber(node.Header);
            // Searches the whole tree from the root, including the node itself, so its own number
            // counts toward the maximum.
            Node r = node.Root ?? node;
            int maxIndex = 0;

            foreach (var n in r.Enumerate())
            {
                if (RemoveNumber(n.Header).Equals(h, StringComparison.Ordinal))
                {
                    maxIndex = Math.Max(maxIndex, GetNumber(n.Header));
                }
            }

            // Unlike GetUniqueName this takes max+1, never filling gaps: siblings 1 and 5 give
            // "...006".
            node.Header = SetNumber(h, maxIndex > 0 ? maxIndex + 1 : 1);

            return;
        }
        #endregion

        #region NaturalCompare

        /// <summary>
        /// "Natural" string comparison: numeric runs are compared by numeric value
        /// ("CH02" &lt; "CH03" &lt; "CH10") instead of plain lexicographic order
        /// ("CH10" &lt; "CH02"). Compares char by char, so the tail after the last
        /// number disambiguates -- "Ch04 EMG" vs "Ch04EMG".
        /// </summary>
        public static int NaturalCompare(string? a, string? b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return -1;
            if (b == null) return 1;

            int i = 0;
            int j = 0;

            while (i < a.Length && j < b.Length)
            {
                bool ad = char.IsDigit(a[i]);
                bool bd = char.IsDigit(b[j]);

                if (ad && bd)
                {
                    // numeric run: skip leading zeros; longer digit run = bigger number,
                    // equal-length runs compare lexicographically == numerically
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;

                    // One zero is always kept, so "0" and "000" both have significant length 1.
                    int ai = si, bi = sj;
                    while (ai < i - 1 && a[ai] == '0') ai++;
                    while (bi < j - 1 && b[bi] == '0') bi++;

                    int alen = i - ai;
                    int blen = j - bi;
                    if (alen != blen)
                        return alen - blen;
                    int cmp = string.CompareOrdinal(a, ai, b, bi, alen);
                    if (cmp != 0) return cmp;

                    // Equal values with different zero padding are ordered by total run length, so
                    // "a1" comes before "a01", which keeps the order total.
                    int runA = i - si;
                    int runB = j - sj;
                    if (runA != runB) return runA - runB;
                }
                else
                {
                    char ca = a[i];
                    char cb = b[j];
                    // Comparison is case-insensitive first and case-sensitive only as a tie-break,
                    // so "a" and "A" are never equal.
                    int cmp = char.ToUpperInvariant(ca).CompareTo(char.ToUpperInvariant(cb));
                    if (cmp != 0) return cmp;
                    cmp = ca.CompareTo(cb);
                    if (cmp != 0) return cmp;
                    i++;
                    j++;
                }
            }

            // Whatever is left over decides, so a shorter prefix sorts first: "Ch" comes before
            // "Ch1".
            return a.Length - i - (b.Length - j);
        }
        #endregion

        /// <summary>
        /// Максимальный числовой суффикс среди узлов с тем же именем после снятия номера.
        /// </summary>
        public static int MaxHeaderNumber(Node? root, string header)
        {
            if (root == null)
                return 0;

            string baseName = RemoveNumber(header);
            int max = 0;

            foreach (Node node in root.Enumerate())
            {
                if (!RemoveNumber(node.Header).Equals(baseName, StringComparison.Ordinal))
                    continue;

                int num = GetNumber(node.Header);
                if (num > max)
                    max = num;
            }

            return max;
        }
    }
}

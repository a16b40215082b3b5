/*
 * Turns a device's MAC or IP into a lookup key, decides the device's presence state from polling
 * and last-seen time, and turns that state plus flags into reason codes for a message. KeyOf
 * builds on NormalizeMac, Decide treats an empty key (what KeyOf returns when neither address is
 * usable) as Unlinked, and CountsAsProblem reads the list that Issues produces. All methods are
 * static and keep no shared state.
 */
using TorveRia.Common.Interfaces.Diagnostics;

namespace TorveRia.Support.Diagnostics
{
    // Чистые (без сети и без GUI) правила наблюдаемости устройств.
    public static class DevicePresenceRules
    {
        // MAC: только hex-знаки, верхний регистр, первые 12; меньше 12 — без ключа.
        public static string NormalizeMac(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return string.Empty;
            }
            // Non-hex characters such as ':' or '-' are dropped, so "aa:bb:cc:dd:ee:ff" and
            // "AABBCCDDEEFF" give the same result.
            var chars = new System.Text.StringBuilder(12);
            foreach (var ch in mac)
            {
                if (Uri.IsHexDigit(ch))
                {
                    chars.Append(char.ToUpperInvariant(ch));
                }
            }
            // Example: "aa-bb-cc-dd-ee-ff-01" yields 14 hex digits, trimmed to "AABBCCDDEEFF";
            // "AB:CD" has only 4 and yields "".
            return chars.Length >= 12 ? chars.ToString(0, 12) : string.Empty;
        }

        public static string KeyOf(string mac, string ip)
        {
            var nmac = NormalizeMac(mac);
            if (nmac.Length > 0)
            {
                return "mac:" + nmac;
            }
            return !string.IsNullOrEmpty(ip) && ip != "0.0.0.0" ? "ip:" + ip : string.Empty;
        }

        public static DevicePresence Decide(
            string key,
            bool polled,
            DateTime? lastSeenUtc,
            DateTime nowUtc,
            TimeSpan offlineAfter,
            int polls,
            int settlePolls)
        {
            // The checks run in order: not polled beats everything, then a missing key, then the
            // time test; key must not be null.
            if (!polled)
            {
                return DevicePresence.NotPolled;
            }
            if (key.Length == 0)
            {
                return DevicePresence.Unlinked;
            }
            if (lastSeenUtc == null)
            {
                // Example with settlePolls 3: a device never seen stays Unknown for polls 0–2 and
                // becomes Offline at poll 3.
                return polls < settlePolls ? DevicePresence.Unknown : DevicePresence.Offline;
            }
            // The boundary is inclusive: exactly offlineAfter since last seen is still Online.
            return nowUtc - lastSeenUtc.Value <= offlineAfter ? DevicePresence.Online : DevicePresence.Offline;
        }

        // Коды причин для сообщения. "unlinked" — у устройства нет ключа (ни MAC, ни IP).
        public static IReadOnlyList<string> Issues(
            DevicePresence presence,
            bool sendError,
            bool subnetWarning,
            bool duplicateIp)
        {
            // Codes come out in a fixed order (offline, send-error, unlinked, duplicate-ip,
            // subnet); Online, Unknown and NotPolled add no code of their own.
            var set = new List<string>(3);
            if (presence == DevicePresence.Offline)
            {
                set.Add("offline");
            }
            if (sendError)
            {
                set.Add("send-error");
            }
            if (presence == DevicePresence.Unlinked)
            {
                set.Add("unlinked");
            }
            if (duplicateIp)
            {
                set.Add("duplicate-ip");
            }
            if (subnetWarning)
            {
                set.Add("subnet");
            }
            return set;
        }

        // Запись считается проблемной только если есть причина кроме "subnet".
        public static bool CountsAsProblem(IReadOnlyList<string> issues)
        {
            // Example: an empty list or ["subnet"] gives false; ["subnet", "offline"] gives true.
            foreach (var issue in issues)
            {
                if (issue != "subnet")
                {
                    return true;
                }
            }
            return false;
        }
    }
}

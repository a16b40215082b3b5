/*
 * Recognizes an InvalidOperationException thrown by WPF's Window.VerifyNotClosing. Callers can use
 * it to tell this exception apart from other invalid-operation errors.
 */
using System;
using System.Windows;

namespace TorveRia.Common.Utils
{
    public static class WindowClosingRace
    {
        public const string ThrowingType = "System.Windows.Window";
        public const string ThrowingMethod = "VerifyNotClosing";

        public static bool IsClosingRace(Exception ex)
        {
            if (!(ex is System.InvalidOperationException))
                return false;
            var site = ex.TargetSite;
            return Matches(site?.DeclaringType?.FullName, site?.Name, ex.StackTrace);
        }

        /// <summary>
        /// Matches on the exact throwing type and method name. If those are missing or differ, it
        /// falls back to finding the qualified method name anywhere in the stack trace. Null inputs
        /// simply fail their test.
        /// </summary>
        public static bool Matches(string throwingTypeName, string throwingMethodName, string stackTrace)
        {
            if (string.Equals(throwingTypeName, ThrowingType, StringComparison.Ordinal)
                && string.Equals(throwingMethodName, ThrowingMethod, StringComparison.Ordinal))
                return true;
            return stackTrace?.Contains("System.Windows.Window.VerifyNotClosing", StringComparison.Ordinal) == true;
        }
    }
}

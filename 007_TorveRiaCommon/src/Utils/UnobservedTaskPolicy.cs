/*
 * Treats an exception as fatal when any exception inside it is OutOfMemoryException or
 * AccessViolationException. It unwraps aggregates and follows inner-exception chains to find them.
 */
using System;
using System.Collections.Generic;

namespace TorveRia.Common.Utils
{
    public static class UnobservedTaskPolicy
    {
        public static bool IsFatal(Exception exception)
        {
            foreach (var e in Flatten(exception))
                if (e is System.OutOfMemoryException || e is System.AccessViolationException)
                    return true;
            return false;
        }

        /// <summary>
        /// An AggregateException is flattened and each inner exception is recursed into; the
        /// aggregate itself is not yielded. For other exceptions the InnerException chain is
        /// walked. A null exception yields nothing.
        /// </summary>
        static IEnumerable<Exception> Flatten(Exception exception)
        {
            if (exception == null)
                yield break;
            if (exception is AggregateException aggregate)
            {
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                    foreach (var e in Flatten(inner))
                        yield return e;
                yield break;
            }
            for (Exception e = exception; e != null; e = e.InnerException)
                yield return e;
        }
    }
}

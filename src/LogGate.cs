/*
 * Lets a repeated failure log once: each key passes the first time in its scope. Round keys are
 * forgotten when a round ends (ResetRound); session keys last until the game closes.
 */
using System.Collections.Generic;

namespace MelvoDex
{
    internal enum LogScope { Session, Round }

    internal static class LogGate
    {
        private static readonly HashSet<string> SessionKeys = new HashSet<string>();
        private static readonly HashSet<string> RoundKeys = new HashSet<string>();

        internal static bool Once(string key, LogScope scope)
        {
            lock (SessionKeys)
                return (scope == LogScope.Round ? RoundKeys : SessionKeys).Add(key ?? "");
        }

        internal static void ResetRound()
        {
            lock (SessionKeys) RoundKeys.Clear();
        }
    }
}

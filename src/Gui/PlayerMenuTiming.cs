/*
 * Measures PlayerMenu load times with Stopwatch timestamps converted to milliseconds, e.g.
 * 2,000,000 ticks at a 10 MHz frequency give 200 ms. Step scopes log a debug line per step, and
 * FirstOpen logs the first open once. Both stop after that log until Reset, which
 * PlayerMenuPrewarm.Start calls for each new round.
 */
using System;
using System.Diagnostics;
using static MelvoDex.Plugin;

namespace MelvoDex.Gui
{
    internal static class PlayerMenuTiming
    {
        private static bool _firstOpenLogged;

        internal static void Reset() => _firstOpenLogged = false;
        internal static long Start() => Stopwatch.GetTimestamp();
        internal static double Elapsed(long started)
            => (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
        internal static Scope Step(string name) => new(name);

        internal static void FirstOpen(
            long started, bool prewarmed, double attachMilliseconds)
        {
            if (_firstOpenLogged) return;
            _firstOpenLogged = true;
            CustomLogger?.LogInfo(FormattableString.Invariant(
                $"PlayerMenu first open: {Elapsed(started):F2} ms (prewarmed={(prewarmed ? "true" : "false")}, attach={attachMilliseconds:F2} ms)"));
        }

        internal readonly struct Scope : IDisposable
        {
            private readonly string _name;
            private readonly long _started;

            internal Scope(string name)
            {
                _name = name;
                // A zero timestamp marks a scope opened after the first open, and such a scope
                // logs nothing; Dispose also rechecks the flag, so a step ending after that log
                // stays silent.
                _started = _firstOpenLogged ? 0 : Start();
            }

            public void Dispose()
            {
                if (_started != 0 && !_firstOpenLogged)
                    CustomLogger?.LogDebug(FormattableString.Invariant(
                        $"PlayerMenu step: {_name}, {Elapsed(_started):F2} ms"));
            }
        }
    }
}

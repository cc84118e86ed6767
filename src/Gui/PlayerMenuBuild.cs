/*
 * Runs a list of named build steps one at a time, timing them and counting progress, with an epoch
 * number that turns away stale callers. Begin cancels any earlier run, which bumps the epoch, and
 * returns the new epoch; callers pass it back to Advance or Complete. A step that throws cancels
 * the run, and the error is rethrown wrapped with the step name. Ready is true only after every
 * step of the current, uncancelled run has completed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MelvoDex.Gui
{
    internal readonly struct PlayerMenuBuildStep
    {
        internal readonly string Name;
        internal readonly Action Run;
        /// <summary>
        /// When set, Advance called with background false skips the step, counting it as Completed
        /// but not as Executed.
        /// </summary>
        internal readonly bool BackgroundOnly;

        internal PlayerMenuBuildStep(string name, Action run, bool backgroundOnly = false)
        {
            Name = name;
            Run = run;
            BackgroundOnly = backgroundOnly;
        }
    }

    /// <summary>
    /// Epoch-safe build sequence cursor: callers wait until Ready before interaction.
    /// </summary>
    internal sealed class PlayerMenuBuild
    {
        private IReadOnlyList<PlayerMenuBuildStep> _steps = Array.Empty<PlayerMenuBuildStep>();
        private int _next;
        private bool _running;
        /// <summary>
        /// Starts cancelled so Ready is false before the first Begin.
        /// </summary>
        private bool _cancelled = true;

        internal int Epoch { get; private set; }
        internal int Completed { get; private set; }
        internal int Executed { get; private set; }
        internal double Milliseconds { get; private set; }
        internal bool Ready { get { return !_cancelled && !_running && Completed == _steps.Count; } }

        internal int Begin(IReadOnlyList<PlayerMenuBuildStep> steps)
        {
            Cancel();
            _steps = steps;
            Completed = Executed = _next = 0;
            Milliseconds = 0d;
            _cancelled = false;
            return Epoch;
        }

        internal bool Advance(int epoch, bool background = true)
        {
            // Declines stale epochs, cancelled runs, calls made from inside a running step, and
            // finished sequences.
            if (epoch != Epoch || _cancelled || _running || _next == _steps.Count)
                return false;
            var step = _steps[_next++];
            _running = true;
            var started = Stopwatch.GetTimestamp();
            try
            {
                if (background || !step.BackgroundOnly)
                {
                    step.Run();
                    // The epoch is checked again because a step may call Begin or Cancel itself;
                    // the new run's counters are then left alone.
                    if (epoch == Epoch) Executed++;
                }
                if (epoch == Epoch) Completed++;
            }
            catch (Exception error)
            {
                if (epoch == Epoch) Cancel();
                throw new InvalidOperationException("PlayerMenu step '" + step.Name + "' failed.", error);
            }
            finally
            {
                if (epoch == Epoch)
                {
                    // Converts Stopwatch ticks to milliseconds; 20,000 ticks at a frequency of
                    // 10,000,000 add 2 ms.
                    Milliseconds += (Stopwatch.GetTimestamp() - started) * 1000d / Stopwatch.Frequency;
                    _running = false;
                }
            }
            // A false result ends Complete's loop, including when the step started another epoch.
            return epoch == Epoch && !_cancelled;
        }

        internal void Complete(int epoch, bool background = true)
        {
            // Runs every remaining step until Advance declines; an exception from a step
            // propagates out of this loop.
            while (Advance(epoch, background)) { }
        }

        internal void Cancel()
        {
            Epoch++;
            _cancelled = true;
            _running = false;
            _steps = Array.Empty<PlayerMenuBuildStep>();
        }
    }
}

/*
 * Ties a PlayerMenuBuild to the palette key it was started with. Ensure begins the build once from
 * the step factory, Advance runs it in the background, and CompleteForOpen finishes it in one go;
 * a different palette discards the build first. Any exception from the build discards it, which
 * also runs the release callback, and is then rethrown.
 */
using System;
using System.Collections.Generic;

namespace MelvoDex.Gui
{
    internal sealed class PlayerMenuPreparation
    {
        /// <summary>
        /// Step factory; its argument is true for background preparation and false when
        /// CompleteForOpen starts the build.
        /// </summary>
        private readonly Func<bool, IReadOnlyList<PlayerMenuBuildStep>> _steps;
        private readonly Action _release;
        private bool _started;
        private string _palette;

        internal PlayerMenuBuild Build { get; } = new();
        internal bool Ready => _started && Build.Ready;

        internal PlayerMenuPreparation(
            Func<bool, IReadOnlyList<PlayerMenuBuildStep>> steps, Action release)
        { _steps = steps; _release = release; }

        internal bool ThemeDiffers(string palette) => _started && _palette != palette;

        internal void Ensure(string palette, bool background = true)
        {
            if (ThemeDiffers(palette)) Discard();
            if (_started) return;
            try
            {
                _palette = palette;
                _started = true;
                Build.Begin(_steps(background));
            }
            catch { Discard(); throw; }
        }

        internal bool Advance(int epoch)
        {
            try { return Build.Advance(epoch, true); }
            catch { Discard(); throw; }
        }

        // Open finishes the remaining steps synchronously. Prewarmed is true
        // only when the build was already complete before this call.
        internal bool CompleteForOpen(string palette, out bool prewarmed)
        {
            prewarmed = false;
            Ensure(palette, false);
            bool ready = Ready;
            try { Build.Complete(Build.Epoch, false); }
            catch { Discard(); throw; }
            // Example: a build already complete before the call gives prewarmed true; one finished
            // by this call gives false.
            prewarmed = ready && Ready;
            return Ready;
        }

        /// <summary>
        /// Forget only cancels the build; Discard also releases what was built.
        /// </summary>
        internal void Forget() { _started = false; Build.Cancel(); }
        internal void Discard() { Forget(); _release(); }
    }
}

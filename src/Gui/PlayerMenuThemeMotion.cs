/*
 * Chooses between theme-driven and stock menu motion. A cue duration that is finite and positive
 * means the theme owns the motion; otherwise the stock fade runs. Close is a coroutine, so unbind,
 * teardown and destroy run in that order only after the chosen wait finishes, and stopping it
 * early skips all three.
 */
using System;
using System.Collections;

namespace MelvoDex.Gui
{
    internal static class PlayerMenuThemeMotion
    {
        internal static bool ThemeOwnsMotion(float cueSeconds)
            => float.IsFinite(cueSeconds) && cueSeconds > 0f;

        // The theme owns the intro motion only when its Open cue has a
        // positive length. Reduced motion plays nothing.
        internal static bool PlayIntro(Func<int, float> playCue,
                                       bool reduceMotion = false,
                                       Action stockMotion = null)
        {
            if (reduceMotion) return false;
            stockMotion?.Invoke();
            return ThemeOwnsMotion(playCue(2));
        }

        // Waits for the theme's close cue or the stock fade, then unbinds,
        // tears down and destroys the menu.
        internal static IEnumerator Close(Func<int, float> playCue,
                                          Func<IEnumerator> stockFade,
                                          Func<float, IEnumerator> themeWait,
                                          Action unbind,
                                          Action teardown,
                                          Action destroy,
                                          bool reduceMotion = false,
                                          Action stockMotion = null)
        {
            // Under reduced motion no cue plays and the stock fade supplies the wait; otherwise
            // the stock motion action runs even when the theme's cue wins.
            if (!reduceMotion) stockMotion?.Invoke();
            float cue = reduceMotion ? 0f : playCue(1);
            IEnumerator motion = ThemeOwnsMotion(cue) ? themeWait(cue) : stockFade();
            while (motion.MoveNext()) yield return motion.Current;
            unbind();
            teardown();
            destroy();
        }
    }
}

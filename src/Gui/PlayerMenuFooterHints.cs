/*
 * Builds the one-line key hint text for the menu footer from the current input device, page and
 * focus state. The landing page, pages without targets, and mouse-and-keyboard input all get a
 * short list of select, section, optional wheel scroll and close. Other input gets a move hint and
 * page-specific select and inspector actions, with different wording while focus is in the
 * inspector. Parts are joined with three spaces, and close always comes last.
 */
using System.Collections.Generic;

namespace MelvoDex.Gui
{
    internal readonly struct PlayerMenuFooterState
    {
        internal readonly PlayerMenuInputDevice Device;
        internal readonly PlayerMenuFooterPage Page;
        internal readonly bool Scrolls;
        internal readonly bool HasTargets;
        internal readonly bool FocusedTargetActionable;
        internal readonly bool FocusInInspector;
        internal readonly bool HasInspectorTarget;

        /// <summary>
        /// The defaults describe a page that has targets and an actionable focus, with focus
        /// outside the inspector and no inspector target.
        /// </summary>
        internal PlayerMenuFooterState(PlayerMenuInputDevice device, PlayerMenuFooterPage page,
            bool scrolls = false, bool hasTargets = true, bool focusedTargetActionable = true,
            bool focusInInspector = false, bool hasInspectorTarget = false)
        {
            Device = device;
            Page = page;
            Scrolls = scrolls;
            HasTargets = hasTargets;
            FocusedTargetActionable = focusedTargetActionable;
            FocusInInspector = focusInInspector;
            HasInspectorTarget = hasInspectorTarget;
        }
    }

    internal static class PlayerMenuFooterHints
    {
        private const string Separator = "   ";

        /// <summary>
        /// Uses the default key labels.
        /// </summary>
        internal static string Compose(in PlayerMenuFooterState state)
        {
            return Compose(in state, in PlayerMenuKeyLabels.Default);
        }

        internal static string Compose(in PlayerMenuFooterState state, in PlayerMenuKeyLabels keys)
        {
            var parts = new List<string>(6);
            string sections = "[" + keys.SectionPair + "] SECTION";
            string close = "[" + keys.CloseKey + "] CLOSE";
            // With no targets, even a normal page shows the landing hint; mouse and keyboard with
            // scrolling gives "[LMB] SELECT   [Q/E] SECTION   [WHEEL] SCROLL   [ESC] CLOSE".
            if (state.Page == PlayerMenuFooterPage.Landing || !state.HasTargets)
            {
                if (state.Device == PlayerMenuInputDevice.MouseKeyboard)
                    parts.Add("[LMB] SELECT");
                parts.Add(sections);
                if (state.Device == PlayerMenuInputDevice.MouseKeyboard && state.Scrolls)
                    parts.Add("[WHEEL] SCROLL");
                parts.Add(close);
                return string.Join(Separator, parts);
            }

            // On a content page, mouse and keyboard get the same parts as the landing branch, with
            // no move hint.
            if (state.Device == PlayerMenuInputDevice.MouseKeyboard)
            {
                parts.Add("[LMB] SELECT");
                parts.Add(sections);
                if (state.Scrolls) parts.Add("[WHEEL] SCROLL");
                parts.Add(close);
                return string.Join(Separator, parts);
            }

            // Perks and Upgrades use purchase wording, and EmployeeFile and Emotes show only up
            // and down movement.
            bool actionLabel = state.Page == PlayerMenuFooterPage.Perks ||
                state.Page == PlayerMenuFooterPage.Upgrades;
            bool vertical = state.Page == PlayerMenuFooterPage.EmployeeFile ||
                state.Page == PlayerMenuFooterPage.Emotes;
            if (state.FocusInInspector)
            {
                // The employee file keeps its vertical move hint in the inspector; other pages
                // show no movement there.
                if (state.Page == PlayerMenuFooterPage.EmployeeFile)
                {
                    parts.Add("[" + keys.VerticalMove + "] MOVE");
                    parts.Add(sections);
                    if (state.FocusedTargetActionable)
                        parts.Add("[" + keys.SelectKey + "] SELECT");
                    parts.Add("[" + keys.InspectorKey + "] BACK");
                    parts.Add(close);
                    return string.Join(Separator, parts);
                }

                parts.Add(sections);
                // In the inspector the select key reads BUY on Perks and Upgrades and SELECT
                // elsewhere.
                if (state.FocusedTargetActionable) parts.Add("[" + keys.SelectKey + "] " +
                    (actionLabel ? "BUY" : "SELECT"));
                parts.Add("[" + keys.InspectorKey + "] BACK");
                parts.Add(close);
                return string.Join(Separator, parts);
            }

            parts.Add("[" + (vertical ? keys.VerticalMove : keys.FourWayMove) + "] MOVE");
            parts.Add(sections);
            if (actionLabel)
            {
                // Default keys on Upgrades, with an actionable focus and an inspector target, give
                // "[W/A/S/D] MOVE   [Q/E] SECTION   [ENTER] INSPECT   [TAB] ACTION   [ESC] CLOSE".
                if (state.FocusedTargetActionable) parts.Add("[" + keys.SelectKey + "] INSPECT");
                if (state.HasInspectorTarget) parts.Add("[" + keys.InspectorKey + "] ACTION");
            }
            else if (state.Page == PlayerMenuFooterPage.EmployeeFile)
            {
                if (state.FocusedTargetActionable) parts.Add("[" + keys.SelectKey + "] SELECT");
                if (state.HasInspectorTarget) parts.Add("[" + keys.InspectorKey + "] COLLECTION");
            }
            else
            {
                if (state.FocusedTargetActionable) parts.Add("[" + keys.SelectKey + "] SELECT");
                if (state.HasInspectorTarget) parts.Add("[" + keys.InspectorKey + "] DETAILS");
            }
            parts.Add(close);
            return string.Join(Separator, parts);
        }
    }
}

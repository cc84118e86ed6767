/*
 * Keeps a hidden template row and a growing set of clones placed just after it in sibling order,
 * so a caller can ask for N views and get the first N active with the rest hidden. Show creates
 * any missing clones, wraps each through the supplied factory, then toggles activity and refills
 * one shared list that it returns. Clones are never destroyed, so their count only grows. Name
 * renames a clone by index after Show has created it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Gui
{
    /// <summary>Owns renamed clones and one lazy active-prefix window.</summary>
    internal sealed class TemplateList<TView> where TView : PlayerMenuView
    {
        private readonly Transform _template;
        private readonly List<TView> _clones = new();
        private readonly List<TView> _shown = new();

        internal TemplateList(Transform template)
        {
            if (template == null)
                throw new ArgumentNullException("template");
            _template = template;
            // The template is hidden so it never shows as a row itself; only clones appear.
            if (_template.gameObject.activeSelf) _template.gameObject.SetActive(false);
        }

        internal Transform Template { get { return _template; } }

        internal IReadOnlyList<TView> Show(int count, Func<Transform, TView> view)
        {
            if (count < 0) count = 0;
            while (_clones.Count < count)
            {
                // Each new clone goes right after the last clone, or after the template for the
                // first, so clone order matches sibling order; with two clones, the third gets the
                // second's sibling index plus one.
                Transform previous = _clones.Count == 0 ? _template : _clones[_clones.Count - 1].Root.transform;
                var clone = UnityEngine.Object.Instantiate(_template.gameObject, _template.parent, false);
                clone.transform.SetSiblingIndex(previous.GetSiblingIndex() + 1);
                PlayerMenuBinder.Prepare(clone, null);
                _clones.Add(view(clone.transform));
            }

            // The same list instance is returned on every call, so its contents change whenever
            // Show runs again.
            _shown.Clear();
            for (int i = 0; i < _clones.Count; i++)
            {
                var root = _clones[i].Root;
                bool active = i < count;
                if (root.activeSelf != active) root.SetActive(active);
                if (active) _shown.Add(_clones[i]);
            }
            return _shown;
        }

        /// <summary>
        /// index must be below the current clone count; only the list's own range check applies.
        /// </summary>
        internal void Name(int index, string suffix)
        {
            _clones[index].Root.name = _template.name + suffix;
        }
    }
}

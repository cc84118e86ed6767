/*
 * The base of every player menu view: it wraps one element's root and binds its parts by path
 * relative to that root ("." is the root itself). A part that is not there is bound as null and
 * noted in Missing, named by element, template path and part, so PlayerMenuViews can report every
 * gap of a prefab at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Gui
{
    internal abstract class PlayerMenuView
    {
        private readonly List<string> _missing = new List<string>();

        protected PlayerMenuView(Transform root, string element, string templatePath)
        {
            Root = root != null ? root.gameObject : null;
            Resolver = new PlayerMenuViewResolver(root, element, templatePath, _missing);
        }

        internal GameObject Root { get; }

        internal IReadOnlyList<string> Missing => _missing;

        protected PlayerMenuViewResolver Resolver { get; }
    }

    internal sealed class PlayerMenuViewResolver
    {
        private readonly Transform _root;
        private readonly string _element;
        private readonly string _templatePath;
        private readonly List<string> _missing;

        internal PlayerMenuViewResolver(Transform root, string element, string templatePath, List<string> missing)
        {
            _root = root;
            _element = element;
            _templatePath = templatePath;
            _missing = missing;
        }

        internal T Get<T>(string path) where T : Component
        {
            Transform node = Find(path);
            T part = node != null ? node.GetComponent<T>() : null;
            if (part == null) Note(path, typeof(T).Name);
            return part;
        }

        internal GameObject Go(string path)
        {
            Transform node = Find(path);
            if (node == null) Note(path, "GameObject");
            return node != null ? node.gameObject : null;
        }

        internal Transform Node(string path)
        {
            Transform node = Find(path);
            if (node == null) Note(path, "Transform");
            return node;
        }

        private Transform Find(string path) => _root == null ? null : path == "." ? _root : _root.Find(path);

        private void Note(string path, string kind) =>
            _missing.Add(_element + ": " + (_templatePath ?? string.Empty) + (path == "." ? "(root)" : path) + " (" + kind + ") is missing");
    }
}

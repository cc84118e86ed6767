/*
 * Finds an optional mod's type by trying its candidate names in order. The first lookup's answer,
 * found or not, is kept until Reset; a lookup that throws counts as not found.
 */
using System;

namespace MelvoDex.UITheme
{
    internal sealed class OptionalTypeResolver
    {
        private readonly string[] _names;
        private readonly Func<string, Type> _resolve;
        private bool _resolved;
        private Type _type;

        internal OptionalTypeResolver(string[] names, Func<string, Type> resolve)
        {
            _names = names ?? new string[0];
            _resolve = resolve;
        }

        internal Type Resolve()
        {
            if (_resolved) return _type;
            _resolved = true;
            foreach (string name in _names)
            {
                try { _type = _resolve?.Invoke(name); }
                catch (Exception) { _type = null; }
                if (_type != null) break;
            }
            return _type;
        }

        internal void Reset()
        {
            _resolved = false;
            _type = null;
        }
    }
}

/*
 * Rents whole card instances built from a bundle prefab and keeps returned ones parked, inactive,
 * under a hidden holder below the shell root, so later rents reuse them before creating new ones.
 * Rent pops the parked stack first and only falls back to instantiation, counting each new
 * instance in Created. ReturnUnder parks only the items whose current parent is the given
 * container, while ReturnAll parks every rented item. Entries whose root was destroyed are dropped
 * on both paths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelvoDex.Gui
{
    /// <summary>Rents full card instances per container, with a parked reserve.</summary>
    internal sealed class PlayerMenuPool<TView> where TView : PlayerMenuView
    {
        internal const string HolderName = "PoolHolder";

        private readonly string _address;
        private readonly Func<Transform, TView> _view;
        private readonly Transform _holder;
        private readonly List<TView> _rented = new();
        private readonly Stack<TView> _parked = new();

        internal PlayerMenuPool(string address, Transform shellRoot, Func<Transform, TView> view)
        {
            if (shellRoot == null) throw new ArgumentNullException("shellRoot");
            _address = address ?? throw new ArgumentNullException("address");
            _view = view ?? throw new ArgumentNullException("view");
            // An existing holder with this name is reused, so pools on the same shell share one
            // holder.
            _holder = ResolveHolder(shellRoot);
        }

        internal int Created { get; private set; }
        internal int Rented { get { return _rented.Count; } }

        internal TView Rent(Transform parent)
        {
            // Parked items whose GameObject was destroyed are discarded; the loop stops at the
            // first live one.
            while (_parked.Count > 0)
            {
                var parked = _parked.Pop();
                if (parked.Root == null) continue;
                // Passing false keeps the card's local layout values instead of its world
                // position.
                parked.Root.transform.SetParent(parent, false);
                parked.Root.SetActive(true);
                _rented.Add(parked);
                return parked;
            }

            var item = PlayerMenuBinder.Instantiate(_address, parent, _view);
            Created++;
            _rented.Add(item);
            return item;
        }

        internal void ReturnUnder(Transform container)
        {
            // Walks backward so that RemoveAt does not shift indices still to be visited.
            for (int i = _rented.Count - 1; i >= 0; i--)
            {
                var item = _rented[i];
                if (item.Root == null)
                {
                    _rented.RemoveAt(i);
                    continue;
                }
                // Items that were moved to some other parent stay rented.
                if (item.Root.transform.parent != container) continue;
                Park(item);
                _rented.RemoveAt(i);
            }
        }

        internal void ReturnAll()
        {
            for (int i = _rented.Count - 1; i >= 0; i--)
            {
                if (_rented[i].Root != null) Park(_rented[i]);
            }
            // Clearing after the loop also drops entries with destroyed roots, which were not
            // parked.
            _rented.Clear();
        }

        private void Park(TView item)
        {
            item.Root.SetActive(false);
            item.Root.transform.SetParent(_holder, false);
            _parked.Push(item);
        }

        private static Transform ResolveHolder(Transform shellRoot)
        {
            var existing = shellRoot.Find(HolderName);
            if (existing != null) return existing;
            // The holder is inactive, so anything parked under it stays hidden.
            var holder = new GameObject(HolderName, typeof(RectTransform));
            holder.SetActive(false);
            holder.transform.SetParent(shellRoot, false);
            return holder.transform;
        }
    }
}

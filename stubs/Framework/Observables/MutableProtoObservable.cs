// Stands in for the maker's observables library: a protobuf state whose map entries can be split off to children.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using Google.Protobuf;

namespace Google.Play.Games.Observables
{
    public class MutableProtoObservable<T> : MutableObservable<T> where T : class, IMessage<T>
    {
        private int _returned;
        // Which split child an entry created from an initial value belongs to: a later split of the
        // same entry takes it over, and the earlier child no longer reads or writes it.
        private readonly Dictionary<object, object> _entryOwners = new();

        public MutableProtoObservable(T initialState, bool logChanges = false) : base(initialState, logChanges)
        {
        }

        private MutableProtoObservable(ObservableCore core, Func<T?> readParent, Action<T?> writeParent,
            bool removeOnNormalReturn, Action<T?> onReturned)
            : base(core, readParent, writeParent, removeOnNormalReturn, onReturned)
        {
        }

        /// <summary>Hands the existing map entry <paramref name="selector"/> (`s => s.Map[key]`) to a child observable.</summary>
        public MutableProtoObservable<TChild> SplitControl<TChild>(Expression<Func<T, TChild>> selector,
            Action<T, TChild?> onControlReturned)
            where TChild : class, IMessage<TChild>
            => SplitControl(selector, null, onControlReturned);

        /// <summary>
        /// Hands the map entry <paramref name="selector"/> (`s => s.Map[key]`) to a child observable; a non-null
        /// <paramref name="initialState"/> first creates (or overwrites) the entry. The child's commits go into the
        /// parent entry; <paramref name="onControlReturned"/> runs once, with the parent's state and the child's
        /// final state, when the child returns control.
        /// </summary>
        public MutableProtoObservable<TChild> SplitControl<TChild>(Expression<Func<T, TChild>> selector,
            TChild? initialState, Action<T, TChild?> onControlReturned)
            where TChild : class, IMessage<TChild>
        {
            ArgumentNullException.ThrowIfNull(onControlReturned);
            (Func<T, IDictionary> map, object key) = ParseMapEntry(selector);
            lock (Core.Sync)
            {
                object? owner = null;
                if (initialState != null)
                {
                    UpdateLocked(state => map(state)[key] = initialState);
                    _entryOwners[key] = owner = new object();
                }
                else if (!map(GetCurrentState()).Contains(key))
                {
                    throw new KeyNotFoundException($"No entry '{key}' to split from {typeof(T).Name}.");
                }
                bool Owns()
                {
                    lock (Core.Sync)
                    {
                        return owner == null || _entryOwners[key] == owner;
                    }
                }
                return new MutableProtoObservable<TChild>(Core,
                    () => Owns() && Current is { } state && map(state) is var entries && entries.Contains(key) ? (TChild?)entries[key] : null,
                    child =>
                    {
                        if (!Owns())
                        {
                            return;
                        }
                        UpdateLocked(state =>
                        {
                            if (child == null)
                            {
                                map(state).Remove(key);
                            }
                            else
                            {
                                map(state)[key] = child;
                            }
                        });
                    },
                    removeOnNormalReturn: initialState != null,
                    final => onControlReturned(GetCurrentState(), final));
            }
        }

        /// <summary>Ends this split as <paramref name="mode"/> says; later mutations are ignored and the streams end.</summary>
        public void ReturnControlToParent(ReturnControlMode mode = ReturnControlMode.Normal)
        {
            if (Interlocked.Exchange(ref _returned, 1) == 0)
            {
                ReturnControl(mode);
            }
        }

        private static (Func<T, IDictionary> Map, object Key) ParseMapEntry<TChild>(Expression<Func<T, TChild>> selector)
        {
            if (selector.Body is MethodCallExpression { Method.Name: "get_Item", Object: { } mapExpression } call
                && call.Arguments.Count == 1)
            {
                var map = Expression.Lambda<Func<T, IDictionary>>(
                    Expression.Convert(mapExpression, typeof(IDictionary)), selector.Parameters).Compile();
                object key = Expression.Lambda<Func<object>>(Expression.Convert(call.Arguments[0], typeof(object))).Compile()();
                return (map, key);
            }
            throw new NotSupportedException($"SplitControl needs a map entry selector such as s => s.Map[key], not {selector}.");
        }
    }
}

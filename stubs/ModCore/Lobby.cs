// Stand-in for the mod framework: lobby rules and the groups that head them in the lobby. The
// framework cannot be had here; a rule lives on this machine only, whatever Shared says.
using System;
using System.Collections.Generic;

namespace MelsaNex.ModCore
{
    // What a group holds, whatever the rule's value type.
    public interface ILobbyRule
    {
        string Id { get; }
        string Title { get; }
        LobbyGroup? Group { get; }
    }

    public sealed class LobbyRule<T> : ILobbyRule
    {
        private readonly Func<bool> _locked;
        private T _fixed;

        internal LobbyRule(string id, string title, string description, T defaultValue, T min, T max, T step,
            Func<bool> locked, bool shared)
        {
            Id = id; Title = title; Description = description;
            Default = defaultValue; Min = min; Max = max; Step = step;
            _locked = locked;
            Shared = shared;
            Live = defaultValue;
        }

        public string Id { get; }
        public string Title { get; }
        public string Description { get; }
        public T Default { get; }
        public T Min { get; }
        public T Max { get; }
        public T Step { get; }
        // Whether the host would send the rule to the other players; kept to be read, nothing is sent here.
        public bool Shared { get; }
        public LobbyGroup? Group { get; private set; }

        // The lobby's current value, which the host may change until the match starts.
        public T Live { get; private set; }

        // During a match the game follows the value the match started with, not later edits.
        public T Value => ModCore.Match.Running ? _fixed : Live;

        public bool Editable => ModCore.Lobby.IsHost && !ModCore.Match.Running && !_locked();

        public event Action<T> Changed;

        public bool TrySet(T value)
        {
            if (!Editable) return false;
            var order = Comparer<T>.Default;
            if (order.Compare(value, Min) < 0) value = Min;
            if (order.Compare(value, Max) > 0) value = Max;
            if (EqualityComparer<T>.Default.Equals(value, Live)) return true;
            Live = value;
            Changed?.Invoke(value);
            ModCore.Lobby.RaiseChanged();
            return true;
        }

        public LobbyRule<T> InGroup(LobbyGroup group)
        {
            // A rule stands under one heading only.
            Group?.Items.Remove(this);
            group.Items.Add(this);
            Group = group;
            return this;
        }

        internal void Fix() => _fixed = Live;
    }

    public sealed class LobbyGroup
    {
        internal readonly List<ILobbyRule> Items = new List<ILobbyRule>();

        internal LobbyGroup(string id, string title, int order) { Id = id; Title = title; Order = order; }

        public string Id { get; }
        public string Title { get; }
        // Where the group stands among the lobby's groups, lowest first.
        public int Order { get; }
        public IReadOnlyList<ILobbyRule> Rules => Items;
    }
}

using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DiceKingdoms.Game;
using MelsaNex.ModCore;
using MelsaNex.ModCore.BuildMenu;
using MelsaNex.UiKit;
using UnityEngine;
using static MelsaNex.UiKit.Ui;

namespace MelsaNex.Casino;

// The casino's wheel. The stake is paid the moment the player spins; the
// wheel turns in the NEXT disasters phase, its result shows in a window
// before that phase's disasters run, and what it brings is appended to the
// occurrence list the game already executes.
internal static partial class Wheel
{
    internal const int SpinAction = 1;

    // What a face gives or does to the player that turned. The face is
    // drawn when the wheel turns in the disasters phase, not when it is spun.
    internal enum Outcome { Nothing, Gold, Each, Robbers, Fire, Jackpot, Catastrophe }

    // What the settings window asks for.
    internal static int Stake => Casino.Stake;
    internal static int Cooldown => Casino.Cooldown;

    // The drawn faces: the wheel is a round of 20 faces, each worth 5
    // percent; the settings window sets how many of them carry an outcome,
    // the rest are nothing. Rebuilt when the percentages change.
    static Outcome[] _faces;
    static string _facesFor;

    internal static Outcome[] Faces
    {
        get
        {
            // The wheel is rebuilt only when one of the four percentages changes.
            string key = $"{Casino.JackpotPercent}|{Casino.WinPercent}|{Casino.BadPercent}|{Casino.CatastrophePercent}";
            if (_faces != null && key == _facesFor) return _faces;
            _facesFor = key;
            // Percentages round down to whole faces: 12 percent gives 2 faces, 10 percent of the
            // wheel.
            return _faces = Build(Casino.JackpotPercent / 5, Casino.WinPercent / 5,
                                   Casino.BadPercent / 5, Casino.CatastrophePercent / 5);
        }
    }

    // counts: how many of the 20 segments carry each outcome (total <= 20)
    static Outcome[] Build(int jackpot, int win, int bad, int catastrophe)
    {
        int[] n = { Math.Max(0, jackpot), Math.Max(0, win), Math.Max(0, bad), Math.Max(0, catastrophe) };
        while (n[0] + n[1] + n[2] + n[3] > 20)
        {
            // when the counts add up to more than the wheel, the most
            // common outcome gives up a face
            int g = 2;
            // Ties go to bad first, then win, catastrophe, jackpot, since only a strictly larger
            // count takes over.
            foreach (int i in new[] { 1, 3, 0 })
                if (n[i] > n[g]) g = i;
            n[g]--;
        }
        int nothing = 20 - n[0] - n[1] - n[2] - n[3];

        List<(double angle, int order, Outcome outcome)> items = new List<(double, int, Outcome)>();
        void Spread(int count, double offset, int order, Func<int, Outcome> what)
        {
            for (int k = 0; k < count; k++)
                items.Add((((k + 0.5) * 20.0 / count + offset) % 20.0, order, what(k)));
        }
        // the extremes start at opposite points of the wheel
        Spread(n[3], 10.0, 0, k => Outcome.Catastrophe);
        Spread(n[0], 0.0, 1, k => Outcome.Jackpot);
        // One win face in three gives every resource: 5 win faces give 2 Each and 3 Gold.
        Spread(n[1], 2.5, 2, k => k % 3 == 1 ? Outcome.Each : Outcome.Gold);
        // Bad faces alternate, robbers first: 3 give 2 robbers and 1 fire.
        Spread(n[2], 1.2, 3, k => k % 2 == 0 ? Outcome.Robbers : Outcome.Fire);
        Spread(nothing, 0.5, 4, _ => Outcome.Nothing);
        // Faces at the same angle keep a fixed order, catastrophe first, so every machine builds
        // the same wheel.
        items.Sort((a, b) => a.angle != b.angle ? a.angle.CompareTo(b.angle) : a.order.CompareTo(b.order));

        Outcome[] faces = new Outcome[20];
        // Exactly 20 items exist because the nothing faces fill the remainder.
        for (int i = 0; i < 20; i++) faces[i] = items[i].outcome;
        return faces;
    }

    // The card's share chips: the percentage of wheel faces that are any
    // of the given outcomes — derived from the drawn wheel, never stored.
    internal static int Percent(params Outcome[] kinds)
    {
        int count = 0;
        foreach (Outcome face in Faces)
            if (Array.IndexOf(kinds, face) >= 0) count++;
        // Integer percentage: 3 faces of 20 give 15.
        return count * 100 / Faces.Length;
    }

    // per-island wheel state, keyed by the IslandGrid pointer. A spin waits
    // in Pending until the next disasters phase; the next spin only works
    // after Cooldown turns.
    sealed class IslandState
    {
        /// <summary>
        /// The low start makes turn - LastSpin large on the first spin, so the cooldown does not
        /// block it.
        /// </summary>
        public int LastSpin = -100;
        public int Pending = -1; // the turn of the spin that waits for the next disasters phase
        public int Face = -1;      // the drawn face, set when the follow-up disasters execute
        public int FaceTurn = -1;  // the turn the face belongs to
    }
    static readonly Dictionary<IntPtr, IslandState> States = new Dictionary<IntPtr, IslandState>();
    internal static event Action<int, Outcome> LocalResult;

    internal static void Install(ModCore.Tools.Patcher patcher)
    {
        ModCore.ModCore.BuildActions.Register(SpinAction, "Casino (spin)", Spin);
        patcher.Patch(typeof(DisastersPhase), "RandomOccurrences", typeof(Wheel), null, nameof(RandomPostfix));
        // the held result window: the game's disasters don't run until it closes
        patcher.Patch(typeof(DisastersPhase), "ExecuteOccurrences", typeof(Wheel),
                      nameof(ExecutePrefix), null);
        // the wheel states don't outlive the match
        ModCore.ModCore.Match.Started += States.Clear;
        // States are keyed by island pointers, so none carries over into another match.
        ModCore.ModCore.Match.Ended += States.Clear;
    }

    static IslandState StateOf(IslandGrid grid)
        => States.TryGetValue(grid.Pointer, out IslandState state) ? state : States[grid.Pointer] = new IslandState();

    /// <summary>
    /// A spin waits for a later turn: spun on turn 4, it is due in the disasters phase of turn 5.
    /// </summary>
    static bool Due(IslandState state, int turn) => state.Pending >= 0 && state.Pending < turn;

    // mixed seed -> face index: the turning, the robber and the added
    // occurrences are all derived from the same seed, so every machine
    // draws the same face.
    internal static int FaceOf(uint seed)
    {
        // The multiplications wrap at 32 bits; the result is a face index from 0 to 19.
        uint m = (seed * 2654435761u) ^ (seed * 2654435761u >> 15);
        m *= 2246822519u;
        return (int)((m ^ (m >> 13)) % (uint)Faces.Length);
    }

    // Pay the stake and mark the island: the wheel turns in the next
    // disasters phase, when the face is drawn.
    static bool Spin(BuildData data, int casinoId)
    {
        if (!Casino.On) { return false; }
        Island island = data.Island;
        IslandGrid grid = island?.grid;
        Statistics stats = island?.statistics;
        GameState gs = data.GameState;
        if (grid == null || stats == null || gs == null || island.Owner == null || island.Owner.IsAI) { return false; }
        if (!CasinoType.IsCasino(grid, casinoId)) { return false; }

        int turn = gs.TurnCounter;
        IslandState state = StateOf(grid);
        // One spin at a time; with Cooldown 3, a spin on turn 4 allows the next on turn 7.
        if (state.Pending >= 0 || turn - state.LastSpin < Cooldown) { return false; }
        if (stats.Storage.stored.gold < Stake) { return false; }

        // The stake is taken only after every check passes.
        stats.RemoveResource(new ResourceAmount { gold = Stake });
        state.LastSpin = turn;
        state.Pending = turn;
        Plugin.L.LogInfo($"turn {turn}: {island.Owner.UserName} spun the wheel ({Stake} gold); it turns in the next disasters phase");
        return true;
    }

    // DisastersPhase.RandomOccurrences: the face of each due wheel decides
    // what is appended to this turn's list.
    public static void RandomPostfix(DisastersPhase __instance,
        ref Il2CppReferenceArray<DisasterOccurrence> __result)
    {
        try
        {
            if (!Casino.On || __result == null || States.Count == 0) { return; }
            GameState gs = __instance.GameState;
            Disasters disasters = __instance.disasters;
            if (gs == null || disasters == null) { return; }
            int turn = gs.TurnCounter;

            List<DisasterOccurrence> extra = new List<DisasterOccurrence>();
            foreach (MatchPlayer mp in ModCore.ModCore.Players.All)
            {
                Player player = mp.Game;
                Island island = mp.Island;
                IslandGrid grid = island?.grid;
                if (player == null || grid == null
                    || !States.TryGetValue(grid.Pointer, out IslandState st) || !Due(st, turn)) { continue; }
                // one wheel, one seed: every machine computes the same
                // face, robber and occurrences
                if (!SeedOf(__result, disasters, player, out uint seed)) { continue; }

                uint n = 1;
                // ExecutePrefix draws the face again from the executed list, so both draws must
                // reach the same face for the window to match the added disasters.
                Outcome face = Faces[FaceOf(seed)];
                switch (face)
                {
                    case Outcome.Jackpot:
                        foreach (Player opponent in Others(player))
                            extra.Add(new DisasterOccurrence(disasters.tsunami, player, opponent, Next(seed, n++)));
                        break;
                    case Outcome.Robbers:
                    {
                        List<Player> others = Others(player);
                        if (others.Count > 0)
                            extra.Add(new DisasterOccurrence(disasters.robbers,
                                others[(int)((seed >> 7) % (uint)others.Count)], player, Next(seed, n++)));
                        break;
                    }
                    case Outcome.Fire:
                        extra.Add(new DisasterOccurrence(disasters.fire, player, player, Next(seed, n++)));
                        break;
                    case Outcome.Catastrophe:
                        extra.Add(new DisasterOccurrence(disasters.tsunami, player, player, Next(seed, n++)));
                        extra.Add(new DisasterOccurrence(disasters.meteorite, player, player, Next(seed, n++)));
                        break;
                }
            }
            if (extra.Count == 0) { return; }

            Il2CppReferenceArray<DisasterOccurrence> merged =
                new Il2CppReferenceArray<DisasterOccurrence>(__result.Length + extra.Count);
            // The game's own occurrences keep their order and the wheel's follow them.
            for (int i = 0; i < __result.Length; i++) { merged[i] = __result[i]; }
            for (int i = 0; i < extra.Count; i++) { merged[__result.Length + i] = extra[i]; }
            __result = merged;
            Plugin.L.LogInfo($"turn {turn}: the wheel added {extra.Count} disaster(s)");
        }
        catch (Exception ex) { Plugin.Once("random", "casino (disasters): " + ex); }
    }

    // a derived seed for each added occurrence
    static uint Next(uint seed, uint k) => seed * 747796405u + k * 2891336453u;

    // not the owner, not defeated, on another team — the other players in the match
    static List<Player> Others(Player owner)
    {
        List<Player> result = new List<Player>();
        foreach (MatchPlayer mp in ModCore.ModCore.Players.All)
        {
            Player candidate = mp.Game;
            if (candidate == null || candidate.Pointer == owner.Pointer
                || candidate.IsDefeated || !Team.Different(candidate, owner)) { continue; }
            result.Add(candidate);
        }
        return result;
    }

    // The face is drawn in the disasters phase, as this turn's occurrences
    // execute. When the local player's wheel stopped, the whole list is
    // held until the player closes the result window.
    static bool _replaying;

    static DisastersPhase _heldPhase;
    static Il2CppReferenceArray<DisasterOccurrence> _heldList;
    static Il2CppSystem.Action _heldEnd;
    // the result window asks for the disasters when it closes: the held
    // batch runs in the phase it was taken from
    internal static void Release()
    {
        DisastersPhase phase = _heldPhase;
        if (phase == null) { return; }
        Il2CppReferenceArray<DisasterOccurrence> occurrences = _heldList;
        Il2CppSystem.Action done = _heldEnd;
        // The held fields clear before the batch runs, so a second Release or a nested call finds
        // nothing to run twice.
        _heldPhase = null; _heldList = null; _heldEnd = null;
        // Once the match has stopped, the held batch is dropped instead of run.
        if (!ModCore.ModCore.Match.Running) { return; }
        _replaying = true;
        try { phase.ExecuteOccurrences(occurrences, done); }
        catch (Exception ex) { Plugin.L.LogError("casino: the held disasters could not run: " + ex); }
        finally { _replaying = false; }
    }

    internal static bool Holding => _heldPhase != null;

    // what the island's card shows: whether a spin is waiting, the turn
    // another spin becomes possible, and the last drawn face
    internal static (bool pending, int cooldownEnd, int face, int faceTurn) StateFor(Island island)
    {
        IslandGrid grid = island?.grid;
        if (grid == null || !States.TryGetValue(grid.Pointer, out IslandState state)) { return (false, 0, -1, -1); }
        // cooldownEnd is the first turn that passes the check in Spin: spin on 4, cooldown 3,
        // gives 7.
        return (state.Pending >= 0, state.LastSpin + Cooldown, state.Face, state.FaceTurn);
    }

    public static bool ExecutePrefix(DisastersPhase __instance,
        Il2CppReferenceArray<DisasterOccurrence> __0, Il2CppSystem.Action __1)
    {
        // A replayed batch passes straight through, so it is neither held again nor used to draw a
        // second face.
        if (_replaying) { return true; }
        int shownFace = -1;
        Outcome shownOutcome = Outcome.Nothing;
        try
        {
            if (!Casino.On || __0 == null || States.Count == 0) { return true; }
            GameState gs = __instance.GameState;
            Disasters disasters = __instance.disasters;
            if (gs == null || disasters == null) { return true; }
            int turn = gs.TurnCounter;

            foreach (MatchPlayer mp in ModCore.ModCore.Players.All)
            {
                Player player = mp.Game;
                Island island = mp.Island;
                IslandGrid grid = island?.grid;
                if (player == null || grid == null
                    || !States.TryGetValue(grid.Pointer, out IslandState st) || !Due(st, turn)) { continue; }
                // Pending clears here rather than in RandomPostfix, which runs first and needs the
                // wheel still due; clearing it also pays Gold or Each only once.
                st.Pending = -1;
                if (SeedOf(__0, disasters, player, out uint seed))
                {
                    int face = FaceOf(seed);
                    Outcome outcome = Faces[face];
                    st.Face = face;
                    st.FaceTurn = turn;
                    Statistics stats = island.statistics;
                    if (outcome == Outcome.Gold) { stats?.AddResource(new ResourceAmount { gold = Casino.WinGold }); }
                    else if (outcome == Outcome.Each)
                    {
                        int bonus = Casino.WinEach;
                        stats?.AddResource(new ResourceAmount { food = bonus, wood = bonus, stone = bonus, gold = bonus, hammer = bonus, military = bonus });
                    }
                    Plugin.L.LogInfo($"turn {turn}: {mp.Name}'s wheel stopped on face {face}: {outcome}");
                    // Only the local player's face is shown and held for.
                    if (mp.IsLocal) { shownFace = face; shownOutcome = outcome; }
                }
            }
        }
        catch (Exception ex) { Plugin.Once("execute", "casino (wheel): " + ex); }

        // With no local face or no listener, the game runs its list unchanged; otherwise it runs
        // later, through Release.
        if (shownFace < 0 || LocalResult == null) { return true; }
        // hold the disasters until the player closes the window
        _heldPhase = __instance;
        _heldList = __0;
        _heldEnd = __1;
        try { LocalResult(shownFace, shownOutcome); }
        catch (Exception ex) { Plugin.Once("show", "casino (wheel window): " + ex); Release(); }
        return false;
    }
}

using System;

using Clash;

/// <summary>
/// Drives the computer side's assaults: picks an enemy hex worth assaulting, marks the adjacent own
/// units that will join, then resolves it. State lives in fields shared between AssaultAI and
/// AssaultOK, so they are meant to be called as a pair.
/// </summary>
public class AIAssault : AIAir
{
    HexCoor _defend = new HexCoor(-1, -1);
    int[] _position = new int[1];
    HexCoor _thex = new HexCoor(-1, -1);

    private const string MsgCanceled = "Assault cancelled";
    private const uint AssaultScratch = 64;

    public AIAssault(FileOpener file_open)
        : base(file_open)
    {
    }

    /////////////////////////////////////////////////////////////////////////
    // AssaultAI
    /////////////////////////////////////////////////////////////////////////
    public bool AssaultAI(out HexCoor defend)
    {
        SideValue other = Misc.OtherSide(Now.CurrentSide());
        // Resumes from wherever _scan stopped on the last call, so each call finds the next
        // candidate rather than restarting the map.
        while (_scan.IsValid())
        {
            if (TopSide(_scan) == other)
                if (TriggerAssault(_scan))
                {
                    // The scan moves past this hex before returning, so the next search resumes
                    // with the following hex.
                    _defend.Set(_scan);
                    defend = _defend;
                    NextScan();

                    return true;
                }
            NextScan();
        }
        // Nothing qualified anywhere: clear marks left on the board and rewind so the next turn
        // rescans the whole map.
        AssaultReset();
        FirstScan();
        defend = new HexCoor(-1, -1);
        return false;
    }

    public String AssaultOK(out HexCoor defend)
    {
        // Odds are checked again here because conditions may have changed since AssaultAI chose
        // the hex. Both failure paths reset and report the same cancel message.
        if (!TriggerAssault())
        {
            AssaultReset();
            defend = new HexCoor(-1, -1);
            return MsgCanceled;
        }
        if (!AssaultPrep())
        {
            AssaultReset();
            defend = new HexCoor(-1, -1);
            return MsgCanceled;
        }
        defend = _defend;
        String message = AssaultResolve();

        // Only refresh the hex if the assault left our side on top of it.
        if (TopSide(_defend) == Now.CurrentSide())
            UpdateAIBoxes(_defend);

        return message;
    }

    /// <summary>
    /// Walks all six neighbours of the defended hex. It stops on the first hex whose travel-mode
    /// change fails, so later neighbours keep their marks.
    /// </summary>
    bool AssaultPrep()
    {
        if (_defend.IsValid())
            for (DirectionValue drn = DirectionValue.UpDir;
                 drn != DirectionValue.NoDir; drn = Direction.Next(drn))
                if (IsHex(drn, _defend, ref _thex))
                    if (!AssaultPrep(_thex))
                        return false;
        return true;
    }

    bool AssaultPrep(HexCoor hex)
    {
        // _position[0] carries the counter's index within the stack; it must advance for every
        // counter, marked or not, so the index stays aligned with Counters(hex).
        _position[0] = 0;
        foreach (Counter counter in Counters(hex))
        {
            if (counter.HasScratch(AssaultScratch))
            {
                if (!TravelModeI(hex, _position, 1))
                    return false;
                // The mark is cleared only after the mode change succeeds; a failing counter keeps
                // it.
                counter.DelScratch(AssaultScratch);
            }
            _position[0]++;
        }
        return true;
    }

    /////////////////////////////////////////////////////////////////////////
    // TriggerAssault
    /////////////////////////////////////////////////////////////////////////

    bool TriggerAssault(HexCoor hex)
    {
        if (!CanDefend(hex))
            return false;
        SideValue side = Now.CurrentSide();

        /////////////////////////////////////////////////////////////////
        // AddToAssault()
        // Starting in a random order go thru neighbors, for each
        //      if it is a valid hex and an own unit is there
        //      and should leave that hex to attack target hex
        //          AddToAssault(from) - mark all units there that
        //          can attack, so they will move
        //      add it's direction to bitset
        /////////////////////////////////////////////////////////////////
        DirectionSet done = new DirectionSet(0);
        // Twelve random draws from six directions, so some neighbours may never be tried on a
        // given call. The order is random only to vary which stacks join first.
        for (int i = 0; i < 12; i++)
        {
            // random() is assumed to lie in [0,1), giving a direction index from 0 to 5.
            DirectionValue drn = Direction.IntToDirection((int)(6 * Misc.random()));
            if (!done.Has(drn))
            {
                if (IsHex(drn, hex, ref _thex))
                {
                    if (TopSide(_thex) == side)
                    {
                        if (ShouldLeave(_thex, hex))
                        {
                            AddToAssault(_thex);
                        }
                    }
                }
            }
            // Recorded even when the hex was skipped, so each direction is considered at most once
            // per call.
            done.Add(drn);
        }
        return TriggerAssault();
    }
    /// <summary>
    /// Mark units (pieces) in hexagon as to assault.
    /// </summary>
    /// <param name="to">hex with the units</param>
    void AddToAssault(HexCoor to)
    {
        // remove scratch flag, then mark units that can attack into hex
        foreach (Counter counter in Counters(to))
        {
            // The old mark is always cleared first, so units that can already attack, and units
            // that still have movement, end up unmarked.
            counter.DelScratch(AssaultScratch);
            if (!CanAttack(to, counter))
                if (!counter.HasFlag(XRubbleHex))
                    if (counter.Movement == 0)
                    {
                        // Tries CanAttack again with XRubbleHex set for a moment and marks the
                        // counter if that lets it attack. The flag is removed again right after,
                        // so the counter's own flags come out unchanged.
                        counter.AddFlag(XRubbleHex);
                        if (CanAttack(to, counter))
                            counter.AddScratch(AssaultScratch);
                        counter.DelFlag(XRubbleHex);
                    }
        }
    }
    bool TriggerAssault()
    {
        double result = AssaultOddsI();
        // The midpoints of the low and high strength estimates. For example, attacker 4 to 8 and
        // defender 2 to 4 gives 6 / 3 = 2.
        double attack =
            (_pdata.AttackerLow() + _pdata.AttackerHigh()) / 2;
        double defense =
            (_pdata.DefenderLow() + _pdata.DefenderHigh()) / 2;
        double odds = attack / defense;

        // Under the older rules, no night assault is made unless the target hex is an objective.
        if (Misc.IsOlder() && !IsDaytime()
            && GetObjective(Defend).Value == 0)
        {
            return false;
        }

        // A result of -1 always triggers, and 0 never does. Other values must reach the estimated
        // odds, or a quarter of them when the defended hex borders a beach.
        if (result == -1 || result >= odds)
            return true;
        if (result == 0)
            return false;

        if (IsBeachDefense() && 4 * result >= odds)
            return true;

        return false;
    }
    bool IsBeachDefense()
    {
        HexCoor hex = Defend;
        if (!hex.IsValid())
            return false;

        /////////////////////////////////////////////////////////////////
        // go thru neighbors of the defense hex, looking for beach
        /////////////////////////////////////////////////////////////////
        for (DirectionValue drn = DirectionValue.UpDir;
             drn != DirectionValue.NoDir; drn = Direction.Next(drn))
        {
            if (IsHex(drn, hex, ref _thex))
            {
                if (Ground(_thex) == (Terrain.XBeachHex))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Decides whether units in "from" should move out to attack "to". Checks run in priority
    /// order: an objective at the target, an objective at home, fortifications at the target,
    /// fortifications at home, then terrain modifiers.
    /// </summary>
    bool ShouldLeave(HexCoor from, HexCoor to)
    {
        Objective objto = GetObjective(to);
        if (objto.Value != 0)
            return true;
        Objective objfrom = GetObjective(from);
        if (objfrom.Value != 0)
            return false;

        if (HasHexFlag(to, XFortifications))
            return true;

        if (HasHexFlag(from, XFortifications))
            return false;

        if (TerrainMod(Ground(from)) == 0)
            return true;
        if (TerrainMod(Ground(to)) == 0)
            return false;

        return true;
    }
}

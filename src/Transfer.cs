/*
 * Converts scheduling and scenario records to space-separated text and back. Objective is the only
 * type here kept purely in memory. Read methods parse their fields in a fixed order through
 * StreamIO and the Date and HexCoor readers, and return false when a checked field fails. Fields
 * read before the failure are kept. Each Write emits the same fields in the same order and returns
 * true. Organization references are stored as integer indices: Write uses Item.Index and Read maps
 * them back through OB.FromIndex. Strategy reads Operation lists, which read Scheduled entries,
 * which end with the Reinforce base fields. A version number decides which later-added fields are
 * expected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Clash;

/// <summary>
/// Holds a date, a probability, one organization Item and a flag word, read and written as one
/// space-separated line.
/// </summary>
public class Release
{
    /// <summary>
    /// Bits combined in _flags and tested with HasFlag. Read also sets XTriggeredRel when the
    /// stored probability is zero or negative.
    /// </summary>
    public const uint XTriggeredRel    = 0x0001;
    public const uint XFixesRel        = 0x0002;

    Date _when;
    int _prob;
    Item _org;
    uint _flags;

    /// <summary>
    /// Starts with probability 100, no organization and no flags. Write reads _org.Index, so Org
    /// must be assigned before writing.
    /// </summary>
    public Release()
    {
        _when = new Date();
        _prob = 100;
        _org = null;
        _flags = 0;
    }

    public Release(Date when, int prob, Item org, uint flags)
    {
        _when = when;
        _prob = prob;
        _org = org;
        _flags = flags;
    }

    public Date When
    {
        get { return _when; }
        set { _when = value; }
    }

    public int Prob
    {
        get { return _prob; }
        set { _prob = value; }
    }

    public Item Org
    {
        get { return _org; }
        set { _org = value; }
    }

    public uint Flags
    {
        get { return _flags; }
        set { _flags = value; }
    }

    /// <summary>
    /// True if any bit of the argument is set. For example, with _flags 0x2, HasFlag(0x3) is true
    /// and HasFlag(0x1) is false.
    /// </summary>
    public bool HasFlag(uint flag)
    {
        return ((_flags & flag) != 0);
    }

    /// <summary>
    /// The field order is date, probability, organization index, and from version 15 a flag word.
    /// The organization must resolve to an item, or the read fails.
    /// </summary>
    public bool Read(System.IO.TextReader istr, OB oob, int version)
    {
        int xref;

        // Flags are cleared first, so files older than version 15 end up with only the bit derived
        // from the probability's sign.
        _flags = 0;
        
        if (!_when.Read(istr) ||
            !StreamIO.Read(istr, out _prob) ||
            !StreamIO.Read(istr, out xref))
        {
            return false;
        }

        // The sign of the stored probability carries the triggered bit. For example, -40 becomes
        // probability 40 with XTriggeredRel set, and 0 sets the bit and stays 0.
        if (_prob <= 0)
        {
            _flags |= XTriggeredRel;
            _prob = -_prob;
        }

        // The explicit flag word replaces _flags wholesale, so in version 15 and later files it
        // overrides the bit just derived from a nonpositive probability.
        if (version >= 15)
        {
            if (!StreamIO.Read(istr, out _flags)) return false;
        }
        
        // An index that resolves to null fails the read, but the date, probability and flags
        // already read remain set.
        _org = oob.FromIndex(xref);

        if (_org == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Produces the layout Read expects for version 15 and later. Flags are always the fourth
    /// field, and the probability is written as stored, without folding XTriggeredRel back into its
    /// sign.
    /// </summary>
    public bool Write(System.IO.TextWriter ostr)
    {
        _when.Write(ostr);
        ostr.Write(' ');

        ostr.Write(_prob);
        ostr.Write(' ');            

        ostr.Write(_org.Index);
        ostr.Write(' ');

        ostr.Write(_flags);
        
        return true;
    }
}

/// <summary>
/// Extends Reinforce with an arrival date and a probability, which precede the base fields in the
/// text form.
/// </summary>
public class Scheduled : Reinforce
{
    Date _arrival;
    int _prob;

    /// <summary>
    /// Unlike Release and Withdraw, the default probability here is 0.
    /// </summary>
    public Scheduled()
    {
        _arrival = new Date();
        _prob = 0;
    }

    public Scheduled(List<Counter> unit_list,
    Date arrival,
    int prob,
    int protect,
    int scatter,
    uint flags,
    HexCoor hex) : base(unit_list, protect, scatter, flags, hex)
    {
        _arrival = arrival;
        _prob = prob;
    }

    public Date Arrival
    {
        get { return _arrival; }
        set { _arrival = value; }
    }

    public int Prob
    {
        get { return _prob; }
        set { _prob = value; }
    }

    /// <summary>
    /// Arrival date and probability are read first, then the Reinforce fields through base.Read
    /// with the same oob and version.
    /// </summary>
    public bool Read(System.IO.TextReader istr, OB oob, int version)
    {
        if (!_arrival.Read(istr)) return false;

        if (!StreamIO.Read(istr, out _prob)) return false;

        if (!base.Read(istr, oob, version))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Mirrors Read: arrival date, probability, then the base fields on the same line.
    /// </summary>
    public bool Write(System.IO.TextWriter ostr)
    {
        _arrival.Write(ostr);
        ostr.Write(' ');

        ostr.Write(_prob);
        ostr.Write(' ');

        base.Write(ostr);
        
        return true;
    }
}

/// <summary>
/// A named list of Scheduled entries. The name takes its own line and the entries follow a count.
/// </summary>
public class Operation : List<Scheduled>
{
    string _name;

    public Operation()
    {
        _name = "";
    }

    public Operation(string name)
    {
        _name = name;
    }

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    /// <summary>
    /// Clearing first makes a re-read replace the contents. A count of 0 yields an empty list and
    /// returns true. A failed entry stops the read with the earlier entries already added. ReadLine
    /// returns null at end of input, and that null becomes the name.
    /// </summary>
    public bool Read(System.IO.TextReader istr, OB oob, int version)
    {
        int i, num;

        Clear();

        _name = istr.ReadLine();

        if (!StreamIO.Read(istr, out num)) return false;

        for (i = 0; i < num; ++i)
        {
            Scheduled sched = new Scheduled();

            if (!sched.Read(istr, oob, version))
            {
                return false;
            }

            Add(sched);
        }

        return true;
    }

    /// <summary>
    /// Writes the name line, a four-space-indented count, then each entry on a new line. No newline
    /// follows the last entry, which is why Strategy.Read skips to the end of a line before each
    /// operation.
    /// </summary>
    public bool Write(System.IO.TextWriter ostr)
    {
        ostr.WriteLine(_name);
        ostr.Write("    ");

        ostr.Write(Count);

        foreach (Scheduled sched in this)
        {
            ostr.WriteLine();
            sched.Write(ostr);
        }

        return true;
    }
}

/// <summary>
/// Groups a list of Operation entries under a name, a side and a decision date.
/// </summary>
public class Strategy
{
    string _name;
    SideValue _side;
    Date _decision;
    List<Operation> _options;

    public Strategy()
    {
        _name = "";
        _side = SideValue.XNoSide;
        _decision = new Date();
        _options = new List<Operation>();
    }

    public Strategy(string name, SideValue side, Date decision)
    {
        _name = name;
        _side = side;
        _decision = decision;

        _options = new List<Operation>();
    }

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public SideValue Side
    {
        get { return _side; }
        set { _side = value; }
    }

    public Date Decision
    {
        get { return _decision; }
        set { _decision = value; }
    }

    public List<Operation> Options
    {
        get { return _options; }
        set { _options = value; }
    }

    /// <summary>
    /// Reads the name line, the side as an integer, the decision date, a count, and then that many
    /// operations.
    /// </summary>
    public bool Read(System.IO.TextReader istr, OB oob, int version)
    {
        int num;
        int chr;

        _options.Clear();

        // Only ' ' characters before the name are dropped. Tabs or a newline would end up in or as
        // the name.
        while (istr.Peek() == ' ')
        {
            istr.Read();
        }

        _name = istr.ReadLine();

        int s;
        
        if (!StreamIO.Read(istr, out s)) return false;

        _side = (SideValue)s;
        
        _decision.Read(istr);

        if (!StreamIO.Read(istr, out num)) return false;
        
        for (int i = 0; i < num; ++i)
        {
            Operation op = new Operation();
            // Discards the rest of the current line, either the count line or the previous
            // operation's last entry line, so Operation.Read's ReadLine lands on the operation
            // name.
            while ((chr = istr.Read()) != '\n' && chr != -1)
            {
            }
            if (!op.Read(istr, oob, version))
            {
                return false;
            }
            _options.Add(op);
        }

        return true;
    }

    /// <summary>
    /// Layout: name line, then side and decision date on the next line, then the indented count.
    /// Each operation starts on a new line, matching what Read skips.
    /// </summary>
    public bool Write(System.IO.TextWriter ostr)
    {
        ostr.WriteLine(_name);
        
        ostr.Write((int)_side);
        ostr.Write(' ');

        _decision.Write(ostr);
        ostr.WriteLine();

        ostr.Write("    ");
        
        ostr.Write(_options.Count);

        foreach (Operation op in _options)
        {
            ostr.WriteLine();
            op.Write(ostr);
        }

        return true;
    }
}

/// <summary>
/// A value paired with a nation. The side is not stored but computed from the nation by Misc.SideOf
/// on each call.
/// </summary>
public class Objective
{
    int _value;
    NationValue _nation;

    /// <summary>
    /// Delegates to Clear so the default value 0 and XNoNation are set in one place.
    /// </summary>
    public Objective()
    {
        Clear();
    }

    public void Clear()
    {
        _value = 0;
        _nation = NationValue.XNoNation;
    }

    public int Value
    {
        get { return _value; }
        set { _value = value; }
    }

    public NationValue Nation
    {
        get { return _nation; }
        set { _nation = value; }
    }

    public void Set(int value, NationValue nation)
    {
        _value = value;
        _nation = nation;
    }

    public SideValue Side()
    {
        return Misc.SideOf(_nation);
    }
}

/// <summary>
/// Defaults are the Allied side, hex (-1,-1), NoDir, XBuildBridge and turn 1.
/// </summary>
public class AIBridgeCommand
{
    SideValue _side;
    HexCoor _hex;
    DirectionValue _dir;
    AIBridgeValue _command;
    int _turn;

    public AIBridgeCommand()
    {
        _side = SideValue.XAlliedSide;
        _hex = new HexCoor(-1, -1);
        _dir = DirectionValue.NoDir;
        _command = AIBridgeValue.XBuildBridge;
        _turn = 1;
    }

    public SideValue Side
    {
        get { return _side; }
        set { _side = value; }
    }

    public HexCoor Hex
    {
        get { return _hex; }
        set { _hex = value; }
    }

    public DirectionValue Dir
    {
        get { return _dir; }
        set { _dir = value; }
    }

    public AIBridgeValue Command
    {
        get { return _command; }
        set { _command = value; }
    }

    public int Turn
    {
        get { return _turn; }
        set { _turn = value; }
    }

    /// <summary>
    /// Side, direction and command go into locals and are cast only after all five reads succeed. A
    /// failure leaves those three unchanged, though _hex and _turn may already hold new values.
    /// </summary>
    public bool Read(System.IO.TextReader istr)
    {
        int side, dir, command;

        if (!StreamIO.Read(istr, out side)) return false;

        if (!_hex.Read(istr)) return false;

        if (!StreamIO.Read(istr, out dir)) return false;

        if (!StreamIO.Read(istr, out command)) return false;

        if (!StreamIO.Read(istr, out _turn)) return false;

        _side = (SideValue)side;
        _dir = (DirectionValue)dir;
        _command = (AIBridgeValue)command;

        return true;
    }

    /// <summary>
    /// Writes the enums as their integer values, in Read's order, so renumbering those enums
    /// changes what stored text means.
    /// </summary>
    public bool Write(System.IO.TextWriter ostr)
    {
        ostr.Write((int)_side);
        ostr.Write(' ');

        _hex.Write(ostr);
        ostr.Write(' ');

        ostr.Write((int)_dir);
        ostr.Write(' ');

        ostr.Write((int)_command);
        ostr.Write(' ');

        ostr.Write(_turn);

        return true;
    }
}

/// <summary>
/// Strategy and option indices start at -1 and stay there unless set or read from a version 20 or
/// later file.
/// </summary>
public class PreOrder
{
    Item _org;
    HexCoor _dest;
    int _turn;
    int _strategy, _option;
    bool _is_direct;

    public PreOrder()
    {
        _org = null;
        _dest = new HexCoor(-1, -1);
        _turn = 1;
        _strategy = -1;
        _option = -1;
        _is_direct = false;
    }

    public PreOrder(Item org, HexCoor dest, int turn)
    {
        _org = org;
        _dest = dest;
        _turn = turn;
        _strategy = -1;
        _option = -1;
        _is_direct = false;
    }

    public Item Org
    {
        get { return _org; }
        set { _org = value; }
    }

    public HexCoor Dest
    {
        get { return _dest; }
        set { _dest = value; }
    }

    public int Turn
    {
        get { return _turn; }
        set { _turn = value; }
    }

    public int Strategy
    {
        get { return _strategy; }
        set { _strategy = value; }
    }

    public int Option
    {
        get { return _option; }
        set { _option = value; }
    }

    public bool IsDirect
    {
        get { return _is_direct; }
        set { _is_direct = value; }
    }

    /// <summary>
    /// Fields are read in this order: organization index, destination, turn from version 13, and
    /// strategy and option from version 20. The FromIndex result is stored without a null check.
    /// </summary>
    public bool Read(System.IO.TextReader istr, OB oob, int version)
    {
        int oid;

        if (!StreamIO.Read(istr, out oid)) return false;

        _org = oob.FromIndex(oid);

        if (!_dest.Read(istr))
        {
            return false;
        }

        // In older files the turn keeps its prior value, which is 1 on a default-constructed
        // object.
        if (version >= 13)
        {
            if (!StreamIO.Read(istr, out _turn))
            {
                return false;
            }
        }

        if (version >= 20)
        {
            if (!StreamIO.Read(istr, out _strategy) ||
                !StreamIO.Read(istr, out _option))
            {
                return false;
            }
        }

        // A negative turn encodes the direct flag: -3 becomes turn 3 with IsDirect true. A
        // positive turn leaves IsDirect as it was.
        if (_turn < 0)
        {
            _turn = -_turn;
            _is_direct = true;
        }

        return true;
    }

    /// <summary>
    /// Re-applies the sign: turn 3 with IsDirect gives -3. A turn of 0 cannot carry the flag and
    /// reads back as not direct. Strategy and option are always written, which is the version 20
    /// layout.
    /// </summary>
    public bool Write(System.IO.TextWriter ostr)
    {
        int adj_turn = _turn;
                    
        if (_is_direct) adj_turn = -adj_turn;

        ostr.Write(_org.Index);
        ostr.Write(' ');

        _dest.Write(ostr);
        ostr.Write(' ');

        ostr.Write(adj_turn);
        ostr.Write(' ');

        ostr.Write(_strategy);
        ostr.Write(' ');

        ostr.Write(_option);
        
        return true;
    }
}

/// <summary>
/// Holds a start date, a probability, a one-time switch, a side and a delta for supply.
/// </summary>
public class SupplyVariation
{
    Date _starting;
    int _probability;
    bool _one_time;
    SideValue _side;
    int _delta;

    public SupplyVariation()
    {
        _starting = new Date();
        _probability = 0;
        _one_time = false;
        _side = SideValue.XNoSide;
        _delta = 0;
    }

    public SupplyVariation(Date starting,
    int probability,
    bool one_time,
    SideValue side,
    int delta)
    {
        _starting = starting;
        _probability = probability;
        _one_time = one_time;
        _side = side;
        _delta = delta;
    }

    public Date Starting
    {
        get { return _starting; }
        set { _starting = value; }
    }

    public int Probability
    {
        get { return _probability; }
        set { _probability = value; }
    }

    public bool OneTime
    {
        get { return _one_time; }
        set { _one_time = value; }
    }

    public SideValue Side
    {
        get { return _side; }
        set { _side = value; }
    }

    public int Delta
    {
        get { return _delta; }
        set { _delta = value; }
    }

    /// <summary>
    /// The start date is present only from version 3. The one-time switch is read as an integer
    /// where any nonzero value means true. Side and switch are assigned after all reads succeed.
    /// </summary>
    public bool Read(System.IO.TextReader istr, int version)
    {
        int one_time, side;

        if (version >= 3)
        {
            if (!_starting.Read(istr)) return false;
        }

        if (!StreamIO.Read(istr, out _probability)) return false;

        if (!StreamIO.Read(istr, out one_time)) return false;

        if (!StreamIO.Read(istr, out side)) return false;
        
        if (!StreamIO.Read(istr, out _delta)) return false;

        _side = (SideValue)side;
        _one_time = (one_time != 0);

        return true;
    }

    /// <summary>
    /// Always writes the start date, which is the version 3 and later layout, and writes the switch
    /// as 1 or 0.
    /// </summary>
    public bool Write(System.IO.TextWriter ostr)
    {
        _starting.Write(ostr);
        ostr.Write(' ');

        ostr.Write(_probability);
        ostr.Write(' ');

        ostr.Write((_one_time) ? 1 : 0);
        ostr.Write(' ');

        ostr.Write((int)_side);
        ostr.Write(' ');

        ostr.Write(_delta);

        return true;
    }
}

/// <summary>
/// Three item references that can be set only by the constructor or by Read.
/// </summary>
public class OrgReassign
{
    Item _what;
    Item _from;
    Item _to;

    public OrgReassign(Item what = null, Item from = null, Item to = null)
    {
        _what = what;
        _from = from;
        _to = to;
    }

    public Item What
    {
        get { return _what; }
    }

    public Item From
    {
        get { return _from; }
    }

    public Item To
    {
        get { return _to; }
    }

    /// <summary>
    /// All three indices are parsed before any is resolved, so a parse failure leaves the items
    /// unchanged. Resolved results are stored as returned, including null.
    /// </summary>
    public bool Read(System.IO.TextReader istr, OB oob)
    {
        int iwhat, ifrom, ito;

        if (!StreamIO.Read(istr, out iwhat) ||
            !StreamIO.Read(istr, out ifrom) ||
            !StreamIO.Read(istr, out ito))
        {
            return false;
        }

        _what = oob.FromIndex(iwhat);
        _from = oob.FromIndex(ifrom);
        _to = oob.FromIndex(ito);

        return true;
    }

    /// <summary>
    /// Writes the three indices in Read's order. All three items must be non-null here.
    /// </summary>
    public bool Write(System.IO.TextWriter ostr)
    {
        ostr.Write(_what.Index);
        ostr.Write(' ');

        ostr.Write(_from.Index);
        ostr.Write(' ');

        ostr.Write(_to.Index);

        return true;
    }
}

/// <summary>
/// A side and an integer value, changed only through Set or Read.
/// </summary>
public class SupplySource
{
    SideValue _side;
    int _value;

    public SupplySource()
    {
        _side = SideValue.XNoSide;
        _value = 0;
    }

    public SideValue Side
    {
        get { return _side; }
    }

    public int Value
    {
        get { return _value; }
    }

    public void Set(SideValue side, int value)
    {
        _side = side;
        _value = value;
    }

    /// <summary>
    /// The side is held in a local and assigned after the value, so a failed value read leaves the
    /// side unchanged.
    /// </summary>
    public bool Read(System.IO.TextReader istr)
    {
        int side;

        if (!StreamIO.Read(istr, out side)) return false;

        if (!StreamIO.Read(istr, out _value)) return false;

        _side = (SideValue)side;

        return true;
    }

    public bool Write(System.IO.TextWriter ostr)
    {
        ostr.Write((int)_side);
        ostr.Write(' ');

        ostr.Write(_value);

        return true;
    }
}

/// <summary>
/// Same two-field layout as SupplySource, with a range in place of the value.
/// </summary>
public class SAMSite
{
    SideValue _side;
    int _range;

    public SAMSite()
    {
        _side = SideValue.XNoSide;
        _range = 0;
    }

    public SideValue Side
    {
        get { return _side; }
    }

    public int Range
    {
        get { return _range; }
    }

    public void Set(SideValue side, int range)
    {
        _side = side;
        _range = range;
    }

    public bool Read(System.IO.TextReader istr)
    {
        int side;

        if (!StreamIO.Read(istr, out side)) return false;

        if (!StreamIO.Read(istr, out _range)) return false;

        _side = (SideValue)side;

        return true;
    }

    public bool Write(System.IO.TextWriter ostr)
    {
        ostr.Write((int)_side);
        ostr.Write(' ');

        ostr.Write(_range);

        return true;
    }
}

/// <summary>
/// Same layout as Release without the flag word, and with no sign encoding of the probability.
/// </summary>
public class Withdraw
{
    Date _when;
    int _prob;
    Item _org;

    public Withdraw()
    {
        _when = new Date();
        _org = null;
        _prob = 100;
    }

    public Withdraw(Date when, int prob, Item org)
    {
        _when = when;
        _prob = prob;
        _org = org;
    }

    public Date When
    {
        get { return _when; }
        set { _when = value; }
    }

    public int Prob
    {
        get { return _prob; }
        set { _prob = value; }
    }

    public Item Org
    {
        get { return _org; }
        set { _org = value; }
    }        

    /// <summary>
    /// An index that resolves to null fails the read, with the date and probability already
    /// overwritten.
    /// </summary>
    public bool Read(System.IO.TextReader istr, OB oob)
    {
        int xref = 0;

        if (!_when.Read(istr) ||
            !StreamIO.Read(istr, out _prob) ||
            !StreamIO.Read(istr, out xref))
        {
            return false;
        }

        _org = oob.FromIndex(xref);

        if (_org == null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes date, probability and organization index. Org must be non-null.
    /// </summary>
    public bool Write(System.IO.TextWriter ostr)
    {
        _when.Write(ostr);
        ostr.Write(' ');

        ostr.Write(_prob);
        ostr.Write(' ');

        ostr.Write(_org.Index);

        return true;
    }
}

/*
 * Adds to the inherited date the side to move, the current phase, the turn number and the last
 * turn. Next moves through phases, sides and turns and calls the inherited Advance when a new turn
 * starts. Formatted builds the status text. Read and Write store these fields after the base date
 * fields.
 */
using System.IO;
using Clash;

public class Phase : Date {
  public const PhaseValue XFirstPhase = PhaseValue.XMovePhase;
  public const PhaseValue XLastPhase  = PhaseValue.XAssaultPhase;

  /// <summary>
  /// Starts at turn 1 of 1, Allied, in the movement phase. Clear restores these same values.
  /// </summary>
  public Phase() {
    _side      = SideValue.XAlliedSide;
    _phase     = PhaseValue.XMovePhase;
    _turn      = 1;
    _max_turn  = 1;
  }

  public Phase(SideValue side, PhaseValue phase, Date date) 
    : base(date) {
    _side     = side;
    _phase    = phase;
    _turn     = 1;
    _max_turn = 1;
  }

  public override void Clear() {
    base.Clear();

    _side     = SideValue.XAlliedSide;
    _phase    = PhaseValue.XMovePhase;
    _turn     = 1;
    _max_turn = 1;
  }

  public SideValue CurrentSide() {
    return _side;
  }

  public PhaseValue CurrentPhase() {
    return _phase;
  }

  public int CurrentTurn() {
    return _turn;
  }

  public int MaximumTurn() {
    return _max_turn;
  }

  public void SetMaximumTurn(int max_turn) {
    _max_turn = max_turn;
  }

  /// <summary>
  /// Copies side, phase, turns and the Year, Month, Day and Hour date fields from the other phase.
  /// </summary>
  public void SetPhase(Phase phase) {
    _side     = phase.CurrentSide();
    _phase    = phase.CurrentPhase();
    _turn     = phase.CurrentTurn();
    _max_turn = phase.MaximumTurn();
    Year      = phase.Year;
    Month     = phase.Month;
    Day       = phase.Day;
    Hour      = phase.Hour;
  }

  public string Formatted(bool phases) {
    // Gives, for example, the short date plus "Allied Assault Phase 3 of 10", or with phases off,
    // plus "Allied Turn 3 of 10".
    string str = ShortForm() + " " + Misc.SideString(_side) + " ";
    if (phases) {
      str += PhaseString(_phase);
    }
    else {
      str += MsgTurn;
    }

    str += " " + _turn + " of " + _max_turn;

    return str;
  }

  /* Clapped-out attempt to pinpoint end-game phase */

  public bool Next(SideValue first, int delta, bool phases) {
    // With phases on, play ends when the second side (the other of first) finishes the assault
    // phase of the last turn. Next then returns false and changes nothing.
    if (phases) {
      if ((_phase==PhaseValue.XAssaultPhase) &&
	  (_side==Misc.OtherSide(first)) &&
	  (_turn==_max_turn)) {
	return false;
      }

      // While in defensive fire the side to move is the opponent, so leaving that phase flips the
      // side back first.
      if (_phase==PhaseValue.XDefFirePhase) {
	_side = Misc.OtherSide(_side);
      }

      _phase = (PhaseValue) ((int) _phase + 1);

      // Past the last phase the cycle wraps to movement. If the first side just finished, the
      // other side starts its phases. Otherwise play returns to first, the turn count goes up and
      // the inherited Advance is called with delta.
      if ((int) _phase > (int) XLastPhase) {
	_phase = PhaseValue.XMovePhase;

	if (_side==first) {
	  _side = Misc.OtherSide(_side);
	} else {
	  _side = first;
	  _turn++;

	  Advance(delta);
	}
      }

      // Entering defensive fire hands the move to the opponent. The flip at the top of the method
      // undoes this on the next call.
      if (_phase==PhaseValue.XDefFirePhase) {
	_side = Misc.OtherSide(_side);
      }
    } else {
      // With phases off, each call passes the move to the other side. The game ends once the
      // second side has played the last turn.
      if ((_side==Misc.OtherSide(first)) &&
	  (_turn==_max_turn)) {
	return false;
      }

      _phase = PhaseValue.XMovePhase;
      _side  = Misc.OtherSide(_side);

      // A turn is complete only when play comes back to first. The turn count then goes up and
      // Advance is called with delta.
      if (_side == first) {
	_turn++;
	Advance(delta);
      }
    }

    return true;
  }

  public override bool Read(TextReader istr) {
    /* Read in year/month/day/hour */

     base.Read(istr);

     /* Read in side and phase indices */

     int side;
     // Fields are read in Write's order: date, side, phase, turn, max turn. A failure returns
     // false with the fields read so far already changed.
     if (!StreamIO.Read(istr, out side)) return false;

     int phase;
     if (!StreamIO.Read(istr, out phase)) return false;

     /* Read in turn and max_turn */

     if (!StreamIO.Read(istr, out _turn)) return false;
     if (!StreamIO.Read(istr, out _max_turn)) return false;

     // A negative stored turn is raised to 0.
     if (_turn<0) _turn = 0;

     /* Assign enum values */

     _side  = (SideValue) side;
     _phase = (PhaseValue) phase;

     return true;
  }

  public override void Write(TextWriter ostr) {
    // Writes the base date, then side and phase as integers, then the two turn counts, all
    // space-separated.
    base.Write(ostr);

    ostr.Write(' ');
    ostr.Write((int) _side);
    ostr.Write(' ');
    ostr.Write((int) _phase);
    ostr.Write(' ');
    ostr.Write(_turn);
    ostr.Write(' ');
    ostr.Write(_max_turn);
  }

  private static string PhaseString(PhaseValue phase) {
    switch (phase) {
    case PhaseValue.XMovePhase :
      return MsgMovePhase;
    case PhaseValue.XDefFirePhase :
      return MsgDefFirePhase;
    case PhaseValue.XOffFirePhase :
      return MsgOffFirePhase;
    case PhaseValue.XAssaultPhase :
      return MsgAssaultPhase;
    default :
      // Values without a case give empty text, so Formatted then shows no phase name.
      return "";
    }
  }

  private const string MsgMovePhase = "Movement Phase";
  private const string MsgDefFirePhase = "Defensive Fire Phase";
  private const string MsgOffFirePhase = "Offensive Fire Phase";
  private const string MsgAssaultPhase = "Assault Phase";
  private const string MsgTurn = "Turn";
  private const string MsgOf = "of";

  private SideValue  _side;
  private PhaseValue _phase;
  private int        _turn, _max_turn;
}

/*
 * Hosts the four game views (map drawing, hex info panel, toolbar and status bar), lays them out
 * for portrait or landscape, and turns their events into calls on one Control game model. Results
 * come back to the user as toasts, map messages, sounds and numbered Activity dialogs, whose list
 * text and chosen positions pass through the public list and ...Sel methods. Initialize builds and
 * wires the views once. Resume then loads preferences and either restores battle.btl or starts the
 * first listed scenario, and Pause stops timers and sounds before saving both again, so the two
 * must bracket each session. When the A/I drives a side, a Java timer ticks AICallback, which hops
 * to the UI thread and runs one step of a phase state machine per tick; every fire or trip-fire
 * result is shown in two stages split by a Handler delay. The _position index array and the
 * _builder StringBuilder are shared scratch that many methods refill, so a caller must use their
 * contents before the next such call.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Net;
using Android.Media;
using Java.Util;
using Stream = System.IO.Stream;
using Encoding = System.Text.Encoding;
using Toolbar = N67.Toolbar;
using StatusBar = N67.StatusBar;

namespace PanzerCampaigns {
internal class MainLayout : LinearLayout {

	/// <summary>
	/// Both constructors store the context and run Initialize, so the Control model and all four
	/// child views exist before Android's first OnLayout call reaches LayoutChildren.
	/// </summary>
	public MainLayout(Context context) : base(context) {
		_context = context;
		Initialize();
	}

	public MainLayout(Context context, IAttributeSet attrs) : base(context, attrs) {
		_context = context;
		Initialize();
	}

	/// <summary>
	/// Chooses the arrangement from the size OnLayout last recorded: wider than tall gives
	/// landscape, and anything else gives portrait, including a square view or 0 by 0 before the
	/// first layout pass. Each arrangement calls Layout on the children directly rather than
	/// relying on the LinearLayout parameters given in Initialize.
	/// </summary>
	public void LayoutChildren() {
		if (_width > _height) {
			LayoutLandscape();
		}
		else {
			LayoutPortrait();
		}
	}

	/// <summary>
	/// Teardown order matters. PauseTimers runs StopAI(true), which cancels a running A/I timer
	/// and, only in that case, resets _ai_speed to 1 before SavePreferences stores it. Sounds are
	/// stopped next. The battle then goes to battle.btl while Control still holds the current
	/// state, and preferences are written last.
	/// </summary>
	public void Pause() {
		System.Console.WriteLine("Pause");
		PauseTimers();
		StopCombatSounds();
		StopMovementSound();
		SaveOldScenario();
		SavePreferences();
	}

	/// <summary>
	/// Mirror of Pause. Preferences are read first because GetInterface puts the saved hot hex into
	/// _center and restores the view scales. StartNewScenario keeps that _center when battle.btl
	/// loads, or replaces it with the new scenario's centre of gravity, and Startup then scrolls
	/// there. The returned title is that of whatever scenario Control now holds.
	/// </summary>
	public string Resume() {
		System.Console.WriteLine("Resume");
		GetPreferences();
		StartNewScenario();
		ResumeTimers();
		return _control.Title;
	}

	/// <summary>
	/// Raised by the info panel and the toolbar when their scale changes; a relayout resizes the
	/// map, and IsTrack is off only for the duration of that synchronous call.
	/// </summary>
	public void OnScaling() {
		_draw.IsTrack = false; // prevent stutters
		LayoutChildren();
		_draw.IsTrack = true; // re-enable
	}

	/// <summary>
	/// Opens a bundled asset as ISO-8859-1 text. Any failure to open yields null rather than an
	/// exception, and each caller in this class tests for null. Initialize also hands this method
	/// to the Control constructor, so Control opens further assets through it.
	/// </summary>
	public StreamReader AssetsFileRead(string file_name) {
		Stream istr;
		try {
			istr = _context.Assets.Open(file_name);
		}
		catch {
			return null;
		}
		// PC version assumes windows-1252 encoding instead of UTF-8 on Android
		return new StreamReader(istr, Encoding.GetEncoding("ISO-8859-1"));
	}

	/// <summary>
	/// StreamWriter whose int, uint and double writes are formatted with en-US culture, so numbers
	/// written to the saved battle file use '.' as the decimal point whatever the device language.
	/// Other overloads, such as float, long or composite format strings, are not overridden and
	/// keep the base behaviour.
	/// </summary>
	public class USStreamWriter : StreamWriter {
		public USStreamWriter(Stream istr) : base(istr) {
		}

		public override void Write(uint value) {
			base.Write(string.Format(CultureInfo.GetCultureInfo("en-US"), "{0}", value));
		}

		public override void Write(int value) {
			base.Write(string.Format(CultureInfo.GetCultureInfo("en-US"), "{0}", value));
		}

		public override void Write(double value) {
			base.Write(string.Format(CultureInfo.GetCultureInfo("en-US"), "{0}", value));
		}
	}

	/// <summary>
	/// Opens an app-internal file for writing through Context.OpenFileOutput and wraps it in
	/// USStreamWriter. Any exception returns null, which SaveOldScenario treats as a reason to skip
	/// saving.
	/// </summary>
	public USStreamWriter InternalFileWrite(string file_name) {
		Stream ostr;
		try {
			ostr = _context.OpenFileOutput(file_name, Android.Content.FileCreationMode.WorldReadable);
		}
		catch {
			return null;
		}
		return new USStreamWriter(ostr);
	}

	/// <summary>
	/// Reads an app-internal file with the StreamReader default encoding (UTF-8), which is also the
	/// StreamWriter default used for writing. A missing file makes OpenFileInput throw, so null
	/// here is how StartNewScenario learns there is no saved battle.
	/// </summary>
	public StreamReader InternalFileRead(string file_name) {
		Stream istr;
		try {
			istr = _context.OpenFileInput(file_name);
		}
		catch {
			return null;
		}
		return new StreamReader(istr);
	}

	/// <summary>
	/// Each dialog handler asks the hosting Activity to show a dialog by integer id (the X...Dialog
	/// constants below). The Activity cast and ShowDialog are wrapped so that a failure shows
	/// nothing instead of crashing. The IsBlocked guard keeps the load dialog away while a fire
	/// delay or an A/I run has the map blocked.
	/// </summary>
	public void OnLoad() {
		if (_draw.IsBlocked) {
			return; // jic
		}
		try {
			Activity a = (Activity)_context;
			a.ShowDialog(XFileLoadDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// Same pattern as OnLoad for the unit-command list; UnitCommand receives the chosen position.
	/// </summary>
	public void OnCommand() {
		if (_draw.IsBlocked) {
			return;
		}
		try {
			Activity a = (Activity)_context;
			a.ShowDialog(XCommandDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// Besides the block guard, engineer actions are refused with a toast when the side whose turn
	/// it is is under A/I control; EngineerOp receives the chosen position.
	/// </summary>
	public void OnEngineer() {
		if (_draw.IsBlocked) {
			return; // jic
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		try {
			Activity a = (Activity)_context;
			a.ShowDialog(XEngineerDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// There is no IsBlocked guard here, so help stays reachable while the map is blocked; HelpSel
	/// receives the chosen item.
	/// </summary>
	public void OnHelp() {
		try {
			Activity a = (Activity)_context;
			a.ShowDialog(XHelpDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// Maps a help-list position to its action. The case numbers must follow the item order of the
	/// help dialog's list, and an index outside 0 to 5 does nothing.
	/// </summary>
	public void HelpSel(int idx) {
		switch (idx) {
			case 0:
				OnQuickReference();
				break;
			case 1:
				OnScenarioBrief();
				break;
			case 2:
				OnGettingStarted();
				break;
			case 3:
				OnUserManual();
				break;
			case 4:
				OnParameterData();
				break;
			case 5:
				OnAbout();
				break;
		}
	}

	public void OnAbout() {
		try {
			Activity a = (Activity)_context;
			a.ShowDialog(XAboutDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// With the A/I driving play, the confirm button only starts the A/I timer when it is stopped.
	/// Otherwise units that have arrived come first: a non-empty reinforcement list opens the
	/// arrived dialog instead, and the confirm dialog appears only once that list is empty.
	/// </summary>
	public void OnConfirmNext() {
		if (_control.IsAI(SideValue.XNoSide)) {
			if (!_draw.AIRunning) {
				StartAI();
			}
		}
		else {
			if (_draw.IsBlocked) {
				return; // jic
			}
			List<Reinforce> list = _control.Reinforcements(SideValue.XNoSide);
			if (list.Count != 0) {
				OnArrivedDialog();
				return;
			}
			try {
				Activity a = (Activity)_context;
				a.ShowDialog(XConfirmNextDialog);
			}
			catch {
			}
		}
	}

	/// <summary>
	/// option tells the two presses of the A/I button apart. With the timer stopped, a plain press
	/// starts it and an option press does nothing. With it running, an option press sets _ai_stop
	/// so the next tick stops after the pending action, and a plain press doubles _ai_speed while
	/// AIInterval() is above 1 and restarts the timer. Trace with XAIInterval 2000: speeds 1, 2, 4
	/// … 512 give intervals 2000, 1000, 500 … 3, so 512 doubles to 1024 (interval 1) and later
	/// presses only restart.
	/// </summary>
	public void OnAI(bool option) {
		if (!_control.IsAI(SideValue.XNoSide)) {
			return;
		}
		if (!_draw.AIRunning) {
			if (!option) {
				StartAI();
			}
		}
		else {
			if (option) { // stop after current AI operation
				_ai_stop = true;
			}
			else { // fast forward
				if (AIInterval() > 1) {
					_ai_speed *= 2;
				}
				// StopAI(false) keeps the new speed. A cancelled Java Timer cannot be scheduled
				// again, so StartAI builds a fresh one whose period is AIInterval() at the new
				// speed.
				StopAI(false);
				StartAI();
			}
		}
	}

	/// <summary>
	/// Advances play by one phase. The battle is saved before NextPhase, so battle.btl reflects the
	/// end of the phase just played. A new phase resets highlight and fire mode, then either hands
	/// control to the A/I timer or unblocks the map, reselects the hot stack, and shows any pending
	/// strategy and the command report. When NextPhase returns false the scenario is over: A/I
	/// speed, fog of war and A/I control for both sides are cleared, and the victory and
	/// end-of-scenario dialogs are requested in that order.
	/// </summary>
	public void OnNext() {
		SaveOldScenario();
		if (_control.NextPhase()) {
			_command_report = _control.NewPhase();
			_draw.SetHighlight(HighlightValue.XNoHigh);
			_status.PostInvalidate(); // to remove spot missing land
			_draw.FireMode = false;
			if (_control.IsAI(SideValue.XNoSide)) {
				StartAI();
			}
			else {
				_draw.IsBlocked = false;
				HexCoor hex = _draw.Hot;
				_status.SetHex(hex);
				_info.SelectAll(hex, true);
				CheckStrategy();
				OnReport();
			}
		}
		else { // end of game
			_draw.IsBlocked = false;
			_ai_speed = 1L;

			// reset in case of refight
			_control.SetFOW(SideValue.XAlliedSide, false);
			_control.SetFOW(SideValue.XAxisSide, false);
			_control.SetAI(SideValue.XAlliedSide, false);
			_control.SetAI(SideValue.XAxisSide, false);

			OnVictory();
			try {
				Activity a = (Activity)_context;
				a.ShowDialog(XEndOfScenarioDialog);
			}
			catch {
			}
		}
	}

	public bool Labels {
		get { return _draw.Labels; }
		set { _draw.Labels = value; }
	}

	public bool AltFire {
		get { return _alt_fire; }
		set { _alt_fire = value; }
	}

	public bool SoundOn() {
		return _info.SoundOn;
	}

	/// <summary>
	/// Switching sound off also stops players that are already running. PlaySoundId and
	/// PlayMovementId check SoundOn themselves, so no new sound starts while it is off.
	/// </summary>
	public void ToggleSound() {
		_info.SoundOn = !_info.SoundOn;
		if (!_info.SoundOn) {
			StopCombatSounds();
			StopMovementSound();
		}
	}

	public string[] ScenarioList {
		get { return _scenario_list; }
	}

	/// <summary>
	/// Case numbers must follow the engineer dialog's item order. Bridge and Damage operations may
	/// open the direction dialog before anything changes; the others act at once on the hot stack.
	/// </summary>
	public void EngineerOp(int idx) {
		switch (idx) {
			case 0:
				OnBridgeOps();
				break;
			case 1:
				OnClearOps();
				break;
			case 2:
				OnLayMines();
				break;
			case 3:
				OnDamage();
				break;
			case 4:
				OnAbandon();
				break;
		}
	}

	/// <summary>
	/// Same positional rule for the unit-command dialog. Each of these handlers checks the map
	/// block and A/I control itself, except OnWMD.
	/// </summary>
	public void UnitCommand(int idx) {
		switch (idx) {
			case 0:
				OnRailMode();
				break;
			case 1:
				OnDamageRail();
				break;
			case 2:
				OnDamageFerry();
				break;
			case 3:
				OnReconSpotting();
				break;
			case 4:
				OnGoOnFoot();
				break;
			case 5:
				OnPatrolling();
				break;
			case 6:
				OnRemove();
				break;
			case 7:
				OnWMD();
				break;
		}
	}

	/// <summary>
	/// Loads scenario idx from the bundled list. _description is cleared first, so a scenario
	/// without brief text cannot show the previous one. A failed open or parse only shows a toast.
	/// The map is still recentred on whatever Control holds, and Startup still runs, which restarts
	/// the A/I timer when the A/I is in control.
	/// </summary>
	public string LoadFile(int idx) {
		_description = "";
		StreamReader istr = AssetsFileRead(_scenario_list[idx]);

		// control updates info/draw
		PauseTimers();
		// PauseTimers also stops a running A/I timer and resets its speed before the model is
		// replaced.
		AIControl[] ai = new AIControl[2];
		bool[] fow = new bool[2];
		// SetFOW decides who is human from the file name before Control.New reads the file; see
		// SetFOW for the '+' rule.
		SetFOW(ai, fow, _scenario_list[idx]);
		// Short-circuit order matters. Control.New is never called with a null reader, and
		// ReadDescription runs only after New succeeded, reading whatever follows the scenario
		// data.
		if (istr == null || !_control.New(istr, ai, fow, out _command_report, _options)) {
			ErrorMessage(MsgErrRead);
		}
		else {
			ReadDescription(istr);
		}
		ResumeTimers();

		// recenter on new map
		_center = _control.CenterOfGravity(null);
		// A newly loaded scenario always starts the A/I at normal speed, whatever speed the
		// previous battle used.
		_ai_speed = 1L;
		_draw.ScrollTo(_center);
		_status.SetHex(_center);

		// Strategy choices and the command report are offered only when a human has the first
		// turn; under A/I the timer started by Startup takes over.
		if (!_control.IsAI(SideValue.XNoSide)) {
			CheckStrategy();
			OnReport();
		}
		if (_description != "") {
			OnScenarioBrief();
		}
		Startup();

		return _control.Title;
	}

	/// <summary>
	/// Builds the briefing text: an author line, a blank line, then the description with every
	/// backslash turned into a line break, because the description is stored and saved as a single
	/// line. Example: author X and description "Day 1\Hold" give "Author: X", an empty line, "Day
	/// 1" and "Hold" on separate lines.
	/// </summary>
	public string Briefing() {
		_builder.Clear();
		_builder.Append("Author: ");
		_builder.Append(_author);
		_builder.Append("\n\n");
		foreach (char ch in _description) {
			if (ch != '\\') {
				_builder.Append(ch);
			}
			else {
				_builder.Append('\n');
			}
		}
		return _builder.ToString();
	}

	/// <summary>
	/// Handler for the map's OnPeek event. It clears the map message and Control's block, then
	/// shows and selects every unit in the hot hex.
	/// </summary>
	public void OnPeek() {
		HexCoor hot = _draw.Hot;
		_draw.ClearMessage();
		_control.ClearBlock();
		_status.SetHex(hot);
		_info.SelectAll(hot, true);
	}

	/// <summary>
	/// Handler for the map's OnSelect event. Deselecting everything while the hot hex is the
	/// assault's defender also cancels the assault being assembled.
	/// </summary>
	public void OnSelect() {
		_info.SelectAll(false);
		HexCoor hot = _draw.Hot;
		if (hot == _control.Defend) {
			_control.AssaultReset();
		}
	}

	/// <summary>
	/// Handler for the map's OnPoke event. Hot is the acting stack's hex and Warm the target hex.
	/// Priority runs as follows: an A/I turn (toast, and the drawn walk is discarded), then fire
	/// mode (fire from Hot at Warm), then an assault on an adjacent enemy, then a column move when
	/// requested, then a normal move. A poke on Hot itself that is not an assault does nothing.
	/// </summary>
	public void OnPoke(bool column_move) {
		HexCoor hot = _draw.Hot;
		HexCoor warm = _draw.Warm;
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			_draw.Walk.Clear();
		}
		else if (_draw.FireMode) {
			Fire();
		}
		else {
			// A range overlay left over from fire selection is dropped before any move, so it does
			// not describe a stack that is about to leave.
			if (_draw.Highlight == HighlightValue.XRangeHigh) {
				_draw.SetHighlight(HighlightValue.XNoHigh);
			}
			if (IsAssault(hot, warm)) {
				Assault();
			}
			else if (column_move) {
				ColumnMove();
			}
			else if (hot != warm) {
				NormalMove();
			}
		}
	}

	// private
	private bool IsAssault(HexCoor hot, HexCoor warm) {
		// An assault needs all four conditions: the target hex is occupied, its top side is the
		// enemy of Hot's top side, the hexes are adjacent (Direction.FromTo gives a real
		// direction), and the drawn walk is exactly one step. A two-hex walk ending beside an
		// enemy is therefore a move, not an assault.
		SideValue hot_side = _control.TopSide(hot);
		SideValue warm_side = _control.TopSide(warm);
		DirectionValue dir = Direction.FromTo(hot, warm);
		return _control.SomethingInHex(warm) && (warm_side == Misc.OtherSide(hot_side)) &&
			(dir != DirectionValue.NoDir) && (_draw.Walk.Count == 1);
	}

	/// <summary>
	/// Case numbers are toolbar button positions. option marks the alternate press. It is passed
	/// through for A/I control (3) and organisation highlight (21), and it suppresses the artillery
	/// (7), air (8) and arrivals (11) dialogs; the other buttons ignore it. Cases 12 to 14 flip map
	/// display flags, and 16 to 20 and 22 set highlight modes directly.
	/// </summary>
	public void OnToolbar(int idx, bool option) {
		switch (idx) {
			case 0:
				OnFireMode();
				break;
			case 1:
				OnLoad();
				break;
			case 2:
				OnConfirmNext();
				break;
			case 3:
				OnAI(option);
				break;
			case 4:
				OnTravelMode();
				break;
			case 5:
				OnBuyBullet();
				break;
			case 6:
				OnDiggingIn();
				break;
			case 7:
				if (!option) OnArtilleryDialog();
				break;
			case 8:
				if (!option) OnAirDialog();
				break;
			case 9:
				OnCombine();
				break;
			case 10:
				OnResolve();
				break;
			case 11:
				if (!option) OnArrivedDialog();
				break;
			case 12:
				_draw.IsDivision = !_draw.IsDivision;
				break;
			case 13:
				_draw.IsDraw = !_draw.IsDraw;
				break;
			case 14:
				_draw.IsObjective = !_draw.IsObjective;
				break;
			case 15:
				OnNextUnit();
				break;
			case 16:
				_draw.SetHighlight(HighlightValue.XFixedHigh);
				break;
			case 17:
				_draw.SetHighlight(HighlightValue.XSpottedHigh);
				break;
			case 18:
				_draw.SetHighlight(HighlightValue.XUsedHigh);
				break;
			case 19:
				_draw.SetHighlight(HighlightValue.XDisruptedHigh);
				break;
			case 20:
				_draw.SetHighlight(HighlightValue.XLowAmmoHigh);
				break;
			case 21:
				SetOrgHigh(option);
				break;
			case 22:
				_draw.SetHighlight(HighlightValue.XTravelHigh);
				break;
			case 23:
				OnHelp();
				break;
		}
	}

	/// <summary>
	/// Labels the shooters collected by UpdateArt in list order, so a dialog position maps straight
	/// back to _artillery_sel in ArtillerySel. Shooter.Tag is an index into the hex's counter list,
	/// so it stays valid only while that stack is unchanged after UpdateArt. A label reads like
	/// "Name (Comp) at (12, 7)".
	/// </summary>
	public string[] ArtilleryUnits() {
		string[] strings = new string[_artillery_sel.Count];
		int idx = 0;
		foreach (Shooter shooter in _artillery_sel) {
			HexCoor hex = shooter.Location;
			Counter counter = _control.Counters(hex)[shooter.Tag];
			UnitItem unit = counter.Unit;
			_builder.Clear();
			_builder.AppendFormat("{0} ({1}) at ({2}, {3})", unit.Name, unit.Component, hex.X, hex.Y);
			strings[idx++] = _builder.ToString();
		}
		return strings;
	}

	/// <summary>
	/// The dialog position is cast straight to AltFireValue, so the alternate-fire items must be
	/// listed in the enum's declaration order.
	/// </summary>
	public void AltFireSel(int idx) {
		AltFireValue fire_value = (AltFireValue)idx;
		DoFire(fire_value);
	}

	/// <summary>
	/// Decides whether alternate-fire item idx is usable from Hot at Warm with the current
	/// selection. Normal fire additionally needs known or unknown units in the target hex; every
	/// other case is left to Control.CanAltFire.
	/// </summary>
	public bool AltFireOK(int idx) {
		AltFireValue fire_value = (AltFireValue)idx;
		HexCoor from = _draw.Hot;
		HexCoor to = _draw.Warm;
		int count; _info.GetSelected(_position, out count);
		if (fire_value == AltFireValue.XNormalFire) {
			if (!_control.ForcesInHex(to) && !_control.UnknownInHex(to)) {
				return false;
			}
		}
		return _control.CanAltFire(from, _position, count, fire_value);
	}

	/// <summary>
	/// Makes the chosen gun the active firer. Its hex becomes Hot, the info panel shows that
	/// counter, its range is highlighted and fire mode is switched on, so the next poke at a target
	/// fires through Fire.
	/// </summary>
	public void ArtillerySel(int idx) {
		Shooter shooter = _artillery_sel[idx];
		HexCoor hex = shooter.Location;
		int index = shooter.Tag;
		Counter counter = _control.Counters(hex)[index];
		_draw.SetHot(hex);
		_status.SetHex(hex);
		_info.Output(hex, index);
		_draw.SetHighlight(HighlightValue.XRangeHigh);
		_draw.SetRange(counter, hex);
		_draw.FireMode = true;
	}

	/// <summary>
	/// Labels the air units collected by UpdateAir, in the order AirSel will index them. The format
	/// is name, then strength times component, then tags appended in a fixed order: RECON for recon
	/// aircraft, CARPET for heavy bombers, then SINGLE USE and NIGHT for two unit flag bits.
	/// Example: a recon unit with the NIGHT bit reads "Name (4 x Comp) RECON NIGHT".
	/// </summary>
	public string[] AirUnits() {
		string[] strings = new string[_air_sel.Count];
		int idx = 0;
		foreach (Counter air_counter in _air_sel) {
			UnitItem unit = air_counter.Unit;
			_builder.Clear();
			_builder.AppendFormat("{0} ({1} x {2})", unit.Name, air_counter.Strength, unit.Component);
			if (unit.Type == TypeValue.XReconAirType) {
				_builder.Append(' ');
				_builder.Append(MsgRECON);
			}
			if (unit.Type == TypeValue.XHvyBomberType) {
				_builder.Append(' ');
				_builder.Append(MsgCARPET);
			}
			if (unit.HasFlag(32u)) {
				_builder.Append(' ');
				_builder.Append(MsgSINGLE);
			}
			if (unit.HasFlag(256u)) {
				_builder.Append(' ');
				_builder.Append(MsgNIGHT);
			}
			strings[idx++] = _builder.ToString();
		}
		return strings;
	}

	public void AirSel(int idx) {
		AirResolve(idx);
	}

	/// <summary>
	/// Labels this side's schedule entries collected by UpdateScheduled. An entry whose arrival
	/// date is not after the current date gets a leading "* ". The first unit's name is shown,
	/// followed by ", ..." when the group has more units, and Control.WhereHex supplies the place
	/// text. Only the first matching delivery flag among the five bits is appended, so an entry
	/// with bits 1 and 4 shows only (Para).
	/// </summary>
	public string[] ScheduledUnits() {
		string[] strings = new string[_scheduled_sel.Count];
		int idx = 0;
		foreach (Scheduled schedule in _scheduled_sel) {
			HexCoor hex = schedule.Location;
			int count = schedule.UnitList.Count;
			Date arrival = schedule.Arrival;
			Counter counter = schedule.UnitList[0];
			UnitItem unit = counter.Unit;
			_builder.Clear();
			if (arrival <= _control.Now) {
				_builder.Append("* ");
			}
			_builder.Append(arrival.LongForm());
			if (schedule.HasFlag(16u)) {
				_builder.Append(" (");
				_builder.Append(MsgDaily);
				_builder.Append(")");
			}
			_builder.AppendFormat(" {0}{1}{2}", unit.Name, (count > 1 ? ", ..." : ""), _control.WhereHex(hex));
			if (schedule.HasFlag(1u)) {
				_builder.Append(MsgPara);
			}
			else if (schedule.HasFlag(2u)) {
				_builder.Append(MsgGlider);
			}
			else if (schedule.HasFlag(4u)) {
				_builder.Append(MsgAmphib);
			}
			else if (schedule.HasFlag(8u)) {
				_builder.Append(MsgHeli);
			}
			else if (schedule.HasFlag(32u)) {
				_builder.Append(MsgInfil);
			}
			strings[idx++] = _builder.ToString();
		}
		return strings;
	}

	/// <summary>
	/// Labels the current reinforcement list in its own order. ArrivedSel re-reads the same list,
	/// so a position stays valid only while nothing is placed in between.
	/// </summary>
	public string[] ArrivedUnits() {
		List<Reinforce> list = _control.Reinforcements(SideValue.XNoSide);
		string[] strings = new string[list.Count];
		int idx = 0;
		foreach (Reinforce reinforce in list) {
			HexCoor hex = reinforce.Location;
			int count = reinforce.UnitList.Count;
			Counter counter = reinforce.UnitList[0];
			UnitItem unit = counter.Unit;
			_builder.Clear();
			_builder.AppendFormat("{0}{1}{2}", unit.Name, (count > 1 ? ", ..." : ""), _control.WhereHex(hex));
			strings[idx++] = _builder.ToString();
		}
		return strings;
	}

	/// <summary>
	/// Uses the same guards as the other commands, rebuilds _scheduled_sel for the side to move,
	/// and shows a toast instead of an empty dialog when nothing is scheduled.
	/// </summary>
	public void OnScheduled() {
		if (_draw.IsBlocked) {
			return; // jic
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		UpdateScheduled();
		if (_scheduled_sel.Count != 0) {
			Activity a = (Activity)_context;
			// The Activity caches a dialog once it has been shown. RemoveDialog discards the
			// cached one, so the list is rebuilt from the fresh selection.
			a.RemoveDialog(XScheduledDialog);
			a.ShowDialog(XScheduledDialog);
		}
		else {
			ErrorMessage(MsgNoScheduled);
		}
	}

	/// <summary>
	/// Same flow as OnScheduled for this side's deception units, both those on the map and those
	/// already deployed.
	/// </summary>
	public void OnDeception() {
		if (_draw.IsBlocked) {
			return; // jic
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		UpdateDeception();
		if (_deception_sel.Count != 0) {
			Activity a = (Activity)_context;
			a.RemoveDialog(XDeceptionDialog);
			a.ShowDialog(XDeceptionDialog);
		}
		else {
			ErrorMessage(MsgNoDeception);
		}
	}

	/// <summary>
	/// Scrolls to a scheduled group's entry hex. An entry whose location is off the map leaves the
	/// view where it is.
	/// </summary>
	public void ScheduledSel(int idx) {
		Scheduled schedule = _scheduled_sel[idx];
		HexCoor hex = schedule.Location;
		if (_control.OnMap(hex)) {
			_draw.ScrollTo(hex);
			_status.SetHex(hex);
			_info.Output(hex);
		}
	}

	/// <summary>
	/// Places reinforcement group idx batch by batch. Each Control.Place call reports how many
	/// counters it placed in count, their indices in _position, and their hex in next. A non-empty
	/// message stops placement and scrolls to next when next is on the map. Each placed batch is
	/// scrolled to and checked for mines, trip fire and wired bridges, but only the first batch
	/// plays an arrival sound. A group whose UnitList ends empty is removed from Control's list,
	/// which shifts later positions.
	/// </summary>
	public void ArrivedSel(int idx) {
		List<Reinforce> list = _control.Reinforcements(SideValue.XNoSide);
		Reinforce reinf = list[idx];
		bool did_sound = true;
		while (reinf.UnitList.Count != 0) {
			int count = 0;
			HexCoor next = new HexCoor(-1, -1);
			string message = _control.Place(reinf, _position, ref count, ref next);
			if (message != "") {
				ErrorMessage(message);
				if (!_control.OnMap(next)) {
					break;
				}
				_draw.ScrollTo(next);
				_status.SetHex(next);
				_info.Output(next);
				break;
			}
			else if (count != 0) {
				if (did_sound) {
					ReinfSound(reinf, next, _position, count);
					did_sound = false;
				}
				_draw.ScrollTo(next);
				_status.SetHex(next);
				_info.Output(next, _position, count);
				CheckMine(_position, ref count, next);
				CheckTripFire(next, true, true);
				CheckWired(next);
			}
		}
		if (reinf.UnitList.Count == 0) {
			_control.Reinforcements(SideValue.XNoSide).RemoveAt(idx);
		}
	}

	/// <summary>
	/// Callback for the shared direction dialog. OnWMD, OnBridgeOps and OnDamage set it before
	/// showing XDirectionDialog, and DirectionClicked forwards the chosen position to whichever was
	/// assigned last.
	/// </summary>
	delegate void OnDirection(int i);
	OnDirection _on_direction;

	public void DirectionClicked(int idx) {
		if (_on_direction != null) {
			_on_direction(idx);
		}
	}

	/// <summary>
	/// Builds the direction dialog's items from _valid_dirs. It walks directions from UpDir with
	/// Direction.Next until NoDir, and labels are matched to directions by position. An empty set
	/// stands for all six. Example: a set holding Up and Down gives ["Up", "Down"], and the chosen
	/// position is later passed to _valid_dirs.Element.
	/// </summary>
	public string[] ValidDirs() {
		string[] all_strings = new string[] {
			"Up", "Up Right", "Down Right", "Down", "Down Left", "Up Left"
		};
		int count = 0;
		for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
			if (_valid_dirs.Has(dir)) {
				count += 1;
			}
		}
		// The first pass only sizes the array. Zero matches is the empty-set case, which lists all
		// six.
		if (count == 0) {
			count = 6;
		}

		string[] valid_strings = new string[count];
		int all_idx = 0;
		int valid_idx = 0;
		for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir)) {
			// IsEmpty() lets every direction through in the empty-set case, filling all six slots.
			if (_valid_dirs.Has(dir) || _valid_dirs.IsEmpty()) {
				valid_strings[valid_idx++] = all_strings[all_idx];
			}
			++all_idx;
		}
		return valid_strings;
	}

	/// <summary>
	/// Labels the deception units gathered by UpdateDeception, with the hot hex as the target. The
	/// status tag is the first that applies, in this order: moved (worded by deployment), two
	/// counter flag bits, deployed but redeployment not allowed now, target out of range, can
	/// redeploy, available. The label then gives the counter name, the Up item's name when Up is
	/// set, and the source hex.
	/// </summary>
	public string[] DeceptionUnits() {
		string[] strings = new string[_deception_sel.Count];
		int idx = 0;
		foreach (DeceptionLoc loc in _deception_sel) {
			int index = loc.Index;
			HexCoor hex = loc.Hex;
			bool is_deployed = loc.IsDeployed;
			// Deployed entries index Control's deception list for the hex, and undeployed ones
			// index the hex's ordinary counters, matching the IsDeployed flag set when the list
			// was built.
			Counter counter = is_deployed ? _control.Deception(hex)[index] : _control.Counters(hex)[index];
			UnitItem unit = counter.Unit;
			HexCoor target = _draw.Hot;

			_builder.Clear();
			if (counter.Movement != 0) {
				_builder.Append(is_deployed ? "[Deployed Now] " : "[Has Moved] ");
			}
			else if (counter.HasFlag(2097152u)) {
				_builder.Append("[Is Broken] ");
			}
			else if (counter.HasFlag(64u)) {
				_builder.Append("[Is Fixed] ");
			}
			else if (is_deployed && !_control.CanDeception()) {
				_builder.Append("[Deployed] ");
			}
			else if (!_control.CanDeploy(counter, hex, target, is_deployed)) {
				_builder.Append("[Out of Range] ");
			}
			else if (is_deployed) {
				_builder.Append("[Can Redeploy] ");
			}
			else {
				_builder.Append("[Available] ");
			}

			_builder.Append(_control.CounterName(counter));
			Item up = unit.Up;
			if (up != null) {
				_builder.Append(", ");
				_builder.Append(up.Name);
			}
			_builder.AppendFormat(" at ({0}, {1})", hex.X, hex.Y);
			strings[idx++] = _builder.ToString();
		}
		return strings;
	}

	/// <summary>
	/// Deploys the chosen deception unit to the hot hex, or moves one that is already deployed.
	/// Redeployment is refused up front when Control.CanDeception is false; any other refusal comes
	/// back as Control's message. The info panel shows the target either way.
	/// </summary>
	public void DeceptionSel(int idx) {
		DeceptionLoc loc = _deception_sel[idx];
		int index = loc.Index;
		HexCoor source = loc.Hex;
		bool is_deployed = loc.IsDeployed;
		HexCoor target = _draw.Hot;
		if (is_deployed && !_control.CanDeception()) {
			ErrorMessage(MsgNoDeceptionNow);
			return;
		}
		string message = _control.DeceptionDeploy(index, source, target, is_deployed);
		if (message != "") {
			ErrorMessage(message);
		}
		_info.Output(target);
	}

	public bool AltHighlight() {
		return _draw.AltHighlight;
	}

	public void ToggleHighlight() {
		_draw.AltHighlight = !_draw.AltHighlight;
	}

	public string SideString {
		get { return Misc.SideString(_control.Now.CurrentSide()); }
	}

	public string CommandReport {
		get { return _command_report; }
	}

	/// <summary>
	/// Called when the briefing dialog is dismissed. OnScenarioBrief sets _in_briefing, and the A/I
	/// waits while it is set, so clearing it here lets AICallback act again.
	/// </summary>
	public void OnBriefingOK() {
		_in_briefing = false;
	}

	/// <summary>
	/// Called on the Java timer thread through AITimerTask, so all work is posted to the UI thread.
	/// A tick does nothing unless the A/I has control, no trip fire is being played out
	/// (_is_tripped) and no briefing is open. Otherwise it finishes the action announced on the
	/// previous tick (_ai_ok, then AIOK), honours a stop request, or asks CheckAI for the next
	/// action. A fire, assault or air mission therefore spans two ticks: announce, then resolve.
	/// </summary>
	public void AICallback() {
		Activity a = (Activity)_context;
		a.RunOnUiThread(delegate {
			if (_control.IsAI(SideValue.XNoSide) && !_is_tripped && !_in_briefing) {
				if (_ai_ok) {
					AIOK();
				}
				else if (_ai_stop) {
					StopAI(true);
				}
				else {
					CheckAI();
				}
			}
		});
	}

	/// <summary>
	/// Lists the options of the strategy stored in _strategy_sel by CheckStrategy;
	/// MsgReinforcements supplies the closing parenthesis. Example: an option with Count 3 reads
	/// "Name (3 Reinforcements)".
	/// </summary>
	public string[] StrategyOps() {
		Strategy strategy = _control.Strategies[_strategy_sel];
		string[] strings = new string[strategy.Options.Count];
		for (int idx = 0; idx < strategy.Options.Count; idx++) {
			Operation op = strategy.Options[idx];
			_builder.Clear();
			_builder.Append(op.Name);
			_builder.Append(" (");
			_builder.Append(op.Count);
			_builder.Append(MsgReinforcements);
			strings[idx] = _builder.ToString();
		}
		return strings;
	}

	/// <summary>
	/// Applies option idx of the pending strategy, then asks again because another strategy may
	/// already be waiting. If one is, the strategy dialog is rebuilt for it.
	/// </summary>
	public void StrategySel(int idx) {
		Strategy strategy = _control.Strategies[_strategy_sel];
		_control.ImplementStrategy(_strategy_sel, strategy.Options, idx);
		CheckStrategy(); // in case of consecutive
	}

	/// <summary>
	/// RemoveDialog before ShowDialog makes the Activity create the victory dialog anew instead of
	/// reusing a cached one.
	/// </summary>
	public void OnVictory() {
		try {
			Activity a = (Activity)_context;
			a.RemoveDialog(XVictoryDialog);
			a.ShowDialog(XVictoryDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// Scores from the point of view of Control.FirstSide. Loss points are summed per side over six
	/// categories. total is indexed by the side value cast to int, the same column numbers printed
	/// under the allied (0) and axis (1) headings. Score = objective points minus own loss points
	/// plus the enemy's loss points. Example: 40 objective points, own losses 25 and enemy losses
	/// 60 give 75.
	/// </summary>
	public string Victory() {
		_builder.Clear();
		SideValue me = _control.FirstSide;
		SideValue opp = Misc.OtherSide(me);
		string my_string = Misc.SideString(me);
		string allied_string = Misc.SideString(SideValue.XAlliedSide);
		string axis_string = Misc.SideString(SideValue.XAxisSide);
		int obj_points = _control.ObjectivePoints();
		int[,] losses = new int[6, 2];
		int[,] points = new int[6, 2];
		_control.LossPoints(losses, points);
		int[] total = new int[2];
		for (int idx = 0; idx < 6; idx++) {
			total[0] += points[idx, 0];
			total[1] += points[idx, 1];
		}
		int total_points = obj_points - total[(int)me] + total[(int)opp];
		_builder.AppendFormat("{0} Victory Points: {1}\n", my_string, total_points);
		_builder.AppendFormat("Victory Levels: {0} {1} {2} {3}\n", _control.MajorDefeat, _control.MinorDefeat, _control.MinorVictory, _control.MajorVictory);
		// Levels are tested from the top down. A score at or above MajorVictory is a major
		// victory, at or above MinorVictory a minor victory, at or above MinorDefeat a draw, at or
		// above MajorDefeat a minor defeat, and anything lower a major defeat. With levels -50,
		// -10, 10 and 50, a score of 75 is a major victory and 0 is a draw.
		if (total_points >= _control.MajorVictory) {
			_builder.AppendFormat("Outcome: {0} Major Victory\n\n", my_string);
		}
		else if (total_points >= _control.MinorVictory) {
			_builder.AppendFormat("Outcome: {0} Minor Victory\n\n", my_string);
		}
		else if (total_points >= _control.MinorDefeat) {
			_builder.AppendFormat("Outcome: Draw\n\n");
		}
		else if (total_points >= _control.MajorDefeat) {
			_builder.AppendFormat("Outcome: {0} Minor Defeat\n\n", my_string);
		}
		else {
			_builder.AppendFormat("Outcome: {0} Major Defeat\n\n", my_string);
		}

		_builder.AppendFormat("{0} Side:\n", allied_string);
		_builder.AppendFormat("    Men Losses: {0}, Points: {1}\n", losses[0, 0], points[0, 0]);
		_builder.AppendFormat("    Gun Losses: {0}, Points: {1}\n", losses[1, 0], points[1, 0]);
		_builder.AppendFormat("    Vehicle Losses: {0}, Points: {1}\n", losses[2, 0], points[2, 0]);
		// Categories 4 and 5 are reported together as naval losses and category 3 as air, so the
		// rows are not printed in index order.
		_builder.AppendFormat("    Naval Losses: {0}, Points: {1}\n", losses[5, 0] + losses[4, 0], points[5, 0] + points[4, 0]);
		_builder.AppendFormat("    Air Losses: {0}, Points: {1}\n", losses[3, 0], points[3, 0]);
		_builder.Append("\n");

		_builder.AppendFormat("{0} Side:\n", axis_string);
		_builder.AppendFormat("    Men Losses: {0}, Points: {1}\n", losses[0, 1], points[0, 1]);
		_builder.AppendFormat("    Gun Losses: {0}, Points: {1}\n", losses[1, 1], points[1, 1]);
		_builder.AppendFormat("    Vehicle Losses: {0}, Points: {1}\n", losses[2, 1], points[2, 1]);
		_builder.AppendFormat("    Naval Losses: {0}, Points: {1}\n", losses[5, 1] + losses[4, 1], points[5, 1] + points[4, 1]);
		_builder.AppendFormat("    Air Losses: {0}, Points: {1}\n", losses[3, 1], points[3, 1]);
		_builder.Append("\n");

		_builder.AppendFormat("{0} Objective Points: {1}\n", my_string, obj_points);

		return _builder.ToString();
	}

	/// <summary>
	/// Formats the scenario's rule parameters as tab-separated text, reusing _builder. opt_speed
	/// and axis_speed are only four-space-indented side names placed before each per-side value.
	/// The rows for towed guns, SAM, the Misc.IsOlder-worded wireless intercept or electronic
	/// warfare, nuclear factor and wired bridges appear only when a value is non-zero or a side is
	/// set. Misc.IsOlder also switches pillbox wording to redoubt.
	/// </summary>
	public string ParameterMsg() {
		_builder.Clear();
		Pdata pdata = _control.Parameter;
		string opt_speed;
		string axis_speed;

		opt_speed = "    ";
		opt_speed += Misc.SideString(SideValue.XAlliedSide);
		axis_speed = "    ";
		axis_speed += Misc.SideString(SideValue.XAxisSide);
		_builder.Append(MsgTimeParam);
		// With dawn and dusk turns the two hours are labelled Dawn and Dusk; otherwise the same
		// Dawn() and Dusk() values are labelled Day and Night.
		if (pdata.HasDawnDusk()) {
			_builder.Append(MsgDawn);
			_builder.Append(pdata.Dawn());
			_builder.Append(":00\t");
			_builder.Append(MsgDusk);
			_builder.Append(pdata.Dusk());
			_builder.Append(":00\n");
		}
		else {
			_builder.Append(MsgDay);
			_builder.Append(pdata.Dawn());
			_builder.Append(":00\t");
			_builder.Append(MsgNight);
			_builder.Append(pdata.Dusk());
			_builder.Append(":00\n");
		}
		_builder.Append(MsgDayTurn);
		_builder.Append(pdata.DayDelta());
		_builder.Append(MsgHours);
		_builder.Append("\t");
		_builder.Append(MsgNightTurn);
		_builder.Append(pdata.NightDelta());
		_builder.Append(MsgHours);
		_builder.Append("\n");
		_builder.Append(MsgHasDawnDusk);
		if (pdata.HasDawnDusk()) {
			_builder.Append(MsgYes);
			_builder.Append("\n");
		}
		else {
			_builder.Append(MsgNo);
			_builder.Append("\n");
		}
		_builder.Append("\n");
		_builder.Append(MsgStacking);
		_builder.Append(MsgRoad);
		_builder.Append(pdata.MaxRoad());
		_builder.Append(MsgMen);
		_builder.Append("\t");
		_builder.Append(MsgMaximum);
		_builder.Append(pdata.MaxStack());
		_builder.Append(MsgMen);
		int towed = pdata.TowedLimitation();
		if (towed != 0) {
			_builder.Append("\t");
			_builder.Append(MsgTowed);
			_builder.Append(towed);
			_builder.Append(MsgMen);
		}
		_builder.Append("\n");
		_builder.Append("\n");
		_builder.Append(MsgMisc);
		_builder.Append(MsgFootSpeed);
		_builder.Append(pdata.FootSpeed());
		_builder.Append(" km/hr\t");
		_builder.Append(MsgInfantryDF);
		_builder.Append(pdata.InfantryDF());
		_builder.Append("\n");
		_builder.Append(MsgDiggingIn);
		_builder.Append(pdata.DiggingOK());
		_builder.Append(MsgPerTurn);
		_builder.Append("\t");
		_builder.Append(MsgBunkerOK);
		_builder.Append(pdata.BunkerOK());
		_builder.Append(MsgPerTurn);
		_builder.Append("\n");
		_builder.Append(MsgMineOK);
		_builder.Append(pdata.MineOK());
		_builder.Append(MsgPerTurn);
		_builder.Append("\t");
		_builder.Append(MsgFatigueRec);
		_builder.Append(pdata.Rest());
		_builder.Append("\n");
		_builder.Append(MsgNightMove);
		_builder.Append(pdata.NightMove());
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgAir);
		_builder.Append(pdata.AirAvailable(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgAir);
		_builder.Append(pdata.AirAvailable(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgInt);
		_builder.Append(pdata.AirInterdiction(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgInt);
		_builder.Append(pdata.AirInterdiction(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(MsgIntEffect);
		_builder.Append(pdata.InterdictionEffect());
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgInc);
		_builder.Append(pdata.AirInterception(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgInc);
		_builder.Append(pdata.AirInterception(SideValue.XAxisSide));
		_builder.Append("%\n");
		int idx1 = pdata.SAMInterception(SideValue.XAlliedSide);
		int idx2 = pdata.SAMInterception(SideValue.XAxisSide);
		if (idx1 != 0 || idx2 != 0) {
			_builder.Append(opt_speed);
			_builder.Append(MsgSAM);
			_builder.Append(idx1);
			_builder.Append("%\t");
			_builder.Append(axis_speed);
			_builder.Append(MsgSAM);
			_builder.Append(idx2);
			_builder.Append("%\n");
		}
		int allied_ew = pdata.ElectronicWar(SideValue.XAlliedSide);
		int axis_ew = pdata.ElectronicWar(SideValue.XAxisSide);
		string ew_msg = Misc.IsOlder() ? MsgWI : MsgEW;
		if (allied_ew != 0 || axis_ew != 0) {
			_builder.Append(opt_speed);
			_builder.Append(ew_msg);
			_builder.Append(allied_ew);
			_builder.Append("%\t");
			_builder.Append(axis_speed);
			_builder.Append(ew_msg);
			_builder.Append(axis_ew);
			_builder.Append("%\n");
		}
		double nf1 = pdata.NukeFactor(SideValue.XAlliedSide);
		double nf2 = pdata.NukeFactor(SideValue.XAxisSide);
		if (nf1 != 0 || nf2 != 0) {
			_builder.Append(opt_speed);
			_builder.Append(MsgNukeFactor);
			_builder.Append(nf1);
			_builder.Append("\t");
			_builder.Append(axis_speed);
			_builder.Append(MsgNukeFactor);
			_builder.Append(nf2);
			_builder.Append("\n");
		}
		_builder.Append(opt_speed);
		_builder.Append(MsgRail);
		_builder.Append(pdata.RailCapacity(SideValue.XAlliedSide));
		_builder.Append("\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgRail);
		_builder.Append(pdata.RailCapacity(SideValue.XAxisSide));
		_builder.Append("\n");
		_builder.Append(MsgRailAllow);
		_builder.Append(pdata.RailAllow());
		_builder.Append(" km/hr\n");
		_builder.Append(MsgInfStr);
		_builder.Append(pdata.InfStr());
		_builder.Append(MsgPercentMen);
		_builder.Append(pdata.InfEff());
		_builder.Append(MsgPercentEff);
		_builder.Append("\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgRec);
		_builder.Append(pdata.Recover(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgRec);
		_builder.Append(pdata.Recover(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(MsgRubble);
		_builder.Append(pdata.Rubble());
		_builder.Append("\n");
		_builder.Append(MsgRefuel);
		_builder.Append(pdata.Refuel());
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgDust);
		_builder.Append(pdata.DustSpotting(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgDust);
		_builder.Append(pdata.DustSpotting(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgBreakdown);
		_builder.Append(pdata.Breakdown(SideValue.XAlliedSide));
		_builder.Append("\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgBreakdown);
		_builder.Append(pdata.Breakdown(SideValue.XAxisSide));
		_builder.Append("\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgAirDropLoss);
		_builder.Append(pdata.AirDropLoss(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgAirDropLoss);
		_builder.Append(pdata.AirDropLoss(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(MsgCongestion);
		_builder.Append(Misc.SideString(pdata.CongestionSide()));
		_builder.Append("\t");
		_builder.Append(MsgExpiration);
		_builder.Append(pdata.Expiration());
		_builder.Append(MsgTurns);
		_builder.Append("\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgFrozen);
		_builder.Append(pdata.FrozenPenalty(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgFrozen);
		_builder.Append(pdata.FrozenPenalty(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(MsgInvasionPenalty);
		_builder.Append(Misc.SideString(pdata.InvasionSide()));
		_builder.Append("\t");
		_builder.Append(MsgInvasionPercent);
		_builder.Append(pdata.InvasionPercent());
		_builder.Append("%\n");
		_builder.Append(MsgInvasionLoss);
		_builder.Append(pdata.InvasionLoss());
		_builder.Append("%\n");
		_builder.Append("\n");
		_builder.Append(MsgBridgeValues);
		_builder.Append(opt_speed);
		_builder.Append(MsgBridge);
		_builder.Append(pdata.Bridge(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgBridge);
		_builder.Append(pdata.Bridge(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgPontoon);
		_builder.Append(pdata.PontoonWait(SideValue.XAlliedSide));
		_builder.Append("\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgPontoon);
		_builder.Append(pdata.PontoonWait(SideValue.XAxisSide));
		_builder.Append("\n");
		_builder.Append(MsgLtBridge);
		_builder.Append(pdata.LightBridge());
		_builder.Append("\t");
		_builder.Append(MsgMedBridge);
		_builder.Append(pdata.MediumBridge());
		_builder.Append("\n");
		_builder.Append(MsgHvyBridge);
		_builder.Append(pdata.HeavyBridge());
		_builder.Append("\n");
		if (pdata.WiredSide() != SideValue.XNoSide) {
			string good_guy = Misc.SideString(pdata.WiredSide());
			_builder.Append(MsgWiredSide);
			_builder.Append(good_guy);
			_builder.Append("\t");
			_builder.Append(MsgSmallWired);
			_builder.Append(pdata.SmallWired());
			_builder.Append("%\t");
			_builder.Append(MsgBigWired);
			_builder.Append(pdata.BigWired());
			_builder.Append("%\n");
		}
		_builder.Append("\n");
		_builder.Append(MsgAirLimitation);
		_builder.Append(Msg1Hex);
		_builder.Append(pdata.AirLimitation(1));
		_builder.Append("%\t");
		_builder.Append(Msg2Hexes);
		_builder.Append(pdata.AirLimitation(2));
		_builder.Append("%\n");
		_builder.Append(Msg3Hexes);
		_builder.Append(pdata.AirLimitation(3));
		_builder.Append("%\t");
		_builder.Append(Msg4Hexes);
		_builder.Append(pdata.AirLimitation(4));
		_builder.Append("%\n");
		_builder.Append(Msg5Hexes);
		_builder.Append(pdata.AirLimitation(5));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgAirStrikeHex);
		_builder.Append(pdata.AirStrikeHex(SideValue.XAlliedSide));
		_builder.Append("\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgAirStrikeHex);
		_builder.Append(pdata.AirStrikeHex(SideValue.XAxisSide));
		_builder.Append("\n");
		_builder.Append("\n");
		_builder.Append(MsgArtillery);
		_builder.Append(opt_speed);
		_builder.Append(MsgCB);
		_builder.Append(pdata.Counterbattery(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgCB);
		_builder.Append(pdata.Counterbattery(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgStock);
		_builder.Append(pdata.Stockpile(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgStock);
		_builder.Append(pdata.Stockpile(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgStockFire);
		_builder.Append(pdata.StockpiledFire(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgStockFire);
		_builder.Append(pdata.StockpiledFire(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgSetUp);
		_builder.Append(pdata.SettingUp(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgSetUp);
		_builder.Append(pdata.SettingUp(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgIndirect);
		_builder.Append(pdata.IndirectMod(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgIndirect);
		_builder.Append(pdata.IndirectMod(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append("\n");
		_builder.Append(MsgCombat);
		_builder.Append(MsgFireLow);
		_builder.Append(pdata.FireLow());
		_builder.Append("\t");
		_builder.Append(MsgFireHigh);
		_builder.Append(pdata.FireHigh());
		_builder.Append("\n");
		_builder.Append(MsgAttackerLow);
		_builder.Append(pdata.AttackerLow());
		_builder.Append("\t");
		_builder.Append(MsgAttackerHigh);
		_builder.Append(pdata.AttackerHigh());
		_builder.Append("\n");
		_builder.Append(MsgDefenderLow);
		_builder.Append(pdata.DefenderLow());
		_builder.Append("\t");
		_builder.Append(MsgDefenderHigh);
		_builder.Append(pdata.DefenderHigh());
		_builder.Append("\n");
		_builder.Append("\n");
		_builder.Append(MsgDeception);
		_builder.Append(opt_speed);
		_builder.Append(MsgRange);
		_builder.Append(pdata.DeceptionRange(SideValue.XAlliedSide));
		_builder.Append("\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgRange);
		_builder.Append(pdata.DeceptionRange(SideValue.XAxisSide));
		_builder.Append("\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgEffect);
		_builder.Append(pdata.DeceptionEffect(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgEffect);
		_builder.Append(pdata.DeceptionEffect(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgDamage);
		_builder.Append(pdata.DeceptionDamage(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgDamage);
		_builder.Append(pdata.DeceptionDamage(SideValue.XAxisSide));
		_builder.Append("%\n");
		_builder.Append(opt_speed);
		_builder.Append(MsgDetect);
		_builder.Append(pdata.DeceptionDetect(SideValue.XAlliedSide));
		_builder.Append("%\t");
		_builder.Append(axis_speed);
		_builder.Append(MsgDetect);
		_builder.Append(pdata.DeceptionDetect(SideValue.XAxisSide));
		_builder.Append("%\n");

		_builder.Append("\n");
		_builder.Append(MsgTerrainElev);
		// Grids print three entries per line: an index divisible by 3 starts a new line and the
		// others follow a tab, so indices 0, 3, 6 … open lines. The loop bounds (20 terrains, 17
		// hexsides, 13 classes, 5 conditions) are fixed here and cast straight to their enums.
		for (int idx = 0; idx < 20; idx++) {
			if ((idx % 3) == 0) {
				_builder.Append("\n");
			}
			else {
				_builder.Append("\t");
			}
			Terrain t = (Terrain)idx;
			_builder.Append("    ");
			_builder.Append(Hex.TerrainDesc(t));
			_builder.Append(": ");
			_builder.Append(pdata.Elevation(t));
			_builder.Append(" meters");
		}
		_builder.Append("\n");
		_builder.Append("\n");

		// One movement-cost block per unit class: 20 terrain costs, then 17 hexside costs, each in
		// the three-per-line layout.
		for (int idx0 = 0; idx0 < 13; idx0++) {
			ClassValue c = (ClassValue)idx0;
			_builder.Append(MsgMovementCost);
			_builder.Append(UnitItem.ClassString(c));
			for (int idx = 0; idx < 20; idx++) {
				if ((idx % 3) == 0) {
					_builder.Append("\n");
				}
				else {
					_builder.Append("\t");
				}
				Terrain t = (Terrain)idx;
				_builder.Append("    ");
				_builder.Append(Hex.TerrainDesc(t));
				_builder.Append(": ");
				_builder.Append(pdata.MoveCost(t, c));
				_builder.Append(" MP");
			}
			_builder.Append("\n");
			for (int idx = 0; idx < 17; idx++) {
				if ((idx % 3) == 0) {
					_builder.Append("\n");
				}
				else {
					_builder.Append("\t");
				}
				HexSide hs = (HexSide)idx;
				_builder.Append("    ");
				_builder.Append(Hex.HexSideDesc(hs));
				_builder.Append(": ");
				_builder.Append(pdata.MoveSide(hs, c));
				_builder.Append(" MP");
			}
			_builder.Append("\n");
			_builder.Append("\n");
		}
		for (int idx0 = 0; idx0 < 13; idx0++) {
			ClassValue c = (ClassValue)idx0;
			_builder.Append(MsgMovementMod);
			_builder.Append(UnitItem.ClassString(c));
			// Condition modifiers print two per line, with each even index starting a new line.
			for (int idx = 0; idx < 5; idx++) {
				if ((idx % 2) == 0) {
					_builder.Append("\n");
				}
				else {
					_builder.Append("\t");
				}
				ConditionValue cv = (ConditionValue)idx;
				_builder.Append("    ");
				_builder.Append(Misc.ConditionDesc(cv));
				_builder.Append(": ");
				_builder.Append(pdata.MoveMod(cv, c));
				_builder.Append("%");
			}
			_builder.Append("\n");
			_builder.Append("\n");
		}
		_builder.Append(MsgMovementMods);
		_builder.Append(MsgZOCMultiplier);
		_builder.Append(pdata.ZOCMultiplier());
		_builder.Append("\n");
		_builder.Append(MsgMoveElevMod);
		_builder.Append(pdata.MoveElev());
		_builder.Append(MsgMP100);
		_builder.Append("\n");
		_builder.Append("\n");
		_builder.Append(MsgTerrainMod);
		for (int idx = 0; idx < 20; idx++) {
			if ((idx % 3) == 0) {
				_builder.Append("\n");
			}
			else {
				_builder.Append("\t");
			}
			Terrain t = (Terrain)idx;
			_builder.Append("    ");
			_builder.Append(Hex.TerrainDesc(t));
			_builder.Append(": ");
			_builder.Append(pdata.TerrainMod(t));
			_builder.Append("%");
		}
		_builder.Append("\n");
		_builder.Append("\n");
		_builder.Append(MsgHexSideMod);
		for (int idx = 0; idx < 17; idx++) {
			if ((idx % 3) == 0) {
				_builder.Append("\n");
			}
			else {
				_builder.Append("\t");
			}
			HexSide hs = (HexSide)idx;
			_builder.Append("    ");
			_builder.Append(Hex.HexSideDesc(hs));
			_builder.Append(": ");
			_builder.Append(pdata.HexSideMod(hs));
			_builder.Append("%");
		}
		_builder.Append("\n");
		_builder.Append("\n");
		_builder.Append(MsgCombatMods);
		_builder.Append(MsgImprovedMod);
		_builder.Append(pdata.ImprovedMod());
		_builder.Append("%\t");
		_builder.Append(MsgTrenchMod);
		_builder.Append(pdata.TrenchMod());
		_builder.Append("%\t");
		_builder.Append(MsgBunkerMod);
		_builder.Append(pdata.BunkerMod());
		_builder.Append("%\n");
		if (Misc.IsOlder()) {
			_builder.Append(MsgRedoubtMod);
			_builder.Append(pdata.PillboxMod());
			_builder.Append("%\n");
		}
		else {
			_builder.Append(MsgPillboxMod);
			_builder.Append(pdata.PillboxMod());
			_builder.Append("%\n");
		}
		_builder.Append(MsgBunkerDF);
		_builder.Append(pdata.BunkerDF());
		_builder.Append("\t");
		if (Misc.IsOlder()) {
			_builder.Append(MsgRedoubtDF);
			_builder.Append(pdata.PillboxDF());
			_builder.Append("\t");
		}
		else {
			_builder.Append(MsgPillboxDF);
			_builder.Append(pdata.PillboxDF());
			_builder.Append("\t");
		}
		_builder.Append(MsgElevMod);
		_builder.Append(pdata.ElevationMod());
		_builder.Append("%\n");
		_builder.Append(MsgRangeEffect);
		_builder.Append(pdata.RangeEffect());
		_builder.Append("\n");
		_builder.Append(MsgHardArtillery);
		_builder.Append(pdata.HardArtillery());
		_builder.Append("\t");
		_builder.Append(MsgQualityFire);
		_builder.Append(pdata.QualityFire());
		_builder.Append("\n");
		return _builder.ToString();
	}

	// Implementation

	private string _author = "";
	private string _description = "";
	/// <summary>
	/// Shared scratch for every text-building method. Each method clears it first and returns
	/// ToString(), so no method's result survives the next builder call unless it has been copied
	/// to a string.
	/// </summary>
	private StringBuilder _builder = new StringBuilder(256);
	private Context _context;
	private Control _control;
	private ForcesDraw _draw;
	private HexInfo _info;
	private Toolbar _toolbar;
	private StatusBar _status;
	private int _width;
	private int _height;
	private Toast _error_message;
	private Toast _hex_message;
	/// <summary>
	/// Index scratch passed to HexInfo.GetSelected and to Control calls that return a count
	/// alongside it; only the first count entries matter, and most commands refill it.
	/// </summary>
	private int[] _position = new int[128];
	private System.Random _rand = new System.Random();
	/// <summary>
	/// Hex to centre on at Startup: either the saved hot hex read in GetInterface, or the centre of
	/// gravity of a newly loaded scenario. (-1, -1) means nothing was saved.
	/// </summary>
	private HexCoor _center = new HexCoor(-1, -1);
	/// <summary>
	/// Non-null exactly while the A/I timer runs; ResolveTripFireNow uses this to decide whether to
	/// chain further trip fire.
	/// </summary>
	private Timer _ai_timer;
	/// <summary>
	/// Current step of the A/I turn. NextAIPhase moves it through the cycle, and the value persists
	/// across ticks and turns.
	/// </summary>
	private AIPhase _ai_phase;
	/// <summary>
	/// Set when the A/I has announced a fire, assault or air action whose result AIOK must play on
	/// the next tick.
	/// </summary>
	private bool _ai_ok;
	/// <summary>
	/// Request from an option press of the A/I button to stop after the pending action; StopAI
	/// clears it.
	/// </summary>
	private bool _ai_stop;
	/// <summary>
	/// Fixed-size pools, so at most XMaxSound effects and XMaxMovement movement sounds play at
	/// once; finished slots are reused.
	/// </summary>
	private MediaPlayer[] _sound_player = new MediaPlayer[XMaxSound];
	private MediaPlayer[] _movement_player = new MediaPlayer[XMaxMovement];
	/// <summary>
	/// Selection lists rebuilt just before the matching dialog opens; the dialog's position
	/// callbacks read them by index.
	/// </summary>
	private List<Shooter> _artillery_sel = new List<Shooter>();
	private List<DeceptionLoc> _deception_sel = new List<DeceptionLoc>();
	private List<Scheduled> _scheduled_sel = new List<Scheduled>();
	private List<Counter> _air_sel = new List<Counter>();
	/// <summary>
	/// Divisor of XAIInterval. 1 is normal speed and fast-forward presses double it; any value
	/// other than 1 also mutes sounds through FastAI.
	/// </summary>
	private long _ai_speed = 1L;
	private string _command_report = "";
	/// <summary>
	/// Option bits set in Initialize and passed unchanged to Control.New.
	/// </summary>
	private int _options;
	/// <summary>
	/// Directions offered by the direction dialog; an empty set means all six.
	/// </summary>
	private DirectionSet _valid_dirs;
	/// <summary>
	/// Scratch hex filled through the ref parameter of Control.IsHex when neighbours are scanned.
	/// </summary>
	private HexCoor _thex = new HexCoor(-1, -1);
	/// <summary>
	/// Under A/I, marks that trip fire is in progress so AICallback skips its ticks; SetBlocked
	/// sets this instead of the map block.
	/// </summary>
	private bool _is_tripped;
	private bool _in_briefing;
	private bool _alt_fire;
	/// <summary>
	/// Index of the strategy the strategy dialog is currently offering.
	/// </summary>
	private int _strategy_sel;

	/// <summary>
	/// Dialog ids shared with the hosting Activity, which caches dialogs by id, so each value must
	/// stay distinct.
	/// </summary>
	public const int XFileLoadDialog = 0;
	public const int XAboutDialog = 1;
	public const int XBriefingDialog = 2;
	public const int XVictoryDialog = 3;
	public const int XQuickDialog = 4;
	public const int XStartedDialog = 5;
	public const int XEngineerDialog = 6;
	public const int XArtilleryDialog = 7;
	public const int XReportDialog = 8;
	public const int XArrivedDialog = 9;
	public const int XDeceptionDialog = 10;
	public const int XAirMissionDialog = 11;
	public const int XScheduledDialog = 12;
	public const int XHelpDialog = 13;
	public const int XParameterDataDialog = 14;
	public const int XDirectionDialog = 15;
	public const int XConfirmNextDialog = 16;
	public const int XEndOfScenarioDialog = 17;
	public const int XCommandDialog = 18;
	public const int XAltFireDialog = 19;
	public const int XStrategyDialog = 20;

	private const string XPrefsName = "PzcPrefsFile";
	private const int XMaxSound = 4;
	private const int XMaxMovement = 2;
	private const int XFireDelay = 2000;
	/// <summary>
	/// Base period in milliseconds for A/I ticks and fire delays, divided by _ai_speed.
	/// </summary>
	private const long XAIInterval = 2000L;

	/// <summary>
	/// Writes the user's options, the A/I speed and the view placement to a private preferences
	/// file. Commit writes synchronously before Pause continues.
	/// </summary>
	private void SavePreferences() {
		ISharedPreferences settings = _context.GetSharedPreferences(XPrefsName, FileCreationMode.Private);
		ISharedPreferencesEditor editor = settings.Edit();
		editor.PutBoolean("alt_fire", _alt_fire);
		editor.PutBoolean("sound_on", _info.SoundOn);
		editor.PutBoolean("division", _draw.IsDivision);
		editor.PutInt("highlight", (int)_draw.Highlight);
		editor.PutLong("ai_speed", _ai_speed);
		SaveInterface(editor);
		editor.Commit ();
	}

	private void SaveInterface(ISharedPreferencesEditor editor) {
		// The hot hex is saved as the centre, so after Resume the map reopens on the last hex the
		// user had selected.
		editor.PutInt("center_x", _draw.Hot.X);
		editor.PutInt("center_y", _draw.Hot.Y);
		editor.PutFloat("draw_left", _draw.LeftEdge);
		editor.PutFloat("draw_top", _draw.TopEdge);
		editor.PutFloat("draw_scale", _draw.Scale);
		editor.PutFloat("info_left", _info.LeftEdge);
		editor.PutFloat("info_top", _info.TopEdge);
		editor.PutFloat("info_scale", _info.Scale);
		editor.PutFloat("toolbar_left", _toolbar.LeftEdge);
		editor.PutFloat("toolbar_top", _toolbar.TopEdge);
		editor.PutFloat("toolbar_scale", _toolbar.Scale);
	}

	/// <summary>
	/// Each read sits in its own try, so a value stored with another type falls back to its default
	/// without losing the rest.
	/// </summary>
	private void GetPreferences() {
		ISharedPreferences settings = _context.GetSharedPreferences(XPrefsName, FileCreationMode.Private);
		try { _alt_fire = settings.GetBoolean("alt_fire", false);
		} catch { _alt_fire = false; }
		try { _info.SoundOn = settings.GetBoolean("sound_on", true);
		} catch { _info.SoundOn = true; }
		try { _draw.IsDivision = settings.GetBoolean("division", false);
		} catch { _draw.IsDivision = false; }
		try {
			// The highlight is cleared first, so if applying the stored value (default -1 when
			// nothing is saved) throws, highlighting simply stays off.
			_draw.SetHighlight(HighlightValue.XNoHigh);
			_draw.SetHighlight((HighlightValue)settings.GetInt("highlight", -1));
		} catch { // leave alone
		}
		try { _ai_speed = settings.GetLong("ai_speed", 1L);
		} catch { _ai_speed = 1L; }
		GetInterface(settings);
	}

	/// <summary>
	/// A stored scale of 0 means nothing was saved and leaves that view's scale alone. Edges are
	/// applied even when missing, which sets them to 0. do_layout is false, so no per-view relayout
	/// happens here.
	/// </summary>
	private void GetInterface(ISharedPreferences settings) {
		_center.X = settings.GetInt("center_x", -1);
		_center.Y = settings.GetInt("center_y", -1);
		float dscale = settings.GetFloat("draw_scale", 0);
		if (dscale != 0) {
			_draw.SetScale(dscale, false/*do_layout*/);
		}
		float dleft = settings.GetFloat("draw_left", 0);
		_draw.SetLeftEdge(dleft);
		float dtop = settings.GetFloat("draw_top", 0);
		_draw.SetTopEdge(dtop);
		float iscale = settings.GetFloat("info_scale", 0);
		if (iscale != 0) {
			_info.SetScale(iscale, false/*do_layout*/);
		}
		float ileft = settings.GetFloat("info_left", 0);
		_info.SetLeftEdge(ileft);
		float itop = settings.GetFloat("info_top", 0);
		_info.SetTopEdge(itop);
		float tscale = settings.GetFloat("toolbar_scale", 0);
		if (tscale != 0) {
			_toolbar.SetScale(tscale, false/*do_layout*/);
		}
		float tleft = settings.GetFloat("toolbar_left", 0);
		_toolbar.SetLeftEdge(tleft);
		float ttop = settings.GetFloat("toolbar_top", 0);
		_toolbar.SetTopEdge(ttop);
	}

	/// <summary>
	/// Builds the model and views once per instance and subscribes this class to their events: map
	/// peek, poke and select; info scaling and selection change; toolbar button and scaling. The
	/// two toasts are created here once and later only have their text replaced. The Misc side
	/// names and the modern flag are global settings made before any scenario loads.
	/// </summary>
	private void Initialize() {
		_control = new Control(AssetsFileRead);
		_draw = new ForcesDraw(_context, _control);
		_draw.OnPeek += OnPeek;
		_draw.OnPoke += OnPoke;
		_draw.OnSelect += OnSelect;
		_info = new HexInfo(_context, _control, _draw);
		_info.OnScaling += OnScaling;
		_info.OnSelChange += OnSelChange;
		_toolbar = new Toolbar(_context, _control, _draw);
		_toolbar.OnToolbar += OnToolbar;
		_toolbar.OnScaling += OnScaling;
		_status = new StatusBar(_context, _control);
		_error_message = Toast.MakeText(_context, "", ToastLength.Short);
		_error_message.SetGravity(GravityFlags.Center, 0, 0);
		_hex_message = Toast.MakeText(_context, "", ToastLength.Short);
		_options = 0x807800;
		Misc.SetSides("Israel", "Arab");
		Misc.SetIsModern(true);
		_info.DistScale = "mi";

		// All four children get MATCH_PARENT parameters, but their real positions come from the
		// explicit Layout calls in LayoutPortrait and LayoutLandscape.
		int mm = ViewGroup.LayoutParams.MatchParent;
		AddView(_draw, new LinearLayout.LayoutParams(mm, mm));
		AddView(_info, new LinearLayout.LayoutParams(mm, mm));
		AddView(_toolbar, new LinearLayout.LayoutParams(mm, mm));
		AddView(_status, new LinearLayout.LayoutParams(mm, mm));
		LoadIcons();
		AddPictures();
	}

	/// <summary>
	/// Each of the five nations gets an icon set for the map and a unit set and a picture set for
	/// the info panel, all given by raw resource id.
	/// </summary>
	private void LoadIcons() {
		_draw.LoadIcons(2130837531, NationValue.XIsraelNation);
		_draw.LoadIcons(2130837522, NationValue.XEgyptNation);
		_draw.LoadIcons(2130837540, NationValue.XSyriaNation);
		_draw.LoadIcons(2130837534, NationValue.XJordanNation);
		_draw.LoadIcons(2130837528, NationValue.XIraqNation);

		_info.LoadUnit(2130837532, NationValue.XIsraelNation);
		_info.LoadUnit(2130837523, NationValue.XEgyptNation);
		_info.LoadUnit(2130837541, NationValue.XSyriaNation);
		_info.LoadUnit(2130837535, NationValue.XJordanNation);
		_info.LoadUnit(2130837529, NationValue.XIraqNation);

		_info.LoadPict(2130837530, NationValue.XIsraelNation);
		_info.LoadPict(2130837521, NationValue.XEgyptNation);
		_info.LoadPict(2130837539, NationValue.XSyriaNation);
		_info.LoadPict(2130837533, NationValue.XJordanNation);
		_info.LoadPict(2130837527, NationValue.XIraqNation);

		_info.AxisOnLeft = true;
	}

	/// <summary>
	/// Binds each scenario map file name to its background drawable, then registers unit names with
	/// a picture index for HexInfo. The strings are passed exactly as written, including any
	/// trailing spaces. Indices repeat across nations because each call also names the nation.
	/// </summary>
	private void AddPictures() {
		_draw.SetMapBitmap("73_Started_Sub.map", Resource.Drawable._73_Started_Sub);
		_draw.SetMapBitmap("56_Abu Agheila_Sub.map", Resource.Drawable._56_Abu_Agheila_Sub);
		_draw.SetMapBitmap("56_Gifgafa_Sub.map", Resource.Drawable._56_Gifgafa_Sub);
		_draw.SetMapBitmap("56_Rafah_Sub.map", Resource.Drawable._56_Rafah_Sub);
		_draw.SetMapBitmap("67_Tal_Sub.map", Resource.Drawable._67_Tal_Sub);
		_draw.SetMapBitmap("67_Yoffe_Sub.map", Resource.Drawable._67_Yoffe_Sub);
		_draw.SetMapBitmap("67_Sharon_Sub.map", Resource.Drawable._67_Sharon_Sub);
		_draw.SetMapBitmap("67_El Arish_Sub.map", Resource.Drawable._67_El_Arish_Sub);
		_draw.SetMapBitmap("67_Jebel_Kherim_Sub.map", Resource.Drawable._67_Jebel_Kherim_Sub);
		_draw.SetMapBitmap("67_Gifgafa_Sub.map", Resource.Drawable._67_Gifgafa_Sub);
		_draw.SetMapBitmap("67_Golan_Sub.map", Resource.Drawable._67_Golan_Sub);
		_draw.SetMapBitmap("73_GolanS_Sub.map", Resource.Drawable._73_GolanS_Sub);
		_draw.SetMapBitmap("73_ElMal_Sub.map", Resource.Drawable._73_ElMal_Sub);
		_draw.SetMapBitmap("73_Chinese_Farm_Sub.map", Resource.Drawable._73_Chinese_Farm_Sub);

		// Israel units:
		_info.AddPicture("MG Mendler", 0, NationValue.XIsraelNation);
		_info.AddPicture("MG Peled ", 0, NationValue.XIsraelNation);
		_info.AddPicture("MG Adan", 0, NationValue.XIsraelNation);
		_info.AddPicture("MG Sharon", 0, NationValue.XIsraelNation);
		_info.AddPicture("MG Gonen", 0, NationValue.XIsraelNation);
		_info.AddPicture("MGen. Sharon", 0, NationValue.XIsraelNation);
		_info.AddPicture("MGen. Peled", 0, NationValue.XIsraelNation);
		_info.AddPicture("Brig. Gen. Laskov", 0, NationValue.XIsraelNation);
		_info.AddPicture("BGen. Tal", 0, NationValue.XIsraelNation);
		_info.AddPicture("BGen. Yoffe", 0, NationValue.XIsraelNation);
		_info.AddPicture("BGen. Elazar", 0, NationValue.XIsraelNation);
		_info.AddPicture("COL Shomron", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Mir", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Pfeffer", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Porat", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Peled", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Sarig", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Shapira", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Raviv", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Reshev", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Karen", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Matt", 1, NationValue.XIsraelNation);
		_info.AddPicture("COL Erez", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Wallach", 1, NationValue.XIsraelNation);
		_info.AddPicture("M60A1", 2, NationValue.XIsraelNation);
		_info.AddPicture("155mm Artillery", 3, NationValue.XIsraelNation);
		_info.AddPicture("'56 Infantry Bn", 4, NationValue.XIsraelNation);
		_info.AddPicture("'73 Infantry Co", 4, NationValue.XIsraelNation);
		_info.AddPicture("'56 Infantry Bn (HT)", 5, NationValue.XIsraelNation);
		_info.AddPicture("'67 Infantry Co (HT)", 5, NationValue.XIsraelNation);
		_info.AddPicture("'73 Infantry Co (HT)", 5, NationValue.XIsraelNation);
		_info.AddPicture("Col. Ari", 6, NationValue.XIsraelNation);
		_info.AddPicture("Col. Galinka", 6, NationValue.XIsraelNation);
		_info.AddPicture("Col. Harpaz", 6, NationValue.XIsraelNation);
		_info.AddPicture("Col. Bar-Lev", 6, NationValue.XIsraelNation);
		_info.AddPicture("Col. Aviram", 6, NationValue.XIsraelNation);
		_info.AddPicture("Col. Baron", 6, NationValue.XIsraelNation);
		_info.AddPicture("Col. Gonen", 6, NationValue.XIsraelNation);
		_info.AddPicture("Col. Eitan", 6, NationValue.XIsraelNation);
		_info.AddPicture("Col. Sharon", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Shadmi", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Sela", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Zippori", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Matt", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Adams", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Bar-Kochva", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Avnon", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Mendler", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Gur", 1, NationValue.XIsraelNation);
		_info.AddPicture("Col. Ram", 1, NationValue.XIsraelNation);
		_info.AddPicture("Lt. Col. Eitan", 1, NationValue.XIsraelNation);
		_info.AddPicture("Battalion HQ", 6, NationValue.XIsraelNation);
		_info.AddPicture("25lbr Artillery Bn", 7, NationValue.XIsraelNation);
		_info.AddPicture("107mm Mortar", 8, NationValue.XIsraelNation);
		_info.AddPicture("120mm Mortar", 8, NationValue.XIsraelNation);
		_info.AddPicture("M-50 Sherman", 9, NationValue.XIsraelNation);
		_info.AddPicture("1956 Sherman Upgrade", 9, NationValue.XIsraelNation);
		_info.AddPicture("M-4 Sherman", 10, NationValue.XIsraelNation);
		_info.AddPicture("AMX-13", 11, NationValue.XIsraelNation);
		_info.AddPicture("AMX-13 Co", 11, NationValue.XIsraelNation);
		_info.AddPicture("AMX-13 Recon", 11, NationValue.XIsraelNation);
		_info.AddPicture("'56 Infantry Bn (Mot)", 12, NationValue.XIsraelNation);
		_info.AddPicture("'56 Infantry Co (Mot)", 12, NationValue.XIsraelNation);
		_info.AddPicture("'67 Infantry Co (Mot)", 12, NationValue.XIsraelNation);
		_info.AddPicture("'73 Infantry Co (Mot) ", 12, NationValue.XIsraelNation);
		_info.AddPicture("'56 Engineer Bn", 13, NationValue.XIsraelNation);
		_info.AddPicture("'67 Engineer Co", 13, NationValue.XIsraelNation);
		_info.AddPicture("'73 Engineer Co (MOT)", 13, NationValue.XIsraelNation);
		_info.AddPicture("81mm Mortar", 14, NationValue.XIsraelNation);
		_info.AddPicture("81mm Mortar (Para)", 14, NationValue.XIsraelNation);
		_info.AddPicture("Hvy Mortar Bn", 14, NationValue.XIsraelNation);
		_info.AddPicture("Parachute Co (HT)", 15, NationValue.XIsraelNation);
		_info.AddPicture("'67 Parachute Co (HT)", 15, NationValue.XIsraelNation);
		_info.AddPicture("106mm", 16, NationValue.XIsraelNation);
		_info.AddPicture("106mm Jeep Rcn", 16, NationValue.XIsraelNation);
		_info.AddPicture("106mm Jeep Rcn Co", 16, NationValue.XIsraelNation);
		_info.AddPicture("106mm (Para)", 16, NationValue.XIsraelNation);
		_info.AddPicture("Parachute Co", 17, NationValue.XIsraelNation);
		_info.AddPicture("'67 Parachute Co", 17, NationValue.XIsraelNation);
		_info.AddPicture("'67 Parachute Det", 17, NationValue.XIsraelNation);
		_info.AddPicture("M-51 Sherman", 18, NationValue.XIsraelNation);
		_info.AddPicture("M51 SuperSherman", 18, NationValue.XIsraelNation);
		_info.AddPicture("M48A2", 19, NationValue.XIsraelNation);
		_info.AddPicture("M48A4", 19, NationValue.XIsraelNation);
		_info.AddPicture("Centurion Mk 5", 20, NationValue.XIsraelNation);
		_info.AddPicture("105mm Artillery", 21, NationValue.XIsraelNation);
		_info.AddPicture("120mm Mortar (HT)", 22, NationValue.XIsraelNation);
		_info.AddPicture("'67 Parachute Co (Mot)", 23, NationValue.XIsraelNation);
		_info.AddPicture("'73 Para Co (Mot) ", 23, NationValue.XIsraelNation);
		_info.AddPicture("160mm Mortar", 24, NationValue.XIsraelNation);
		_info.AddPicture("155mm SP", 25, NationValue.XIsraelNation);
		_info.AddPicture("175mm SP", 26, NationValue.XIsraelNation);
		_info.AddPicture("AMX-13 (105)", 27, NationValue.XIsraelNation);
		_info.AddPicture("'73 Bridge Co", 28, NationValue.XIsraelNation);

		// Egypt units:
		_info.AddPicture("'73 Engineer", 0, NationValue.XEgyptNation);
		_info.AddPicture("'56 Infantry Bn", 1, NationValue.XEgyptNation);
		_info.AddPicture("'67 Infantry", 1, NationValue.XEgyptNation);
		_info.AddPicture("'67 Infantry Bn", 1, NationValue.XEgyptNation);
		_info.AddPicture("'73 Infantry Bn", 1, NationValue.XEgyptNation);
		_info.AddPicture("AT-3 Sagger", 2, NationValue.XEgyptNation);
		_info.AddPicture("'73 Engineer (Mot)", 3, NationValue.XEgyptNation);
		_info.AddPicture("T55", 4, NationValue.XEgyptNation);
		_info.AddPicture("COL Talmei", 5, NationValue.XEgyptNation);
		_info.AddPicture("Brigade HQ", 5, NationValue.XEgyptNation);
		_info.AddPicture("152mm Artillery", 6, NationValue.XEgyptNation);
		_info.AddPicture("122mm How", 7, NationValue.XEgyptNation);
		_info.AddPicture("MG Mamoun", 8, NationValue.XEgyptNation);
		_info.AddPicture("MGen. Soliman", 8, NationValue.XEgyptNation);
		_info.AddPicture("MGen. Hussein", 8, NationValue.XEgyptNation);
		_info.AddPicture("MGen. Nasser", 8, NationValue.XEgyptNation);
		_info.AddPicture("MGen. Hassan", 8, NationValue.XEgyptNation);
		_info.AddPicture("MGen. el-Ghoul", 8, NationValue.XEgyptNation);
		_info.AddPicture("Brig. Gen. al Qadi", 8, NationValue.XEgyptNation);
		_info.AddPicture("Brig. Gen. el Abd", 8, NationValue.XEgyptNation);
		_info.AddPicture("BG Ghaly", 8, NationValue.XEgyptNation);
		_info.AddPicture("BG Qabil", 8, NationValue.XEgyptNation);
		_info.AddPicture("BG Oraby", 8, NationValue.XEgyptNation);
		_info.AddPicture("BG Zommor", 8, NationValue.XEgyptNation);
		_info.AddPicture("BG Hafiz", 8, NationValue.XEgyptNation);
		_info.AddPicture("25lbr Artillery Bn", 9, NationValue.XEgyptNation);
		_info.AddPicture("25lbr Artillery Btty", 9, NationValue.XEgyptNation);
		_info.AddPicture("Archer Co", 10, NationValue.XEgyptNation);
		_info.AddPicture("'56 National Guard Bn", 11, NationValue.XEgyptNation);
		_info.AddPicture("'67 National Guard Bn", 11, NationValue.XEgyptNation);
		_info.AddPicture("SU100", 12, NationValue.XEgyptNation);
		_info.AddPicture("SU100 Co", 12, NationValue.XEgyptNation);
		_info.AddPicture("SU100 Bn", 12, NationValue.XEgyptNation);
		_info.AddPicture("'56 Infantry Bn (Mot)", 13, NationValue.XEgyptNation);
		_info.AddPicture("'56 Mobile Platoon", 13, NationValue.XEgyptNation);
		_info.AddPicture("T34 Bn", 14, NationValue.XEgyptNation);
		_info.AddPicture("T34/85", 14, NationValue.XEgyptNation);
		_info.AddPicture("Col. Ali", 15, NationValue.XEgyptNation);
		_info.AddPicture("Col. Mutawally", 15, NationValue.XEgyptNation);
		_info.AddPicture("Sherman", 16, NationValue.XEgyptNation);
		_info.AddPicture("'67 Commando Bn", 17, NationValue.XEgyptNation);
		_info.AddPicture("85mm ATG", 18, NationValue.XEgyptNation);
		_info.AddPicture("122mm BM21", 19, NationValue.XEgyptNation);
		_info.AddPicture("240mm BM24", 19, NationValue.XEgyptNation);
		_info.AddPicture("160mm Mortars", 20, NationValue.XEgyptNation);
		_info.AddPicture("JS-III", 21, NationValue.XEgyptNation);
		_info.AddPicture("57mm AA", 22, NationValue.XEgyptNation);
		_info.AddPicture("57mm S-60", 22, NationValue.XEgyptNation);
		_info.AddPicture("128mm RM 130", 23, NationValue.XEgyptNation);
		_info.AddPicture("T54", 24, NationValue.XEgyptNation);
		_info.AddPicture("'67 Infantry Bn (Mech)", 25, NationValue.XEgyptNation);
		_info.AddPicture("'67 Infantry Bn (BTR152)", 26, NationValue.XEgyptNation);
		_info.AddPicture("85mm D-44", 27, NationValue.XEgyptNation);
		_info.AddPicture("85mm KS18", 27, NationValue.XEgyptNation);
		_info.AddPicture("PT-76", 28, NationValue.XEgyptNation);
		_info.AddPicture("BTR-50", 29, NationValue.XEgyptNation);
		_info.AddPicture("BTR-40", 30, NationValue.XEgyptNation);
		_info.AddPicture("Centurion Mk 3", 31, NationValue.XEgyptNation);
		_info.AddPicture("ZSU-23-4", 32, NationValue.XEgyptNation);
		_info.AddPicture("T62", 33, NationValue.XEgyptNation);
		_info.AddPicture("'73 Infantry Bn (Mech)", 34, NationValue.XEgyptNation);
		_info.AddPicture("BRDM-2/AT-3 Sagger", 35, NationValue.XEgyptNation);
		_info.AddPicture("130mm Gun", 36, NationValue.XEgyptNation);
		_info.AddPicture("100mm D-10", 37, NationValue.XEgyptNation);
		_info.AddPicture("AT-3 Sagger (M)", 38, NationValue.XEgyptNation);

		// Syria units:
		_info.AddPicture("'67 Infantry Bn (Mot)", 0, NationValue.XSyriaNation);
		_info.AddPicture("'67 National Guard Bn", 1, NationValue.XSyriaNation);
		_info.AddPicture("T34/85", 2, NationValue.XSyriaNation);
		_info.AddPicture("Brigade HQ", 3, NationValue.XSyriaNation);
		_info.AddPicture("122mm How", 4, NationValue.XSyriaNation);
		_info.AddPicture("122mm How D-30", 4, NationValue.XSyriaNation);
		_info.AddPicture("BGen Tayan", 5, NationValue.XSyriaNation);
		_info.AddPicture("BGen. Dardari", 5, NationValue.XSyriaNation);
		_info.AddPicture("BG Aslan", 5, NationValue.XSyriaNation);
		_info.AddPicture("Col. Amir", 5, NationValue.XSyriaNation);
		_info.AddPicture("COL Tourkmani", 5, NationValue.XSyriaNation);
		_info.AddPicture("122mm D-74", 6, NationValue.XSyriaNation);
		_info.AddPicture("'67 Infantry Bn (Mech)", 7, NationValue.XSyriaNation);
		_info.AddPicture("152mm Artillery", 8, NationValue.XSyriaNation);
		_info.AddPicture("T55", 9, NationValue.XSyriaNation);
		_info.AddPicture("'73 Infantry Bn (Mech)", 10, NationValue.XSyriaNation);
		_info.AddPicture("AT-3 Sagger (M)", 11, NationValue.XSyriaNation);
		_info.AddPicture("ZSU-23-4", 12, NationValue.XSyriaNation);
		_info.AddPicture("T55 (M)", 13, NationValue.XSyriaNation);
		_info.AddPicture("85mm D-44", 14, NationValue.XSyriaNation);
		_info.AddPicture("BRDM-2/AT-3 Sagger", 15, NationValue.XSyriaNation);
		_info.AddPicture("100mm D-10", 16, NationValue.XSyriaNation);
		_info.AddPicture("130mm Gun", 17, NationValue.XSyriaNation);
		_info.AddPicture("'73 Commando", 18, NationValue.XSyriaNation);
		_info.AddPicture("Group HQ", 19, NationValue.XSyriaNation);
		_info.AddPicture("AT-3 Sagger", 20, NationValue.XSyriaNation);
		_info.AddPicture("PT-76", 21, NationValue.XSyriaNation);
		_info.AddPicture("'73 Infantry Bn", 22, NationValue.XSyriaNation);

		// Jordan units:
		_info.AddPicture("Ferret", 0, NationValue.XJordanNation);
		_info.AddPicture("Centurion Mk 5", 1, NationValue.XJordanNation);
		_info.AddPicture("BG Majali", 2, NationValue.XJordanNation);
		_info.AddPicture("Saracen", 3, NationValue.XJordanNation);
		_info.AddPicture("Saladin", 4, NationValue.XJordanNation);
		_info.AddPicture("25lbr Artillery Btty", 5, NationValue.XJordanNation);

		// Iraq units:
		_info.AddPicture("BRDM-2", 0, NationValue.XIraqNation);
		_info.AddPicture("BMP-1", 1, NationValue.XIraqNation);
		_info.AddPicture("ZSU-23-4", 2, NationValue.XIraqNation);
		_info.AddPicture("T62", 3, NationValue.XIraqNation);
		_info.AddPicture("'73 Infantry Bn (Mech)", 4, NationValue.XIraqNation);
		_info.AddPicture("T55", 5, NationValue.XIraqNation);
		_info.AddPicture("152mm Artillery", 6, NationValue.XIraqNation);
		_info.AddPicture("PT-76", 7, NationValue.XIraqNation);
		_info.AddPicture("122mm How D-30", 8, NationValue.XIraqNation);
		_info.AddPicture("BG Lafta", 9, NationValue.XIraqNation);
		_info.AddPicture("57mm S-60", 10, NationValue.XIraqNation);
	}

	/// <summary>
	/// Stops the A/I (resetting its speed when it was running) and pauses the timers of the three
	/// views.
	/// </summary>
	private void PauseTimers() {
		StopAI(true);
		_info.Pause();
		_draw.Pause();
		_toolbar.Pause();
	}

	/// <summary>
	/// Counterpart of PauseTimers. It does not restart the A/I; Startup does that when the A/I has
	/// control.
	/// </summary>
	private void ResumeTimers() {
		_info.Resume();
		_draw.Resume();
		_toolbar.Resume();
	}

	/// <summary>
	/// Saves the current battle to internal battle.btl: first Control's state, then the author and
	/// description lines that ReadDescription reads back. Nothing is written when the file cannot
	/// be opened.
	/// </summary>
	private void SaveOldScenario() {
		using (TextWriter ostr = InternalFileWrite("battle.btl")) {
			if (ostr != null) {
				_control.Write(ostr);
				WriteDescription(ostr);
				ostr.Flush();
				ostr.Close();
			}
		}
	}

	/// <summary>
	/// With no saved battle, or one that cannot be read (after the error toast), the first scenario
	/// starts and the getting-started dialog opens. Otherwise the saved battle is restored without
	/// a briefing. Startup runs either way.
	/// </summary>
	private void StartNewScenario() {
		_description = "";
		TextReader istr = InternalFileRead("battle.btl");
		// A saved battle that Control cannot read is reported and then treated as missing.
		if (istr != null && !_control.Read(istr, true)) {
			ErrorMessage(MsgErrRead);
			istr = null;
		}
		if (istr == null) {
			istr = AssetsFileRead(_scenario_list[0]);
			if (istr != null) {
				AIControl[] ai = new AIControl[2];
				bool[] fow = new bool[2];
				SetFOW(ai, fow, _scenario_list[0]);
				if (!_control.New(istr, ai, fow, out _command_report, _options)) {
					ErrorMessage(MsgErrRead);
				}
				else {
					ReadDescription(istr);
				}
			}
			// The fallback to the first scenario mirrors LoadFile, and also opens the
			// getting-started dialog.
			_center = _control.CenterOfGravity(null);
			_ai_speed = 1L;
			if (!_control.IsAI(SideValue.XNoSide)) {
				CheckStrategy();
				OnReport();
			}
			if (_description != "") {
				OnScenarioBrief();
			}
			OnGettingStarted();
		}
		else {
			// A restored battle re-reads its author and description from the end of the file, but
			// skips the briefing and report dialogs.
			ReadDescription(istr);
		}
		Startup();
	}

	/// <summary>
	/// Decides who plays which side: manual control without fog of war for one side, A/I with fog
	/// of war for the other. A file name starting with '+' puts the manual side at index 1, and any
	/// other name puts it at index 0. Example: "MDC_Started.scn" makes index 0 manual and index 1
	/// A/I, while "+X.scn" swaps them.
	/// </summary>
	private void SetFOW(AIControl[] ai, bool[] fow, string filename) {
		bool opt_control = (filename[0] == '+');
		int idx = opt_control ? 1 : 0;
		ai[idx] = AIControl.XAIManual;
		fow[idx] = false;
		ai[1 - idx] = AIControl.XAIAuto;
		fow[1 - idx] = true;
	}

	/// <summary>
	/// Scrolls the map and status bar to _center, resets the info panel, and starts the A/I timer
	/// when the A/I is in control.
	/// </summary>
	private void Startup() {
		_draw.Startup(_center);
		_status.SetHex(_center);
		_info.Startup();
		if (_control.IsAI(SideValue.XNoSide)) {
			StartAI();
		}
	}

	/// <summary>
	/// Reads the text after the scenario data. The line where the Control reader stopped is
	/// discarded, the next line is the author, and every remaining line is joined with single
	/// spaces into _description. Example: lines "A" and "B" become "A B". A reader with nothing
	/// left gives a null author and an empty description.
	/// </summary>
	private void ReadDescription(TextReader istr) {
		istr.ReadLine();
		_author = istr.ReadLine();
		_builder.Clear();
		for (string msg = istr.ReadLine(); msg != null; msg = istr.ReadLine()) {
			if (_builder.Length != 0) {
				_builder.Append(' ');
			}
			_builder.Append(msg);
		}
		_description = _builder.ToString();
	}

	/// <summary>
	/// Writes the same two lines that ReadDescription expects after Control.Write's output.
	/// </summary>
	private void WriteDescription(TextWriter ostr) {
		ostr.WriteLine(_author);
		ostr.WriteLine(_description);
	}

	/// <summary>
	/// Reuses one centred short toast, so a new message replaces the previous text.
	/// </summary>
	private void ErrorMessage(string message) {
		_error_message.SetText(message);
		_error_message.Show();
	}

	/// <summary>
	/// Shows a toast near a hex, or centred when the hex is invalid. The hex's pixel position
	/// (offset times scale, minus the scroll edge) becomes an offset from the map view's centre.
	/// That offset is then shifted by half the info panel, which sits below the map in portrait and
	/// left of it in landscape. Example: scale 2, Xoffset 300, LeftEdge 100 and map width 800 give
	/// 600 - 100 - 400 = 100 px right of centre, before the shift.
	/// </summary>
	private void HexMessage(string message, HexCoor hex) {
		if (!hex.IsValid()) {
			ErrorMessage(message);
			return;
		}
		int x_pos = (int)(_draw.Scale * _draw.Xoffset(hex) - _draw.LeftEdge) - _draw.Width / 2;
		int y_pos = (int)(_draw.Scale * _draw.Yoffset(hex) - _draw.TopEdge) - _draw.Height / 2;
		if (_info.Portrait) {
			y_pos -= _info.Height / 2;
		}
		else {
			x_pos += _info.Width / 2;
		}
		_hex_message.SetGravity(GravityFlags.Center, x_pos, y_pos);
		_hex_message.SetText(message);
		_hex_message.Show();
	}

	/// <summary>
	/// Portrait: toolbar across the top, status bar at the bottom, info panel just above the status
	/// bar, and the map filling the gap. Example: height 1000, status 50 and info 200 put the panel
	/// from 750 to 950 and the map from the toolbar height down to 750. The panel is measured again
	/// after it is laid out at the new width, and if its height changed, the map and panel are
	/// placed a second time.
	/// </summary>
	private void LayoutPortrait() {
		_info.SetPortrait(true);
		int info_top = _height - (int)_info.InfoHeight() - (int)_status.InfoHeight();
		int info_bottom = _height - (int)_status.InfoHeight();
		int status_top = _height - (int)_status.InfoHeight();
		_toolbar.Layout(0, 0, _width, (int)_toolbar.InfoHeight());
		_status.Layout(0, status_top, _width, _height);
		_draw.Layout(0, (int)_toolbar.InfoHeight(), _width, info_top);
		_info.Layout(0, info_top, _width, info_bottom);
		int new_top = _height - (int)_info.InfoHeight() - (int)_status.InfoHeight();
		if (info_top != new_top) {
			_draw.Layout(0, (int)_toolbar.InfoHeight(), _width, new_top);
			_info.Layout(0, new_top, _width, info_bottom);
		}
	}

	/// <summary>
	/// Landscape: the info panel is a left column of its own width under the toolbar, with the map
	/// to its right and both above the status bar. Both are placed again if the panel's width
	/// changes after its first layout.
	/// </summary>
	private void LayoutLandscape() {
		_info.SetPortrait(false);
		int info_width = (int)_info.InfoWidth();
		int bottom = _height - (int)_status.InfoHeight();
		_toolbar.Layout(0, 0, _width, (int)_toolbar.InfoHeight());
		_status.Layout(0, bottom, _width, _height);
		_draw.Layout(info_width, (int)_toolbar.InfoHeight(), _width, bottom);
		_info.Layout(0, (int)_toolbar.InfoHeight(), info_width, bottom);
		int new_width = (int)_info.InfoWidth();
		if (info_width != new_width) {
			_draw.Layout(new_width, (int)_toolbar.InfoHeight(), _width, bottom);
			_info.Layout(0, (int)_toolbar.InfoHeight(), new_width, bottom);
		}
	}

	/// <summary>
	/// Opens the briefing only when there is description text; _in_briefing holds the A/I back
	/// until OnBriefingOK.
	/// </summary>
	private void OnScenarioBrief() {
		if (_description != "") {
			_in_briefing = true;
			try {
				Activity a = (Activity)_context;
				a.RemoveDialog(XBriefingDialog);
				a.ShowDialog(XBriefingDialog);
			}
			catch {
			}
		}
	}

	private const string MsgErrRead = "Error reading scenario or battle file";
	private const string MsgNoAttacking = "No attacking units have been selected";
	private const string MsgNoArtillery = "No artillery units with valid targets available";
	private const string MsgNoUnits = "No units have been selected to move";
	private const string MsgNoArrived = "No units have arrived this turn";
	private const string MsgNoScheduled = "There are no reinforcements for this side in this scenario";
	private const string MsgNoDeception = "No Deception Units exist in this scenario";
	private const string MsgNoDeceptionNow = "Deception Unit redeployment is not possible at this time";
	private const string MsgAllUnits = "All units have been considered";
	private const string MsgAirIntercepted = "Air mission intercepted by enemy air units";
	private const string MsgSAMIntercepted = "Air mission intercepted by enemy SAM units";
	private const string MsgRECON = "RECON";
	private const string MsgCARPET = "CARPET";
	private const string MsgSINGLE = "SINGLE USE";
	private const string MsgNIGHT = "NIGHT";
	private const string MsgDaily = "Daily";
	private const string MsgPara = " (Para)";
	private const string MsgGlider = " (Glider)";
	private const string MsgAmphib = " (Amphib)";
	private const string MsgHeli = " (Heli)";
	private const string MsgInfil = " (Infil)";
	private const string MsgTimeParam = "Time Parameters:\r\n";
	private const string MsgDawn = "    Dawn: ";
	private const string MsgDusk = "    Dusk: ";
	private const string MsgDay = "    Day: ";
	private const string MsgNight = "    Night: ";
	private const string MsgDayTurn = "    Day turn: ";
	private const string MsgNightTurn = "    Night turn: ";
	private const string MsgHours = " hours";
	private const string MsgTerrainElev = "Terrain Elevations:";
	private const string MsgMovementCost = "Movement Cost: ";
	private const string MsgMovementMod = "Movement Modifier: ";
	private const string MsgMovementMods = "Movement Modifiers:\r\n";
	private const string MsgZOCMultiplier = "    ZOC Movement Multiplier: ";
	private const string MsgMoveElevMod = "    Movement Elevation Modifier: ";
	private const string MsgMP100 = " MP per 100 meters";
	private const string MsgTerrainMod = "Terrain Combat Modifiers:";
	private const string MsgHexSideMod = "Hexside Combat Modifiers:";
	private const string MsgStacking = "Stacking Limits:\r\n";
	private const string MsgRoad = "    Road: ";
	private const string MsgMaximum = "    Maximum: ";
	private const string MsgTowed = "    Towed Gun: ";
	private const string MsgMen = " men";
	private const string MsgMisc = "Miscellaneous:\r\n";
	private const string MsgFootSpeed = "    Foot Speed: ";
	private const string MsgAir = " Air Availability: ";
	private const string MsgInt = " Air Interdiction: ";
	private const string MsgIntEffect = "    Interdiction Effect: ";
	private const string MsgInc = " Air Interception: ";
	private const string MsgSAM = " SAM Intercept: ";
	private const string MsgEW = " Electronic Warfare: ";
	private const string MsgWI = " Wireless Intercept: ";
	private const string MsgInfantryDF = "    Infantry Defense: ";
	private const string MsgDiggingIn = "    Digging-In: ";
	private const string MsgBunkerOK = "    Bunker Prob: ";
	private const string MsgMineOK = "    Mine Prob: ";
	private const string MsgPerTurn = "% per turn";
	private const string MsgFatigueRec = "    Fatigue Recovery: ";
	private const string MsgNightMove = "    Night Move Disruption: ";
	private const string MsgInfStr = "    Infantry Strength of ";
	private const string MsgPercentMen = "% men = ";
	private const string MsgPercentEff = "% effectiveness";
	private const string MsgLtBridge = "    Light Bridge Strength: ";
	private const string MsgMedBridge = "    Medium Bridge Strength: ";
	private const string MsgHvyBridge = "    Heavy Bridge Strength: ";
	private const string MsgCombat = "Combat Losses (per 1000 combat value):\r\n";
	private const string MsgFireLow = "    Fire Low Value: ";
	private const string MsgFireHigh = "    Fire High Value: ";
	private const string MsgAttackerHigh = "    Attacker High Value: ";
	private const string MsgAttackerLow = "    Attacker Low Value: ";
	private const string MsgDefenderHigh = "    Defender High Value: ";
	private const string MsgRangeEffect = "    Range Effect: ";
	private const string MsgDefenderLow = "    Defender Low Value: ";
	private const string MsgBridge = " Bridge Value: ";
	private const string MsgPontoon = " Pontoon Value: ";
	private const string MsgCombatMods = "Combat Modifiers\r\n";
	private const string MsgElevMod = "    Elevation: ";
	private const string MsgImprovedMod = "    Improved: ";
	private const string MsgTrenchMod = "    Trench: ";
	private const string MsgPillboxMod = "    Pillbox: ";
	private const string MsgRedoubtMod = "    Redoubt: ";
	private const string MsgBunkerMod = "    Bunker: ";
	private const string MsgBunkerDF = "    Bunker Defense: ";
	private const string MsgPillboxDF = "    Pillbox Defense: ";
	private const string MsgRedoubtDF = "    Redoubt Defense: ";
	private const string MsgHasDawnDusk = "    Has Dawn and Dusk Turns: ";
	private const string MsgYes = "Yes";
	private const string MsgNo = "No";
	private const string MsgRailAllow = "    Railroad Movement: ";
	private const string MsgRail = " Rail Capacity: ";
	private const string MsgCB = " Counterbattery: ";
	private const string MsgRec = " Unit Recovery: ";
	private const string MsgRubble = "    Rubble Fire Value: ";
	private const string MsgCongestion = "    Congestion Side: ";
	private const string MsgStock = " Stockpiling: ";
	private const string MsgStockFire = " Stockpile Fire: ";
	private const string MsgSetUp = " Artillery Set Up: ";
	private const string MsgRefuel = "    Refuel Percentage: ";
	private const string MsgIndirect = " Indirect Mod: ";
	private const string MsgArtillery = "Artillery Values:\r\n";
	private const string MsgDust = " Dust Spotting: ";
	private const string MsgBreakdown = " Breakdown: ";
	private const string MsgAirLimitation = "Air Limitation:\r\n";
	private const string Msg1Hex = "    Visibility 1 Hex: ";
	private const string Msg2Hexes = "    Visibility 2 Hexes: ";
	private const string Msg3Hexes = "    Visibility 3 Hexes: ";
	private const string Msg4Hexes = "    Visibility 4 Hexes: ";
	private const string Msg5Hexes = "    Visibility 5 Hexes: ";
	private const string MsgDeception = "Deception Values\r\n";
	private const string MsgRange = " Range: ";
	private const string MsgEffect = " Effect: ";
	private const string MsgDamage = " Damage: ";
	private const string MsgDetect = " Detect: ";
	private const string MsgAirStrikeHex = " Air Strike Limit: ";
	private const string MsgAirDropLoss = " Air Drop Loss: ";
	private const string MsgBridgeValues = "Bridge Values:\r\n";
	private const string MsgWiredSide = "    Wired Bridge Side: ";
	private const string MsgSmallWired = "    Sm Bridge Wired Prob: ";
	private const string MsgBigWired = "    Lg Bridge Wired Prob: ";
	private const string MsgTurns = " turns";
	private const string MsgExpiration = "    Expiration: ";
	private const string MsgFrozen = " Frozen Penalty: ";
	private const string MsgInvasionPenalty = "    Invasion Penalty: ";
	private const string MsgInvasionPercent = "    Invasion Percent: ";
	private const string MsgInvasionLoss = "    Invasion Loss: ";
	private const string MsgNukeFactor = " Nuke Factor: ";
	private const string MsgHardArtillery = "    Art Hard Target Mod: ";
	private const string MsgQualityFire = "    Quality Fire Mod: ";
	private const string MsgNoBridge = "No valid bridge or AT ditch exists adjacent to current Hot Spot hex";
	private const string MsgDefault = "*** No changes in command ***";
	private const string MsgAIControl = "This turn is under A/I control";
	private const string MsgEmptyHex = "Cannot fire on empty hex";
	private const string MsgNoChemNuke = "No valid units with chemical or nuclear weapons have been selected";
	private const string MsgReinforcements = " Reinforcements)";
	private const string MsgNotDemolition = "Demolition not Triggered";
	private const string MsgDemolition = "Demolition Triggered";

	/// <summary>
	/// Firing sound tables, indexed by the row number FireEffects derives from the unit type. Each
	/// row holds raw resource ids, and one is picked at random; an empty row means that row fires
	/// silently.
	/// </summary>
	private int[][] _weapon_dat = new int[][] {
		new int[] { },
		new int[] { 2130968662, 2130968663, 2130968664, 2130968665, 2130968666, 2130968667, 2130968668},
		new int[] { 2130968700, 2130968701, 2130968702},
		new int[] { 2130968709, 2130968710, 2130968711},
		new int[] { 2130968718, 2130968719, 2130968720},
		new int[] { 2130968731, 2130968732, 2130968733},
		new int[] { 2130968743, 2130968744, 2130968745},
		new int[] { 2130968754, 2130968755},
		new int[] { 2130968765, 2130968766, 2130968767},
		new int[] { 2130968779, 2130968780, 2130968781, 2130968782},
		new int[] { 2130968593, 2130968594, 2130968595},
		new int[] { 2130968599, 2130968600, 2130968601},
		new int[] { 2130968607, 2130968608, 2130968609},
		new int[] { 2130968619, 2130968620, 2130968621},
		new int[] { 2130968629, 2130968630, 2130968631, 2130968632, 2130968633, 2130968634, 2130968635},
		new int[] { 2130968643, 2130968644, 2130968645, 2130968646, 2130968647, 2130968648, 2130968649},
		new int[] { },
		new int[] { },
		new int[] { },
		new int[] { },
		new int[] { 2130968672, 2130968673, 2130968674},
		new int[] { 2130968678, 2130968679, 2130968680},
		new int[] { },
		new int[] { 2130968684, 2130968685, 2130968686},
		new int[] { 2130968690, 2130968691, 2130968692},
		new int[] { },
		new int[] { 2130968693},
	};
	/// <summary>
	/// Explosion sounds with the same row numbering as _weapon_dat. Row 26, which FireEffects uses
	/// for units with one flag bit, has no explosion sound.
	/// </summary>
	private int[][] _explosion_dat = new int[][] {
		new int[] { },
		new int[] { 2130968650, 2130968651, 2130968652, 2130968653, 2130968654, 2130968655, 2130968656},
		new int[] { 2130968694, 2130968695, 2130968696},
		new int[] { 2130968703, 2130968704, 2130968705},
		new int[] { 2130968712, 2130968713, 2130968714},
		new int[] { 2130968721, 2130968722, 2130968723},
		new int[] { 2130968734, 2130968735, 2130968736},
		new int[] { 2130968746, 2130968747},
		new int[] { 2130968756, 2130968757, 2130968758},
		new int[] { 2130968768, 2130968769, 2130968770, 2130968771},
		new int[] { 2130968583, 2130968584, 2130968585},
		new int[] { 2130968596, 2130968597, 2130968598},
		new int[] { 2130968602, 2130968603, 2130968604},
		new int[] { 2130968610, 2130968611, 2130968612},
		new int[] { 2130968622, 2130968623, 2130968624, 2130968625, 2130968626, 2130968627, 2130968628},
		new int[] { 2130968636, 2130968637, 2130968638, 2130968639, 2130968640, 2130968641, 2130968642},
		new int[] { },
		new int[] { },
		new int[] { },
		new int[] { },
		new int[] { 2130968669, 2130968670, 2130968671},
		new int[] { 2130968675, 2130968676, 2130968677},
		new int[] { },
		new int[] { 2130968681, 2130968682, 2130968683},
		new int[] { 2130968687, 2130968688, 2130968689},
		new int[] { },
		new int[] { },
	};
	/// <summary>
	/// Movement sounds indexed by unit class. Row 0 also serves units on foot and row 10 serves
	/// counters with the flag that MoveSound tests; an empty row plays nothing.
	/// </summary>
	private int[][] _movement_dat = new int[][] {
		new int[] { 2130968576, 2130968577, 2130968578, 2130968579, 2130968580, 2130968581, 2130968582},
		new int[] { 2130968657, 2130968658, 2130968659, 2130968660, 2130968661},
		new int[] { 2130968697, 2130968698, 2130968699},
		new int[] { 2130968706, 2130968707, 2130968708},
		new int[] { 2130968715, 2130968716, 2130968717},
		new int[] { 2130968724, 2130968725, 2130968726, 2130968727, 2130968728, 2130968729},
		new int[] { 2130968737, 2130968738, 2130968739, 2130968740, 2130968741, 2130968742},
		new int[] { 2130968748, 2130968749, 2130968750, 2130968751},
		new int[] { 2130968759, 2130968760, 2130968761, 2130968762, 2130968763, 2130968764},
		new int[] { 2130968772, 2130968773, 2130968774, 2130968775, 2130968776, 2130968777, 2130968778},
		new int[] { 2130968586, 2130968587, 2130968588, 2130968589, 2130968590, 2130968591, 2130968592},
		new int[] { },
		new int[] { 2130968605, 2130968606},
		new int[] { 2130968613, 2130968614, 2130968615, 2130968616, 2130968617, 2130968618},
	};
	/// <summary>
	/// Bundled scenario assets. Position 0 is what starts when no battle is saved, and positions
	/// are the indices that LoadFile receives.
	/// </summary>
	private string[] _scenario_list = new string[] {
		"MDC_Started.scn",
		"MDC_56_Abu Agheila.scn",
		"MDC_56_Gifgafa.scn",
		"MDC_56_Rafah.scn",
		"MDC_67_Tal_Div_ALT.scn",
		"MDC_67_Yoffe_Div_ALT.scn",
		"MDC_67_Sharon_Div_ALT.scn",
		"MDC_67_El Arish.scn",
		"MDC_67_Jebel_Kherim.scn",
		"MDC_67_Gifgafa.scn",
		"MDC_67_Golan_ALT.scn",
		"MDC_73_Golan2.scn",
		"MDC_73_Golan3.scn",
		"MDC_73_Chinese Farm.scn",
	};

	/// <summary>
	/// Direction-dialog callback set by OnWMD. The dialog listed all six directions, so idx
	/// converts directly. The selected unit chosen by GetChemNukeIndex, which also sets the fire
	/// type, is moved to slot 0 and fires alone (count 1) at the neighbouring hex in that
	/// direction. If IsHex finds no neighbour, nothing happens.
	/// </summary>
	private void UseWMD(int idx) {
		DirectionValue dir = Direction.IntToDirection(idx);
		HexCoor hot = _draw.Hot;
		int count; _info.GetSelected(_position, out count);
		AltFireValue fire_value = AltFireValue.XNormalFire;
		int idxx = _control.GetChemNukeIndex(_position, count, hot, ref fire_value);
		_position[0] = _position[idxx];
		if (_control.IsHex(dir, hot, ref _thex)) {
			ResolveFire(hot, _position, 1, _thex, fire_value);
		}
	}

	/// <summary>
	/// Run() executes on the Java Timer's own thread; it only forwards to AICallback, which posts
	/// the work to the UI thread.
	/// </summary>
	private class AITimerTask : TimerTask {
		MainLayout _main;

		public AITimerTask(MainLayout main) {
			_main = main;
		}

		public override void Run() {
			_main.AICallback();
		}
	}

	/// <summary>
	/// Stops players without releasing them; PlaySoundId releases a player when it reuses that
	/// slot. Any exception ends the loop and is only logged.
	/// </summary>
	private void StopCombatSounds() {
		try {
			for (int idx = 0; idx < XMaxSound; idx++) {
				MediaPlayer player = _sound_player[idx];
				if (player != null) {
					player.Stop();
				}
			}
		}
		catch {
			System.Console.WriteLine("StopCombatSounds EXCEPTION");
		}
	}

	private void StopMovementSound() {
		try {
			for (int idx = 0; idx < XMaxMovement; idx++) {
				MediaPlayer player = _movement_player[idx];
				if (player != null) {
					player.Stop();
				}
			}
		}
		catch {
			System.Console.WriteLine("StopMovementSound EXCEPTION");
		}
	}

	// user response and internal events
	private void OnTravelMode() {
		// Template for the unit commands below. A blocked map is ignored silently and an A/I turn
		// gets a toast. Otherwise the selected counters of the hot hex go to the matching Control
		// ...X call, and any non-empty reply is shown at that hex.
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.TravelModeX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnRailMode() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.RailModeX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnDamageRail() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.DamageRailX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnReconSpotting() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.GroundReconX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnGoOnFoot() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.OnFootX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnPatrolling() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.OnPatrollingX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnRemove() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.RemoveX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnDamageFerry() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.DamageFerryX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnBuyBullet() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.BuyBulletX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnDiggingIn() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor warm = _draw.Hot;
		string message = _control.DiggingInX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	/// <summary>
	/// Plays the sound of the counter that Control reports as moving among the selection; there is
	/// no sound when Control returns null.
	/// </summary>
	private void MoveSound(HexCoor hex, int[] position, int count) {
		Counter counter = _control.MovingUnit(hex, position, count);
		if (counter != null) {
			MoveSound(hex, counter);
		}
	}

	/// <summary>
	/// The row is the unit class, replaced by 0 for a unit on foot and then by 10 for counters with
	/// one flag bit, so the flag wins over being on foot.
	/// </summary>
	private void MoveSound(HexCoor hex, Counter counter) {
		UnitItem unit = counter.Unit;
		int sound = (int)unit.Class;
		if (_control.IsOnFoot(counter)) {
			sound = 0;
		}
		if (counter.HasFlag(524288u)) {
			sound = 10;
		}
		MoveSound(sound);
	}

	/// <summary>
	/// Random entry of a row. NextDouble is in [0, 1), so the index lies in 0 to total - 1; for
	/// example, total 7 and 0.99 give 6.
	/// </summary>
	private void MoveSound(int sound) {
		int total = _movement_dat[sound].Length;
		if (total == 0) { // jic
			return;
		}
		int idx = (int)(total * _rand.NextDouble());
		PlayMovementId(_movement_dat[sound][idx]);
	}

	/// <summary>
	/// Picks a sound row from the firing unit's type. Type 8 with hard attack above soft attack
	/// uses row 6, one unit flag bit forces row 26, and type 25 plays as row 1. weapon true plays
	/// the firing sound and false the explosion for the same shot. A firing index of -1, which
	/// FiringSelect returns when only HQs are selected, stays silent.
	/// </summary>
	private void FireEffects(int firing, HexCoor from, HexCoor to, bool weapon, AltFireValue fire_value) {
		if (firing == -1) {
			return;
		}
		Counter counter = _control.Counters(from)[firing];
		UnitItem unit = counter.Unit;
		int sound = (int)unit.Type;

		// special cases
		if (sound == 8) {
			if (unit.HardAttack > unit.SoftAttack) {
				sound = 6;
			}
		}
		if (unit.HasFlag(16384u)) {
			sound = 26;
		}
		if (sound == 25) {
			sound = 1;
		}

		if (weapon) {
			// A firing sound plays for normal fire, and for other fire types only when the counter
			// lacks extended flag 28; explosions are not filtered this way.
			if ((fire_value == AltFireValue.XNormalFire) || !counter.HasXFlag(28)) {
				WeaponSound(sound); // normal firing, attack on empty hex, or standoff
			}
		}
		else {
			ExplosionSound(sound, fire_value); // subsequent explosions from same firing
		}
	}

	/// <summary>
	/// Chooses a sound by aircraft type, with a night variant selected by unit flag bit 64.
	/// Fighters and any other type share the default pair.
	/// </summary>
	private void AircraftSound(Counter air_counter) {
		UnitItem unit = air_counter.Unit;
		bool night = unit.HasFlag(64u);
		switch (unit.Type) {
			case TypeValue.XBomberType:
			case TypeValue.XHvyBomberType:
				PlaySoundId(night ? 2130968799 : 2130968791);
				break;
			case TypeValue.XReconAirType:
				PlaySoundId(night ? 2130968798 : 2130968784);
				break;
			case TypeValue.XFighterType:
			default:
				PlaySoundId(night ? 2130968800 : 2130968794);
				break;
		}
	}

	private void AAFireEffects(int firing, HexCoor from, HexCoor to) {
		WeaponSound(9); // anti-aircraft
	}

	/// <summary>
	/// Skipped while sound is off. The catch also absorbs a row number beyond the table.
	/// </summary>
	private void WeaponSound(int sound) {
		if (_info.SoundOn) {
			try {
				int total = _weapon_dat[sound].Length;
				if (total != 0) { // jic
					int idx = (int)(total * _rand.NextDouble());
					PlaySoundId(_weapon_dat[sound][idx]);
				}
			}
			catch {
			}
		}
	}

	/// <summary>
	/// Persistent and non-persistent fire share one sound and nuclear fire has another; every other
	/// fire type picks from its explosion row as WeaponSound does.
	/// </summary>
	private void ExplosionSound(int sound, AltFireValue fire_value) {
		if (_info.SoundOn) {
			if (fire_value == AltFireValue.XPersistentFire || fire_value == AltFireValue.XNonPersistFire) {
				PlaySoundId(2130968793);
			}
			else if (fire_value == AltFireValue.XNukeFire) {
				PlaySoundId(2130968805);
			}
			else {
				try {
					int total = _explosion_dat[sound].Length;
					if (total != 0) { // jic
						int idx = (int)(total * _rand.NextDouble());
						PlaySoundId(_explosion_dat[sound][idx]);
					}
				}
				catch {
				}
			}
		}
	}

	/// <summary>
	/// Misc.random() times 4, truncated, picks one of four sounds; any value outside 1 to 3 falls
	/// to the default.
	/// </summary>
	private void MineSound() {
		switch ((int)(Misc.random() * 4)) {
			case 1: PlaySoundId(2130968802); break;
			case 2: PlaySoundId(2130968803); break;
			case 3: PlaySoundId(2130968804); break;
			case 0:
			default: PlaySoundId(2130968801); break;
		}
	}

	private void BombSound(bool is_carpet) {
		if (is_carpet) {
			PlaySoundId(2130968792);
		}
		else {
			PlaySoundId(2130968790);
		}
	}

	private void AssaultSound() {
		switch ((int)(Misc.random() * 4)) {
			case 1: PlaySoundId(2130968787); break;
			case 2: PlaySoundId(2130968788); break;
			case 3: PlaySoundId(2130968789); break;
			case 0:
			default: PlaySoundId(2130968786); break;
		}
	}

	private void ChargeSound() {
	}

	/// <summary>
	/// Plays an effect in the first pool slot that is empty or no longer playing, releasing that
	/// slot's old player first. When all XMaxSound slots are busy, the sound is dropped. Nothing
	/// plays while sound is off or the A/I runs faster than normal. MediaPlayer.Create returns null
	/// when the resource cannot be prepared, which leaves the slot empty.
	/// </summary>
	private void PlaySoundId(int id) {
		if (!_info.SoundOn || FastAI()) {
			return;
		}
		try {
			for (int idx = 0; idx < XMaxSound; idx++) {
				if ((_sound_player[idx] == null) || !_sound_player[idx].IsPlaying) {
					if (_sound_player[idx] != null) {
						_sound_player[idx].Release();
					}
					_sound_player[idx] = MediaPlayer.Create(_context, id);
					if (_sound_player[idx] != null) {
						_sound_player[idx].Start();
					}
					break;
				}
			}
		}
		catch {
			System.Console.WriteLine("PlaySoundId EXCEPTION");
		}
	}

	/// <summary>
	/// Same slot logic on the separate XMaxMovement pool, so movement never takes an effect's slot.
	/// </summary>
	private void PlayMovementId(int id) {
		if (!_info.SoundOn || FastAI()) {
			return;
		}
		try {
			for (int idx = 0; idx < XMaxMovement; idx++) {
				if ((_movement_player[idx] == null) || !_movement_player[idx].IsPlaying) {
					if (_movement_player[idx] != null) {
						_movement_player[idx].Release();
					}
					_movement_player[idx] = MediaPlayer.Create(_context, id);
					if (_movement_player[idx] != null) {
						_movement_player[idx].Start();
					}
					break;
				}
			}
		}
		catch {
			System.Console.WriteLine("PlayMovementId EXCEPTION");
		}
	}

	/// <summary>
	/// Shows the firing range of the first selected counter that is not an HQ. When that hex's side
	/// is under fog of war, the highlight is cleared instead.
	/// </summary>
	private void SetRangeOn(HexCoor from, int[] position, int count) {
		int firing = FiringSelect(from, position, count);
		if (firing == -1) {
			return; // all HQ
		}
		Counter counter = _control.Counters(from)[firing];
		UnitItem unit = counter.Unit; // jic
		SideValue side = _control.TopSide(from);
		if (!_control.IsFOW(side)) {
			if (_draw.Highlight != HighlightValue.XRangeHigh) {
				_draw.SetHighlight(HighlightValue.XRangeHigh);
			}
			_draw.SetRange(counter, from);
		}
		else {
			_draw.SetHighlight(HighlightValue.XNoHigh);
		}
	}

	/// <summary>
	/// Poke in fire mode. Poking the firer's own hex only refreshes the range overlay. With
	/// alternate fire enabled and possible, the choice goes to the alt-fire dialog, whose selection
	/// arrives in AltFireSel. Otherwise normal fire happens only at a hex with known or unknown
	/// units, and an empty target is ignored without a message.
	/// </summary>
	private void Fire() {
		int count; _info.GetSelected(_position, out count);
		if (count == 0) {
			return;
		}
		HexCoor from = _draw.Hot;
		HexCoor to = _draw.Warm;
		if (from == to) {
			SetRangeOn(from, _position, count); // probably missed center on hex
			return;
		}
		if (_alt_fire && _control.CanAltFire(from, _position, count)) {
			SelAltFire(from, _position, count);
		}
		else {
			if (_control.ForcesInHex(to) || _control.UnknownInHex(to)) {
				DoFire(AltFireValue.XNormalFire);
			}
		}
	}

	/// <summary>
	/// Validates and launches a shot from Hot at Warm with the current selection, read again here
	/// because the dialog path calls this later. Empty targets for normal fire and Control's
	/// refusals are reported at the target hex.
	/// </summary>
	private void DoFire(AltFireValue fire_value) {
		HexCoor from = _draw.Hot;
		HexCoor to = _draw.Warm;
		int count; _info.GetSelected(_position, out count);
		if (fire_value == AltFireValue.XNormalFire) {
			if (!_control.ForcesInHex(to) && !_control.UnknownInHex(to)) {
				HexMessage(MsgEmptyHex, to);
				return;
			}
		}
		string message = _control.CanFireX(_position, count, from, to, fire_value);
		if (message != "") {
			HexMessage(message, to);
			return;
		}
		ResolveFire(from, _position, count, to, fire_value);
	}

	/// <summary>
	/// A shot in two stages. At once: leave fire mode, drop an assault aimed elsewhere, let Control
	/// pick the target counter for the first firer, flash, play the firing sound, and block the
	/// map. After FireDelay (2000 ms for a human, 2000 / _ai_speed under A/I): play the explosion,
	/// resolve with Control.Fire, show the result, unblock, revalidate the assault, stay in fire
	/// mode only if the same units can still fire at that hex, and check trip fire from the firer's
	/// hex.
	/// </summary>
	private void ResolveFire(HexCoor from, int[] position, int count, HexCoor to, AltFireValue fire_value) {
		_draw.FireMode = false;
		if (_control.Defend.IsValid() && (to != _control.Defend)) {
			_control.AssaultReset();
		}
		int target = _control.GetBestTarget(position[0], from, to);
		_control.SetFlash(position, count, from, to, target);
		int firing = FiringSelect(from, position, count);
		FireEffects(firing, from, to, true, fire_value); // before so mortar can not hear blasts
		_draw.IsBlocked = true;
		new Handler().PostDelayed(delegate { // allow mortar sound in background
			FireEffects(firing, from, to, false, fire_value); // after
			_control.ClearFlash();
			string message = _control.Fire(from, to, position, count, target, fire_value);
			_draw.SetMessage(message, to);
			_draw.IsBlocked = false;
			_control.AssaultValidate();
			_draw.FireMode = _control.CanFire(position, count, from, to, fire_value, false/*in_assault*/);
			if (!_draw.FireMode && (_draw.Highlight == HighlightValue.XRangeHigh)) {
				_draw.SetHighlight(HighlightValue.XNoHigh);
			}
			CheckTripFire(from, false, false); // neutral because of counting, now check whether triggered
		}, FireDelay());
	}

	private void SelAltFire(HexCoor from, int[] position, int count) {
		try {
			Activity a = (Activity)_context;
			a.RemoveDialog(XAltFireDialog);
			a.ShowDialog(XAltFireDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// Returns the first selected counter index, in selection order, that is not an HQ, or -1 when
	/// every selected counter is an HQ or nothing is selected.
	/// </summary>
	private int FiringSelect(HexCoor from, int[] position, int count) {
		for (int idx = 0; idx < count; idx++) {
			Counter counter = _control.Counters(from)[position[idx]];
			UnitItem unit = counter.Unit;
			if (!unit.IsHQ()) {
				return position[idx];
			}
		}
		return -1;
	}

	/// <summary>
	/// Column move along the drawn walk. Each step moves only the top counter of the leading hex.
	/// While the hex it left is empty, a neighbour holding the same division organisation and not
	/// yet used in this step moves in, and the refill repeats from that neighbour, so the column
	/// follows its head. Trace: the head steps from A to B, A empties, neighbour C moves to A, C
	/// empties, D moves to C, until no candidate remains. A refused step or refill ends the whole
	/// walk, and the head's last hex becomes Hot.
	/// </summary>
	private void ColumnMove() {
		if (_control.Counters(_draw.Hot).Count == 0) {
			ErrorMessage(MsgNoUnits);
			_draw.Walk.Clear();
			return;
		}
		// The division organisation is taken from the top counter of the starting hex and used for
		// every refill along the walk.
		Counter first = _control.Counters(_draw.Hot)[0];
		UnitItem unit = first.Unit;
		Item org = Item.DivisionOrg(unit);
		HexCoor from = new HexCoor(-1, -1);
		HexCoor to = new HexCoor(-1, -1);
		HexCoor last_to = new HexCoor(-1, -1);
		for (int i = 0; i < _draw.Walk.Count; ++i) {
			List<HexCoor> locations = new List<HexCoor>();
			from.Set((i > 0) ? _draw.Walk[i - 1] : _draw.Hot);
			to.Set(_draw.Walk[i]);
			if (!ColumnMove(from, to)) {
				break;
			}
			locations.Add(new HexCoor(to));
			last_to.Set(to);
			bool stopped = false;
			while (_control.Counters(from).Count == 0) {
				HexCoor adjacent = GetAdjLocation(from, org, locations);
				if ((adjacent == null) || !adjacent.IsValid()) {
					break;
				}
				if (!ColumnMove(adjacent, from)) {
					stopped = true;
					break;
				}
				locations.Add(new HexCoor(from));
				to.Set(from);
				from.Set(adjacent);
			}
			if (stopped) {
				break;
			}
		}
		if (last_to.IsValid()) {
			_draw.SetHot(last_to);
			_status.SetHex(last_to);
			_info.Output(last_to);
		}
		_draw.Walk.Clear();
	}

	/// <summary>
	/// Picks one neighbour of from that holds a counter of org and is not in previous, letting
	/// Clash.Selection decide which candidate is kept as each one is offered. Returns (-1, -1) when
	/// none qualifies.
	/// </summary>
	private HexCoor GetAdjLocation(HexCoor from, Item org, List<HexCoor> previous) {
		Clash.Selection chooser = new Clash.Selection(Misc.Randd);
		HexCoor result = new HexCoor(-1, -1);
		Direction dir = new Direction(DirectionValue.UpDir);
		while (dir.Valid()) {
			if (_control.IsHex(dir.Value, from, ref _thex)) {
				if (_control.HasOrg(_thex, org)) {
					if (!previous.Contains(_thex)) {
						if (chooser.Select()) {
							result.Set(_thex);
						}
					}
				}
			}
			dir.Next();
		}
		return result;
	}

	/// <summary>
	/// Moves only counter 0 of from, as a single unit. It is switched to travel mode first unless
	/// it has flag bit 256. Returns false for an empty hex, a refused step or a stoppage.
	/// </summary>
	private bool ColumnMove(HexCoor from, HexCoor to) {
		if (_control.Counters(from).Count == 0) {
			return false;
		}
		_position[0] = 0;
		int count = 1;
		Counter counter = _control.Counters(from)[0];
		if (!counter.HasFlag(256u)) {
			_control.TravelModeX(from, _position, count);
		}
		if (!Step(from, to, _position, ref count)) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Moves the whole selection hex by hex along the walk. count is passed by reference because
	/// mines can reduce it, and the walk ends at the first refused step or stoppage.
	/// </summary>
	private void NormalMove() {
		int count; _info.GetSelected(_position, out count);
		HexCoor from = _draw.Hot;
		foreach (HexCoor to in _draw.Walk) {
			if (!Step(from, to, _position, ref count)) {
				break;
			}
			from = to;
		}
		_draw.Walk.Clear();
	}

	/// <summary>
	/// Performs a one-hex move. Control's message "X" marks a move beyond the movement allowance;
	/// it is shown only when the walk has at most one step, while any other message is always
	/// shown. On success Hot moves, the panels refresh, the move sound plays, and the method
	/// returns false if a stoppage check halts the unit.
	/// </summary>
	private bool Step(HexCoor from, HexCoor to, int[] position, ref int count) {
		string message = _control.MoveX(from, to, _position, count);
		if (message != "") {
			if (message != "X") {
				HexMessage(message, from);
			}
			else if (_draw.Walk.Count <= 1) { // if only step or first of multiple steps
				HexMessage("Movement allowance exceeded", from);
			}
			return false;
		}
		_draw.SetHot(to);
		_status.SetHex(to);
		_info.Output(to, _position, count);
		MoveSound(to, _position, count);
		return !CheckStoppage(position, ref count, to);
	}

	/// <summary>
	/// Mines are checked first, and if they remove every unit nothing else is checked. Otherwise
	/// trip fire, interdiction and wired demolition are each evaluated in separate statements, so
	/// all three run, and any one of them stops the move.
	/// </summary>
	private bool CheckStoppage(int[] position, ref int count, HexCoor to) {
		bool stopped = CheckMine(position, ref count, to);
		if (count == 0) {
			return stopped;
		}
		bool tripped = CheckTripFire(to, true/*now*/, true/*moving*/);
		bool bombed = CheckInterdiction(to);
		bool demolished = CheckWired(to);
		return tripped || bombed || demolished;
	}

	/// <summary>
	/// Only on-map hexes are tested for mines; a mine attack is resolved at once and stops the
	/// move.
	/// </summary>
	private bool CheckMine(int[] position, ref int count, HexCoor to) {
		if (_control.OnMap(to)) {
			if (_control.IsMineAttack(position, count, to)) {
				ResolveMine(position, ref count, to);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Plays the mine sound, lets Control resolve the losses (which may lower count), and shows the
	/// outcome at the hex.
	/// </summary>
	private void ResolveMine(int[] position, ref int count, HexCoor hex) {
		MineEffects(hex);
		string message = _control.ResolveMine(position, ref count, hex);
		_draw.SetMessage(message, hex);
	}

	/// <summary>
	/// StartAI already blocks the map during A/I play, so A/I trip fire is signalled through
	/// _is_tripped, which AICallback checks; for a human the map block itself is used.
	/// </summary>
	private void SetBlocked(bool blocked) {
		if (_control.IsAI(SideValue.XNoSide)) {
			_is_tripped = blocked;
		}
		else {
			_draw.IsBlocked = blocked;
		}
	}

	/// <summary>
	/// Asks Control whether acting in or entering `to` trips fire, with flashing off during the
	/// check. ClearJumped(to) runs either way. When it trips, input or A/I ticks are blocked until
	/// ResolveTripFireNow finishes, and is_now false waits one FireDelay first so an earlier shot's
	/// result stays readable.
	/// </summary>
	private bool CheckTripFire(HexCoor to, bool is_now, bool is_moving) {
		_draw.FlashOn = false;
		if (_control.TripWire(to, is_moving)) {
			SetBlocked(true);
			ResolveTripFire(is_now, is_moving);
			_control.ClearJumped(to);
			return true;
		}
		_draw.FlashOn = true;
		_control.ClearJumped(to);
		return false;
	}

	private void ResolveTripFire(bool is_now, bool is_moving) {
		if (is_now) {
			ResolveTripFireNow(is_moving);
		}
		else {
			new Handler().PostDelayed(delegate {
				ResolveTripFireNow(is_moving);
			}, FireDelay());
		}
	}

	/// <summary>
	/// Plays one trip-fire shot in two stages, like ResolveFire, using the firer, source and target
	/// that Control stored. After the delay the result is shown. While the A/I timer runs and more
	/// trip fire is due at the same hex, the next shot is chained after another delay; otherwise
	/// flashing resumes and the block is lifted.
	/// </summary>
	private void ResolveTripFireNow(bool is_moving) {
		_draw.SetMessage("", new HexCoor(-1, -1));
		_draw.FlashOn = true;
		HexCoor from = new HexCoor(_control.TripFrom);
		HexCoor to = new HexCoor(_control.TripTo);
		int firing = _control.TripFiring;
		bool is_flying = _control.TripIsFlying();
		if (is_flying) {
			AAFireEffects(firing, from, to);
		}
		else {
			FireEffects(firing, from, to, true, AltFireValue.XNormalFire); // before, so mortar can hear explosions
		}
		new Handler().PostDelayed(delegate { // allow mortar sound in background
			if (!is_flying) {
				FireEffects(firing, from, to, false, AltFireValue.XNormalFire); // after
			}
			string message = _control.ResolveTripFire();
			_control.ClearFlash();
			_draw.SetMessage(message, to);
			_draw.FlashOn = false;
			if ((_ai_timer != null) && _control.TripWire(to, is_moving)) {
				ResolveTripFire(false, is_moving); // recursive resolution
			}
			else {
				_draw.FlashOn = true;
				SetBlocked(false);
			}
		}, FireDelay());
	}

	/// <summary>
	/// An interdiction strike at the hex plays the bomb sound, is resolved by Control, and stops
	/// the move.
	/// </summary>
	private bool CheckInterdiction(HexCoor hex) {
		if (_control.IsInterdiction(hex)) {
			ResolveInterdiction(hex);
			return true;
		}
		return false;
	}

	private void ResolveInterdiction(HexCoor hex) {
		BombEffects(hex, false);
		string message = _control.Interdiction(hex);
		_draw.SetMessage(message, hex);
	}

	/// <summary>
	/// Plays the mine sound when the hex has land-mine flags, or whenever a direction is given, as
	/// CheckWired, DamageOps and A/I moves do.
	/// </summary>
	private void MineEffects(HexCoor hex, DirectionValue dir = DirectionValue.NoDir) {
		if (_control.HasHexFlag(hex, Units.XLandMineFlags) || (dir != DirectionValue.NoDir)) {
			MineSound();
		}
	}

	private void BombEffects(HexCoor hex, bool is_carpet) {
		BombSound(is_carpet);
	}

	/// <summary>
	/// Adds the selection as attackers against the single walk hex. When at least one unit joined,
	/// the assault marker is shown and trip fire against the attacking hex is checked at once. Any
	/// refusal text is shown at the defender.
	/// </summary>
	private void Assault() {
		HexCoor attack = _draw.Hot;
		HexCoor defend = _draw.Walk[0];
		int count; _info.GetSelected(_position, out count);
		bool good = false;
		string message = SemiAutoAssault(attack, _position, count, defend, out good);
		if (good) {
			_draw.AssaultOn = true;
			CheckTripFire(attack, true, false);
		}
		if (message != "") {
			HexMessage(message, defend);
		}
		_draw.Walk.Clear();
	}

	/// <summary>
	/// Sets defend as the assault target unless it already is, then adds each selected counter on
	/// its own so that one refusal does not stop the rest. good becomes true when any counter
	/// joined, and only the first refusal is returned. Example: three units with the second refused
	/// give good true and the second's message. An empty selection returns MsgNoAttacking after the
	/// target was set.
	/// </summary>
	private string SemiAutoAssault(HexCoor attack, int[] position, int number, HexCoor defend, out bool good) {
		good = false;
		HexCoor defend_sel = _control.Defend;
		if (!defend_sel.IsValid() || defend != defend_sel) {
			string message = _control.SetDefend(defend);
			if (message != "") {
				return message;
			}
		}
		if (number == 0) {
			return MsgNoAttacking;
		}
		string final_message = "";
		for (int idx = 0; idx < number; idx++) {
			int[] pos = new int[] { position[idx] };
			string message = _control.AddAttack(attack, pos, 1);
			if (message != "") {
				if (final_message == "") {
					final_message = message;
				}
			}
			else {
				good = true;
			}
		}
		if (!defend_sel.IsValid()) {
			_control.AssaultReset();
		}
		return final_message;
	}

	/// <summary>
	/// Resolves the assembled assault once Control validates it. The defender hex is copied, and
	/// the charge test run, before AssaultResolve. Afterwards wired bridges at the defender are
	/// checked, and the defender hex becomes Hot with its units selected.
	/// </summary>
	private void OnResolve() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		string message = _control.GoodAssaultX();
		if (message != "") {
			HexCoor def = _control.Defend;
			HexMessage(message, def);
			return;
		}
		HexCoor hex = new HexCoor(-1, -1);
		hex.Set(_control.Defend);
		_draw.AssaultOn = false;
		bool is_char = Misc.IsOlder() && IsCharge(hex);
		message = _control.AssaultResolve();
		if (is_char) {
			ChargeSound();
		}
		else {
			AssaultSound();
		}
		_draw.SetMessage(message, hex);
		CheckWired(hex);
		_draw.SetHot(hex);
		_status.SetHex(hex);
		_info.SelectAll(hex, true);
	}

	/// <summary>
	/// True when any neighbouring counter has scratch mark 1 and is mounted; only consulted when
	/// Misc.IsOlder() is true.
	/// </summary>
	private bool IsCharge(HexCoor hex) {
		Direction dir = new Direction(DirectionValue.UpDir);
		while (dir.Valid()) {
			if (_control.IsHex(dir.Value, hex, ref _thex)) {
				foreach (Counter counter in _control.Counters(_thex)) {
					if (counter.HasScratch(1)) {
						if (_control.IsMounted(counter)) {
							return true;
						}
					}
				}
			}
			dir.Next();
		}
		return false;
	}

	/// <summary>
	/// Keeps highlights in step with the selection. The organisation highlight follows the new
	/// first unit, and the range highlight follows the new firer or turns off when nothing is
	/// selected.
	/// </summary>
	private void OnSelChange() {
		if (_draw.Highlight == HighlightValue.XOrgHigh) {
			SetOrg();
		}
		if (_draw.Highlight == HighlightValue.XRangeHigh) {
			HexCoor from = _draw.Hot;
			int count; _info.GetSelected(_position, out count);
			if (count != 0) {
				SetRangeOn(from, _position, count);
			}
			else {
				_draw.SetHighlight(HighlightValue.XNoHigh);
			}
		}
	}

	/// <summary>
	/// An option press while the organisation highlight is on climbs one level up the organisation
	/// tree, and turns highlighting off once it goes past the top. A plain press switches to the
	/// organisation highlight; the check after SetHighlight covers a call that leaves a different
	/// highlight in place.
	/// </summary>
	private void SetOrgHigh(bool option) {
		if (option && (_draw.Highlight == HighlightValue.XOrgHigh) && (_draw.Org != null)) {
			_draw.Org = _draw.Org.Up;
			if (_draw.Org == null) {
				_draw.SetHighlight(HighlightValue.XNoHigh);
			}
		}
		else {
			_draw.SetHighlight(HighlightValue.XOrgHigh);
			if (_draw.Highlight == HighlightValue.XOrgHigh) {
				SetOrg();
			}
		}
	}

	/// <summary>
	/// Uses the organisation of counter 0 in the hot hex, which need not be a selected one, and
	/// does so only when something is selected.
	/// </summary>
	private void SetOrg() {
		int count; _info.GetSelected(_position, out count);
		if (count != 0) {
			HexCoor hot = _draw.Hot;
			Counter counter = _control.Counters(hot)[0];
			Item cur_org = counter.Org();
			_draw.Org = cur_org;
		}
	}

	/// <summary>
	/// An empty report is replaced with MsgDefault before the report dialog is rebuilt.
	/// </summary>
	private void OnReport() {
		if (_command_report == "") {
			_command_report = MsgDefault;
		}
		try {
			Activity a = (Activity)_context;
			a.RemoveDialog(XReportDialog);
			a.ShowDialog(XReportDialog);
		}
		catch {
		}
	}

	private void OnQuickReference() {
		try {
			Activity a = (Activity)_context;
			a.ShowDialog(XQuickDialog);
		}
		catch {
		}
	}

	private void OnGettingStarted() {
		try {
			Activity a = (Activity)_context;
			a.ShowDialog(XStartedDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// Opens the online manual in whatever app handles a view intent for that web address.
	/// </summary>
	private void OnUserManual() {
		Android.Net.Uri uri = Android.Net.Uri.Parse("http://www.campaign-publisher.example/ModernCampaigns/user/index.html");
		Intent intent = new Intent(Intent.ActionView, uri);
		_context.StartActivity(intent);
	}

	private void OnParameterData() {
		try {
			Activity a = (Activity)_context;
			a.RemoveDialog(XParameterDataDialog);
			a.ShowDialog(XParameterDataDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// Scans the full map (Width by Height hexes) for stacks topped by the side to move and
	/// collects every counter that UpdateArt(hex) accepts.
	/// </summary>
	private void UpdateArt() {
		_artillery_sel.Clear();
		SideValue side = _control.Now.CurrentSide();
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < _control.Width; x++) {
			for (int y = 0; y < _control.Height; y++) {
				hex.Set(x, y);
				if (_control.TopSide(hex) == side) {
					UpdateArt(hex);
				}
			}
		}
	}

	private void UpdateArt(HexCoor hex) {
		for (int idx = 0; idx < _control.Counters(hex).Count; idx++) {
			Counter counter = _control.Counters(hex)[idx];
			// A shooter records the hex and the counter index, and is added only when the counter
			// is valid artillery that can reach a target now.
			if (IsValidArt(counter) && HasTarget(counter, hex)) {
				Shooter shooter = new Shooter(hex, idx);
				_artillery_sel.Add(shooter);
			}
		}
	}

	/// <summary>
	/// When Misc.IsOlder() is true, counters that have moved or carry counter flag 2 are excluded.
	/// Every counter also needs unit flag 1, Control.CanFire, and the absence of counter flag bit
	/// 268435456.
	/// </summary>
	private bool IsValidArt(Counter counter) {
		UnitItem unit = counter.Unit;
		if (Misc.IsOlder()) {
			if ((counter.Movement != 0) || counter.HasFlag(2u)) {
				return false;
			}
		}
		return unit.HasFlag(1u) && _control.CanFire(counter, false) && !counter.HasFlag(268435456u);
	}

	/// <summary>
	/// With alternate fire enabled, a gun able to use it counts as having a target without any
	/// scan. Otherwise the method scans the bounding box of the gun's maximum range for hexes
	/// topped by the enemy, spotted to any degree, that Control lets it fire at; the first hit ends
	/// the scan.
	/// </summary>
	private bool HasTarget(Counter counter, HexCoor from) {
		if (_alt_fire && _control.CanAltFire(counter)) {
			return true;
		}
		UnitItem unit = counter.Unit;
		int range = unit.MaxRange();
		int min_x, max_x, min_y, max_y;
		_control.MakeBox(from, range, out min_x, out max_x,out min_y, out max_y);
		SideValue side = Misc.OtherSide(_control.Now.CurrentSide());
		HexCoor to = new HexCoor(-1, -1);
		for (int x = min_x; x <= max_x; x++) {
			for (int y = min_y; y <= max_y; y++) {
				to.Set(x, y);
				if (_control.TopSide(to) == side) {
					if (_control.IsSpotted(to) != SpottedValue.SpottedNo) {
						if (_control.CanFire(counter, from, to, AltFireValue.XNormalFire, false)) {
							return true;
						}
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Combines the selected counters in the hot hex; on success the panel shows the first selected
	/// position with count 1.
	/// </summary>
	private void OnCombine() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count; _info.GetSelected(_position, out count);
		HexCoor hex = _draw.Hot;
		bool split = false; // (weird but acceptable) default to combine option
		string message = _control.CombineX(hex, _position, count, split);
		if (message != "") {
			HexMessage(message, hex);
			return;
		}
		if (count != 0) {
			_info.Output(hex, _position, 1);
		}
	}

	private void OnArtilleryDialog() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		UpdateArt();
		if (_artillery_sel.Count != 0) {
			Activity a = (Activity)_context;
			a.RemoveDialog(XArtilleryDialog);
			a.ShowDialog(XArtilleryDialog);
		}
		else {
			ErrorMessage(MsgNoArtillery);
		}
	}

	/// <summary>
	/// Control returns the index of a strategy waiting for a decision, or -1. The index is kept for
	/// StrategyOps and StrategySel.
	/// </summary>
	private void CheckStrategy() {
		int idx = _control.CheckStrategy();
		if (idx != -1) {
			_strategy_sel = idx;
			Activity a = (Activity)_context;
			a.RemoveDialog(XStrategyDialog);
			a.ShowDialog(XStrategyDialog);
		}
	}

	private void OnArrivedDialog() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		List<Reinforce> list = _control.Reinforcements(SideValue.XNoSide);
		if (list.Count != 0) {
			Activity a = (Activity)_context;
			a.RemoveDialog(XArrivedDialog);
			a.ShowDialog(XArrivedDialog);
		}
		else {
			ErrorMessage(MsgNoArrived);
		}
	}

	/// <summary>
	/// Collects the schedule entries of the side to move, in Control's schedule order.
	/// </summary>
	private void UpdateScheduled() {
		_scheduled_sel.Clear();
		SideValue side = _control.Now.CurrentSide();
		foreach (Scheduled schedule in _control.Schedule) {
			if (schedule.Side() == side) {
				_scheduled_sel.Add(schedule);
			}
		}
	}

	/// <summary>
	/// Scans every hex for this side's deception units: first those among the ordinary counters
	/// (unit flag bit 512), then those already deployed, so each hex's entries stay together.
	/// </summary>
	private void UpdateDeception() {
		_deception_sel.Clear();
		HexCoor hex = new HexCoor(-1, -1);
		SideValue side = _control.Now.CurrentSide();
		for (int x = 0; x < _control.Width; x++) {
			for (int y = 0; y < _control.Height; y++) {
				hex.Set(x, y);
				UpdateDeception(hex, side);
				UpdateDeployed(hex, side);
			}
		}
	}

	private void UpdateDeception(HexCoor hex, SideValue side) {
		for (int idx = 0; idx < _control.Counters(hex).Count; idx++) {
			Counter counter = _control.Counters(hex)[idx];
			UnitItem unit = counter.Unit;
			if (unit.HasFlag(512u) && unit.Side() == side) {
				DeceptionLoc loc = new DeceptionLoc(idx, hex, false);
				_deception_sel.Add(loc);
			}
		}
	}

	private void UpdateDeployed(HexCoor hex, SideValue side) {
		for (int idx = 0; idx < _control.Deception(hex).Count; idx++) {
			Counter counter = _control.Deception(hex)[idx];
			UnitItem unit = counter.Unit;
			if (unit.Side() == side) {
				DeceptionLoc loc = new DeceptionLoc(idx, hex, true);
				_deception_sel.Add(loc);
			}
		}
	}

	/// <summary>
	/// Toggles fire mode. Leaving it drops the range overlay, and entering it shows the range of
	/// the current selection.
	/// </summary>
	private void OnFireMode() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		if (_draw.FireMode && (_draw.Highlight == HighlightValue.XRangeHigh)) {
			_draw.SetHighlight(HighlightValue.XNoHigh);
		}
		_draw.FireMode = !_draw.FireMode;
		if (_draw.FireMode) {
			HexCoor from = _draw.Hot;
			int count; _info.GetSelected(_position, out count);
			SetRangeOn(from, _position, count);
		}
	}

	/// <summary>
	/// Runs one A/I action per tick. The handler for the current phase returns true when it
	/// performed an action, and the method then returns to wait for the next tick. False means that
	/// phase is finished, so NextAIPhase advances and the loop tries the next phase within the same
	/// tick. The cycle is indirect fire, move, air, prep fire, assault, mech move, final fire;
	/// leaving final fire returns false, which ends the turn by stopping the timer and calling
	/// OnNext. Single move and single fire are handled here but have no successor, so finishing
	/// them also ends the turn.
	/// </summary>
	private void CheckAI() {
		_draw.SetMessage("", new HexCoor(-1, -1));
		_control.AssaultReset();
		do {
			bool done = false;
			switch (_ai_phase) {
				case AIPhase.XAIMovePhase:
				case AIPhase.XAIMechMove:
				case AIPhase.XAISingleMove:
					done = CheckAIMove();
					break;
				case AIPhase.XAIIndirectFire:
					done = CheckAIFire(AIFireMode.XIndirectFireMode);
					break;
				case AIPhase.XAIPrepFire:
					done = CheckAIFire(AIFireMode.XPrepFireMode);
					break;
				case AIPhase.XAIFinalFire:
				case AIPhase.XAISingleFire:
					done = CheckAIFire(AIFireMode.XFinalFireMode);
					break;
				case AIPhase.XAIAssaultPhase:
					done = CheckAIAssault();
					break;
				case AIPhase.XAIAirPhase:
					done = CheckAIAir();
					break;
			}
			if (done) {
				return; // keep looping until _control.MoveAI() false
			}
		} while (NextAIPhase());
		StopAI(false);
		OnNext(); // A/I turn done
	}

	/// <summary>
	/// Launches one A/I air mission and scrolls to its base; AIAirOK plays its result on the next
	/// tick.
	/// </summary>
	private bool CheckAIAir() {
		HexCoor from;
		int idx;
		if (!_control.AirAI(out from, out idx)) {
			return false; // no A/I air mission this time around the horn
		}
		_draw.ScrollTo(from);
		_status.SetHex(from);
		_info.Output(from);
		Counter air_counter = _control.AirSupport[idx];
		AircraftSound(air_counter);
		_ai_ok = true; // only set after good air mission
		return true;
	}

	/// <summary>
	/// Performs one A/I move or reinforcement entry as a single-tick action. The last hex of the
	/// returned path is the destination. The sound depends on whether this is a reinforcement, a
	/// move with a direction (played as a mine effect) or a normal move. Only the visible part of
	/// the path is drawn, and the panels follow only where ReportAI allows. Mines, trip fire,
	/// interdiction and wired bridges at the destination are then resolved.
	/// </summary>
	private bool CheckAIMove() {
		_draw.Path.Clear();
		List<HexCoor> path = new List<HexCoor>();
		int count;
		DirectionValue dir;
		Reinforce reinf = null;
		if (!_control.MoveAI(path, _position, out count, out dir, ref reinf)) {
			return false; // done with move phase
		}
		HexCoor hex = path[path.Count - 1];
		if (reinf != null) {
			ReinfSound(reinf, hex, _position, count);
		}
		else if (dir != DirectionValue.NoDir) {
			MineEffects(hex, dir);
		}
		else {
			MoveSound(hex, _position, count);
		}
		CheckAIPath(path);
		_draw.Path = path;
		if (_control.ReportAI(hex)) {
			_draw.ScrollTo(hex);
			_status.SetHex(hex);
			_info.Output(hex, _position, count);
		}
		if (_control.IsMineAttack(_position, count, hex)) {
			ResolveMine(_position, ref count, hex); // deals with reporting problems
		}
		if (_control.TrippedFire()) { // tripped mines
			SetBlocked(true);
			ResolveTripFire(true/*now*/, true/*moving*/);
		}
		_control.ClearJumped(hex);
		if (_control.Interdicted) {
			ResolveInterdiction(hex);
		}
		CheckWired(hex);
		return true;
	}

	/// <summary>
	/// Trims the path to what the human may see. If the end is visible, hexes are dropped from the
	/// start until one is visible; if only the start is visible, they are dropped from the end; if
	/// neither is, nothing is drawn. Example: path A, B, C, D with only C and D visible becomes C,
	/// D.
	/// </summary>
	private void CheckAIPath(List<HexCoor> path) {
		HexCoor start = path[0];
		HexCoor end = path[path.Count - 1];
		if (_control.ReportAI(end)) {
			while (!_control.ReportAI(path[0])) {
				path.RemoveAt(0);
			}
		}
		else if (_control.ReportAI(start)) {
			while (!_control.ReportAI(path[path.Count - 1])) {
				path.RemoveAt(path.Count - 1);
			}
		}
		else {
			path.Clear();
		}
	}

	/// <summary>
	/// Announces one A/I shot. The view follows the target, except during the move phase when
	/// Misc.IsOlder() is true. The firing sound plays now, and AIFireOK plays the explosion and
	/// result on the next tick, matching ResolveFire's delay.
	/// </summary>
	private bool CheckAIFire(AIFireMode fire_mode) {
		HexCoor from;
		HexCoor to;
		int firing;
		bool is_flying;
		if (!_control.FireAI(out from, out to, out firing, out is_flying, fire_mode)) {
			// not ready or firing finished
			return false;
		}
		if (to.IsValid()) {
			if ((_ai_phase != AIPhase.XAIMovePhase) || !Misc.IsOlder()) {
				_draw.MinimalTo(to);
				_status.SetHex(to);
				_info.Output(to);
			}
		}
		if (is_flying) {
			AAFireEffects(firing, from, to);
		}
		else {
			FireEffects(firing, from, to, true, AltFireValue.XNormalFire); // before, so mortar can hear explosions
		}
		_ai_ok = true; // only set after good fire
		return true;
	}

	/// <summary>
	/// One A/I assault. The view moves to the defender, and trip fire against one attacking
	/// neighbour is checked before AIAssaultOK resolves on the next tick.
	/// </summary>
	private bool CheckAIAssault() {
		HexCoor hex;
		if (!_control.AssaultAI(out hex)) {
			return false;
		}
		_draw.MinimalTo(hex);
		_status.SetHex(hex);
		_info.Output(hex);
		_ai_ok = true; // only set after good assault
		CheckAIAssaultTrip(hex);
		return true;
	}

	/// <summary>
	/// Only one attacking neighbour is tested for trip fire, picked by Clash.Selection among the
	/// neighbours with attackers.
	/// </summary>
	private void CheckAIAssaultTrip(HexCoor def) {
		HexCoor attack = new HexCoor(-1, -1);
		Clash.Selection selector = new Clash.Selection();
		Direction dir = new Direction(DirectionValue.UpDir);
		while (dir.Valid()) {
			if (_control.IsHex(dir.Value, def, ref _thex)) {
				if (_control.HasAttackers(_thex)) {
					if (selector.Select()) {
						attack.Set(_thex);
					}
				}
			}
			dir.Next();
		}
		if (attack.IsValid()) {
			CheckTripFire(attack, true/*now*/, false/*moving*/);
		}
	}

	/// <summary>
	/// Returns false only when leaving final fire (resetting to indirect fire for the next turn) or
	/// for a phase with no successor, which leaves _ai_phase unchanged.
	/// </summary>
	private bool NextAIPhase() {
		switch (_ai_phase) {
			case AIPhase.XAIIndirectFire:
				_ai_phase = AIPhase.XAIMovePhase;
				return true;
			case AIPhase.XAIMovePhase:
				_ai_phase = AIPhase.XAIAirPhase;
				return true;
			case AIPhase.XAIAirPhase:
				_ai_phase = AIPhase.XAIPrepFire;
				return true;
			case AIPhase.XAIPrepFire:
				_ai_phase = AIPhase.XAIAssaultPhase;
				return true;
			case AIPhase.XAIAssaultPhase:
				_ai_phase = AIPhase.XAIMechMove;
				return true;
			case AIPhase.XAIMechMove:
				_ai_phase = AIPhase.XAIFinalFire;
				return true;
			case AIPhase.XAIFinalFire:
				_ai_phase = AIPhase.XAIIndirectFire;
				break;
		}
		return false;
	}

	/// <summary>
	/// _ai_ok is cleared first, so the next tick goes back to CheckAI. A stop requested in the
	/// meantime takes effect after the result is shown.
	/// </summary>
	private void AIOK() {
		_ai_ok = false;
		switch (_ai_phase) {
			case AIPhase.XAIIndirectFire:
			case AIPhase.XAIPrepFire:
			case AIPhase.XAIFinalFire:
			case AIPhase.XAISingleFire:
				AIFireOK();
				break;
			case AIPhase.XAIAssaultPhase:
				AIAssaultOK();
				break;
			case AIPhase.XAIAirPhase:
				AIAirOK();
				break;
		}
		if (_ai_stop) {
			StopAI(true);
		}
	}

	/// <summary>
	/// Resolves the mission announced by CheckAIAir. An interception plays only its effect and
	/// message. Otherwise bombers get the bomb sound (carpet for heavy bombers) while recon gets
	/// none, the result is shown, and AA trip fire against the aircraft is checked.
	/// </summary>
	private void AIAirOK() {
		HexCoor hex;
		int idx;
		string message = _control.AirOK(out hex, out idx);
		if (_control.AirIntercepted || _control.SAMIntercepted) {
			InterceptedEffects(_control.AirIntercepted, hex);
			return;
		}
		Counter air_counter = _control.AirSupport[idx];
		UnitItem unit = air_counter.Unit;
		bool is_carpet = unit.Type == TypeValue.XHvyBomberType;
		if (unit.Type != TypeValue.XReconAirType) {
			BombEffects(hex, is_carpet);
		}
		_draw.SetMessage(message, hex);
		_status.SetHex(hex);
		_info.Output(hex);
		CheckAAFire(air_counter, hex);
	}

	/// <summary>
	/// Completes the shot announced by CheckAIFire: explosion sound, flash cleared, result shown at
	/// the target, then trip fire against the firing hex checked after a delay.
	/// </summary>
	private void AIFireOK() {
		HexCoor from;
		HexCoor to;
		int firing;
		AltFireValue fire_value;
		string message = _control.FireOK(out firing, out from, out to, out fire_value);
		FireEffects(firing, from, to, false, fire_value); // after, so mortar can hear explosions
		_control.ClearFlash();
		_draw.SetMessage(message, to);
		_status.SetHex(to);
		_info.Output(to);
		CheckTripFire(from, false, false);
	}

	/// <summary>
	/// Resolves the A/I assault at Control.Defend. warm comes back invalid when the assault could
	/// not go ahead, and the message is then shown as a hex toast without sound.
	/// </summary>
	private void AIAssaultOK() {
		HexCoor hex = new HexCoor(-1, -1);
		hex.Set(_control.Defend);
		bool is_char = Misc.IsOlder() && IsCharge(hex);
		HexCoor warm;
		string message = _control.AssaultOK(out warm);
		if (warm.IsValid()) {
			_draw.SetMessage(message, hex);
			if (is_char) {
				ChargeSound();
			}
			else {
				AssaultSound();
			}
		}
		else {
			HexMessage(message, hex);
		}
	}

	/// <summary>
	/// Integer division: speed 1 gives 2000 ms, 4 gives 500 and 1024 gives 1.
	/// </summary>
	private long AIInterval() {
		return XAIInterval / _ai_speed;
	}

	/// <summary>
	/// A human always gets the full 2000 ms between shot and result; the A/I delay shrinks with
	/// speed.
	/// </summary>
	private long FireDelay() {
		if (!_control.IsAI(SideValue.XNoSide)) {
			return XAIInterval;
		}
		// zero slows down A/I because of background mortar
		return XAIInterval / _ai_speed;
	}

	private bool FastAI() {
		return _control.IsAI(SideValue.XNoSide) && (_ai_speed != 1);
	}

	/// <summary>
	/// Does nothing if a timer already runs. The first tick comes after half an interval and then
	/// one every interval. The map stays blocked and the screen kept on while the A/I plays.
	/// </summary>
	private void StartAI() {
		if (_ai_timer == null) {
			_ai_timer = new Timer();
			AITimerTask timer_task = new AITimerTask(this);
			_ai_timer.Schedule(timer_task, AIInterval() / 2, AIInterval());
			_draw.IsBlocked = _draw.AIRunning = true;
			Activity a = (Activity)_context;
			a.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
		}
	}

	/// <summary>
	/// Clears a pending stop and the keep-screen-on flag unconditionally. The timer is cancelled
	/// and the map unblocked only if a timer exists, and only then does reset restore normal speed.
	/// </summary>
	private void StopAI(bool reset = false) {
		_ai_stop = false;
		Activity a = (Activity)_context;
		a.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
		if (_ai_timer != null) {
			_ai_timer.Cancel();
			_ai_timer = null;
			_draw.IsBlocked = _draw.AIRunning = false;
			if (reset) {
				_ai_speed = 1L;
			}
		}
	}

	/// <summary>
	/// The first matching reinforcement flag bit among 1, 2, 4 and 8 selects a dedicated delivery
	/// sound; other arrivals use the normal movement sound of the placed units.
	/// </summary>
	private void ReinfSound(Reinforce reinf, HexCoor hex, int[] position, int count) {
		if (reinf.HasFlag(1u)) {
			PlaySoundId(2130968783);
		}
		else if (reinf.HasFlag(2u)) {
			PlaySoundId(2130968795);
		}
		else if (reinf.HasFlag(4u)) {
			PlaySoundId(2130968785);
		}
		else if (reinf.HasFlag(8u)) {
			PlaySoundId(2130968796);
		}
		else {
			MoveSound(hex, position, count);
		}
	}

	private void OnNextUnit() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		int count;
		// NextStack is given !FireMode, so the search differs between moving and firing. An
		// invalid result means no stack is left, and the toast says so.
		HexCoor hex = _control.NextStack(!_draw.FireMode, _position, out count);
		if (hex.IsValid()) {
			_draw.ScrollTo(hex);
			_status.SetHex(hex);
			_info.Output(hex, _position, count);
		}
		else {
			ErrorMessage(MsgAllUnits);
		}
	}

	/// <summary>
	/// The air list is rebuilt before Control.CanAirMission decides whether a mission is possible
	/// at all; a refusal is shown instead of the dialog.
	/// </summary>
	private void OnAirDialog() {
		if (_draw.IsBlocked) {
			return;
		}
		if (_control.IsAI(_control.Now.CurrentSide())) {
			ErrorMessage(MsgAIControl);
			return;
		}
		UpdateAir();
		string message = _control.CanAirMission();
		if (message != "") {
			ErrorMessage(message);
			return;
		}
		Activity a = (Activity)_context;
		a.RemoveDialog(XAirMissionDialog);
		a.ShowDialog(XAirMissionDialog);
	}

	/// <summary>
	/// Collects air units of the side to move that Control allows on a mission; with single true,
	/// only units with unit flag bit 32 are kept.
	/// </summary>
	private void UpdateAir(bool single = false) {
		_air_sel.Clear();
		SideValue side = _control.Now.CurrentSide();
		foreach (Counter counter in _control.AirSupport) {
			UnitItem unit = counter.Unit;
			if ((counter.Side() == side) && _control.CanAirMission(counter)) {
				if (!single || unit.HasFlag(32u)) {
					_air_sel.Add(counter);
				}
			}
		}
	}

	/// <summary>
	/// Air interception and SAM interception each have their own sound and text.
	/// </summary>
	private void InterceptedEffects(bool is_air, HexCoor hex) {
		if (is_air) {
			PlaySoundId(2130968797);
			HexMessage(MsgAirIntercepted, hex);
		}
		else {
			PlaySoundId(2130968806);
			HexMessage(MsgSAMIntercepted, hex);
		}
	}

	/// <summary>
	/// Random counter index in the target hex, from 0 to count - 1; an empty hex gives 0.
	/// </summary>
	private int AirStrikeSelect(Counter air_counter, HexCoor hex) {
		return (int)(Misc.random() * _control.Counters(hex).Count);
	}

	/// <summary>
	/// Acts only on wired hexes. Control decides whether the demolition fires and from which
	/// direction. Both outcomes are reported at the hex, but only a triggered demolition returns
	/// true and stops a move.
	/// </summary>
	private bool CheckWired(HexCoor to) {
		if (_control.IsWired(to)) {
			DirectionValue dir;
			if (_control.CheckWired(to, out dir)) {
				MineEffects(to, dir);
				HexMessage(MsgDemolition, to);
				return true;
			}
			HexMessage(MsgNotDemolition, to);
		}
		return false;
	}

	/// <summary>
	/// After an air action, asks whether AA trip fire is due at the hex for this aircraft's
	/// altitude. If it is, input or A/I ticks are blocked while ResolveTripAA plays it out.
	/// </summary>
	private bool CheckAAFire(Counter air_counter, HexCoor hex) {
		UnitItem unit = air_counter.Unit;
		bool high_level = unit.IsHighFlying();
		if (_control.TripAAWire(hex, high_level)) {
			SetBlocked(true);
			ResolveTripAA(air_counter);
			return true;
		}
		return false;
	}

	private void ResolveTripAA(Counter air_counter, bool first = true) {
		if (first) {
			ResolveTripAANow(air_counter);
		}
		else {
			new Handler().PostDelayed(delegate {
				_draw.FlashOn = true;
				ResolveTripAANow(air_counter);
			}, FireDelay());
		}
	}

	/// <summary>
	/// Plays one AA trip-fire shot and resolves it after FireDelay. While the aircraft still has
	/// strength and more AA fire is due, the next shot is chained after another delay; otherwise
	/// the block is lifted and the hex's AA-fired markers are cleared.
	/// </summary>
	private void ResolveTripAANow(Counter air_counter) {
		UnitItem unit = air_counter.Unit;
		bool high_level = unit.IsHighFlying();
		HexCoor from = new HexCoor(_control.TripFrom);
		HexCoor to = new HexCoor(_control.TripTo);
		int firing = _control.TripFiring;
		AAFireEffects(firing, from, to);
		new Handler().PostDelayed(delegate { // allow mortar sound in background
			string message = _control.ResolveTripAA(air_counter);
			HexMessage(message, to);
			_control.ClearFlash();
			if ((air_counter.Strength != 0) && _control.TripAAWire(to, high_level)) {
				ResolveTripAA(air_counter, false);
			}
			else {
				_draw.FlashOn = true;
				SetBlocked(false);
				_control.ClearHasFiredAA(to);
			}
		}, FireDelay());
	}

	/// <summary>
	/// Flies the chosen air unit at the hot hex. CheckAirStrike may refuse or adjust the hex
	/// through ref. Counter flag bits are set before the sound plays, with one more for units whose
	/// flag 32 AirUnits labels SINGLE USE. An interception ends the mission with its effect. Recon
	/// spots the hex, and any other type bombs a random counter there. The hex then becomes Hot and
	/// AA trip fire is checked.
	/// </summary>
	private void AirResolve(int idx) {
		Counter air_counter = _air_sel[idx];
		HexCoor hex = _draw.Hot;
		string message = _control.CheckAirStrike(air_counter, ref hex);
		if (message != "") {
			ErrorMessage(message);
			return;
		}
		UnitItem unit = air_counter.Unit;
		air_counter.AddFlag(32u);
		air_counter.AddFlag(2048u);
		if (unit.HasFlag(32u)) {
			air_counter.AddFlag(64u);
		}
		AircraftSound(air_counter);
		bool is_carpet = unit.Type == TypeValue.XHvyBomberType;
		bool high_level = unit.HasFlag(64u);
		bool is_scat;
		if (_control.IsAirIntercepted(out is_scat, hex, high_level)) {
			InterceptedEffects(is_scat, hex);
			return;
		}
		int select = AirStrikeSelect(air_counter, hex);
		string message2 = "";
		if (unit.Type == TypeValue.XReconAirType) {
			_control.AirRecon(air_counter, hex);
		}
		else {
			BombEffects(hex, is_carpet);
			message2 = _control.Bomb(air_counter, hex, select);
		}
		if (message2 != "") {
			_draw.SetMessage(message2, hex);
		}
		_draw.SetHot(hex);
		_status.SetHex(hex);
		_info.Output(hex);
		CheckAAFire(air_counter, hex);
	}

	/// <summary>
	/// Checks that a selected unit can use chemical or nuclear fire, then opens the direction
	/// dialog with UseWMD as the callback.
	/// </summary>
	private void OnWMD() {
		HexCoor warm = _draw.Hot;
		int count; _info.GetSelected(_position, out count);
		AltFireValue fire_value = AltFireValue.XNormalFire;
		int idx = _control.GetChemNukeIndex(_position, count, warm, ref fire_value);
		if (idx == -1) {
			HexMessage(MsgNoChemNuke, warm);
			return;
		}
		_on_direction = UseWMD;
		_valid_dirs = new DirectionSet(0); // empty means all, even though no real directions
		try {
			Activity a = (Activity)_context;
			a.RemoveDialog(XDirectionDialog);
			a.ShowDialog(XDirectionDialog);
		}
		catch {
		}
	}

	/// <summary>
	/// Control.StartBridge returns the directions a bridge can be built in. When it returns none,
	/// building is tried directly with NoDir and only Control's message is shown.
	/// </summary>
	private void OnBridgeOps() {
		_on_direction = BridgeOps;
		HexCoor warm = _draw.Hot;
		int count;
		_info.GetSelected(_position, out count);
		_valid_dirs = _control.StartBridge(warm, _position, count);
		if (!_valid_dirs.IsEmpty()) {
			try {
				Activity a = (Activity)_context;
				a.RemoveDialog(XDirectionDialog);
				a.ShowDialog(XDirectionDialog);
			}
			catch {
			}
		}
		else {
			string message = _control.BridgeBuildX(warm, _position, count, DirectionValue.NoDir);
			if (message != "") {
				HexMessage(message, warm);
			}
		}
	}

	/// <summary>
	/// Maps the dialog position back through the same set ValidDirs listed, then builds the bridge
	/// in that direction.
	/// </summary>
	private void BridgeOps(int idx) {
		DirectionValue dir = _valid_dirs.Element(idx);
		HexCoor warm = _draw.Hot;
		int count;
		_info.GetSelected(_position, out count);
		string message = _control.BridgeBuildX(warm, _position, count, dir);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnClearOps() {
		HexCoor warm = _draw.Hot;
		int count;
		_info.GetSelected(_position, out count);
		string message = _control.ClearingMinesX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	private void OnLayMines() {
		HexCoor warm = _draw.Hot;
		int count;
		_info.GetSelected(_position, out count);
		string message = _control.LayingMinesX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
		}
	}

	/// <summary>
	/// Damage needs a real bridge, an anti-tank ditch or a wired bridge at the hot hex; StartDamage
	/// then limits which directions are offered.
	/// </summary>
	private void OnDamage() {
		_on_direction = DamageOps;
		HexCoor warm = _draw.Hot;
		if (!_control.HasRealBridge(warm) && _control.TankDitch(warm).IsEmpty() && !_control.HasWiredBridge(warm)) {
			HexMessage(MsgNoBridge, warm);
			return;
		}
		_valid_dirs = _control.StartDamage(warm);
		if (!_valid_dirs.IsEmpty()) {
			try {
				Activity a = (Activity)_context;
				a.RemoveDialog(XDirectionDialog);
				a.ShowDialog(XDirectionDialog);
			}
			catch {
			}
		}
		else {
			HexMessage("No valid directions for Damage Ops", warm);
		}
	}

	/// <summary>
	/// A wired result or any message is shown and ends the operation. Only a plain success plays
	/// the demolition sound and checks trip fire against the engineers.
	/// </summary>
	private void DamageOps(int idx) {
		DirectionValue dir = _valid_dirs.Element(idx);
		HexCoor hex = _draw.Hot;
		int count;
		_info.GetSelected(_position, out count);
		bool wired = false;
		string message = _control.DamageX(hex, _position, count, dir, ref wired);
		if (wired || (message != "")) {
			HexMessage(message, hex);
			return;
		}
		MineEffects(hex, dir);
		CheckTripFire(hex, true, false);
	}

	/// <summary>
	/// After a bridge is abandoned, mines and trip fire at the hex are checked at once.
	/// </summary>
	private void OnAbandon() {
		HexCoor warm = _draw.Hot;
		int count;
		_info.GetSelected(_position, out count);
		string message = _control.AbandonBridgeX(warm, _position, count);
		if (message != "") {
			HexMessage(message, warm);
			return;
		}
		CheckMine(_position, ref count, warm);
		CheckTripFire(warm, true, false);
	}

	// layout and scaling
	protected override void OnLayout(bool changed, int left, int top, int right, int bottom) {
		// Runs the base LinearLayout pass, records the size granted to this view, and then places
		// the children itself on every layout pass.
		base.OnLayout(changed, left, top, right, bottom);
		_width = right - left;
		_height = bottom - top;
		LayoutChildren();
	}
}
}

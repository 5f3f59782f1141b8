/*
 * Holds a scenario's units and per-hex state on top of Map, moves that state to and from text
 * scenario files, and runs the per-phase game events. Per-hex data lives in parallel Matrix fields
 * that AllocateAll sizes to the map's Width and Height. For that reason ReadHeader must load the
 * map through ReadModuleData before Read parses any coded body record into them. Read dispatches
 * each record on its leading integer code until a 0, and Write emits the header and every record
 * group with the same codes, ending with 0. Next advances the phase and resets counters at each
 * movement phase, and NewPhase rolls weather and visibility, applies supply variations,
 * reinforcements, releases, withdrawals and single-use removal, and returns the event messages as
 * one string.
 */
using System;
using System.Text;					// StringBuilder
using System.Collections.Generic;	// List
using Clash;						// Matrix, StreamIO

/// <summary>
/// Extends Map. The constructor passes a 1 by 1 size to the base, and the real size takes effect
/// when ReadModuleData reads a map and AllocateAll resizes every matrix.
/// </summary>
public class Units : Map {
	//	For File Errors
	private const string MsgOpenMap = "Error opening map file: main.map";
	private const string MsgReadMap = "Error reading from map file: main.map";
	private const string MsgOpenOob = "Error opening oob file";
	private const string MsgReadOob = "Error reading from oob file: main.oob";
	//	For Game Events
	private const string MsgReinforce = "*** Reinforcements have arrived ***\n";
	private const string MsgRelease = "*** Units that have been released ***\n";
	private const string MsgFixed = "*** Units that have been fixed ***\n";
	private const string MsgWithdraw = "*** Units that have been withdrawn ***\n";
	private const string MsgWorsening = "*** Visibility is worsening ***\n";
	private const string MsgImproving = "*** Visibility is improving ***\n";
	private const string MsgSingleUse = "*** Single Use units have been removed ***\n";
	private const string MsgVariation = "*** Supply levels have changed by {0} ***\n";
	private const string MsgAdvance = "*** Withdrawal in {0} hours for ***\n";
	private const string MsgPending = "*** Withdrawal is pending for ***\n";
	private const string MsgOtherWith = "*** Other withdrawals within 24 hours ***\n";
	private const string MsgOtherPending = "*** Other withdrawals pending ***\n";
	private const string MsgSTORM = " STORM";
	//	For reading scenarios
	private const int NewVersion = 23;  //  New type of bridge
	private const int VacantFlag = 64;  //  No owners.
	
	//	Record codes in scenario files
	private const int XCounterCode = 1;
	private const int XScheduledCode = 2;
	private const int XReleaseCode = 3;
	private const int XReinforceCode = 4;
	private const int XCostCode = 5;
	private const int XObjectiveCode = 6;
	private const int XSpottedCode = 7;
	private const int XExitCode = 8;
	private const int XDeadCode = 9;
	private const int XHexCode = 10;
	private const int XAirSupportCode = 11;
	private const int XSourceCode = 12;
	private const int XDamageCode = 13;
	private const int XAirAvailCode = 14;
	private const int XOrgReassignCode = 15;
	private const int XSupplyVarCode = 16;
	private const int XWithdrawCode = 17;
	private const int XPreOrderCode = 18;
	private const int XDitchCode = 19;
	private const int XSiteCode = 20;
	private const int XHexFireCode = 21;
	private const int XDeceptionCode = 22;
	private const int XAIBridgeCode = 23;
	private const int XAIDeployCode = 24;
	private const int XPontoonWaitCode = 25;
	private const int XAirStrikesCode = 26;
	private const int XStrategyCode = 27;
	private const int XWiredCode = 28;
	private const int XFerryCode = 29;
	private const int XExpirationCode = 30;
	private const int XColorCode = 31;
	
	//	Optional rules
	public const int XOptManualDF = 1;
	public const int XOptAutoDF = 2;
	public const int XOptFireMap = 4;
	public const int XOptFireResults = 8;
	public const int XOptAssaultResults = 16;
	public const int XOptLockingZOC = 32;
	public const int XOptCounterbattery = 64;
	public const int XOptFatigueRec = 128;
	public const int XOptIFResolution = 256;
	public const int XOptAirResolution = 512;
	public const int XOptDFResolution = 1024;
	public const int XOptAsltResolution = 2048;
	public const int XOptSettingUp = 4096;
	public const int XOptNightFatigue = 8192;
	public const int XOptReconSpotting = 16384;
	public const int XOptNoLowFuel = 32768;
	public const int XOptVirtualSup = 65536;
	public const int XOptExplicitSup = 131072;
	public const int XOptSurrender = 262144;
	public const int XOptWeather = 524288;
	public const int XOptAirVisibility = 1048576;
	public const int XOptNuclearTerm = 2097152;
	public const int XOptAirRecon = 4194304;
	public const int XOptQualFatigue = 8388608;
	public const int XOptHelicopterElim = 16777216;
	public const int XOptDelayedDisrupt = 33554432;
	public const int NumOptRules = 26;
	
	//	Hex flags
	public const uint XImprovedHex = 1u;
	public const uint XTrenchHex = 2u;
	public const uint XPillboxHex = 4u;
	public const uint XBunkerHex = 8u;
	public const uint XMine1Hex = 16u;
	public const uint XMine2Hex = 32u;
	public const uint XMine3Hex = 64u;
	public const uint XObstacleHex = 128u;
	public const uint XRubbleHex = 256u;
	public const uint XVacatedHex = 512u;
	public const uint XSpottedHex = 1024u;
	public const uint XPenetratedHex = 2048u;
	public const uint XRailDamageHex = 4096u;
	public const uint XBridgeDamageHex = 8192u;
	public const uint XDesertedHex = 16384u;
	public const uint XImpassibleHex = 32768u;
	public const uint XClearedHex = 65536u;
	public const uint XPersistentHex = 131072u;
	public const uint XWiredBridgeHex = 262144u;
	public const uint XDemolitionHex = 524288u;
	public const uint XCongestionHex = 1048576u;
	public const uint XFortHex = 2097152u;
	public const uint XPlottedAlliedHex = 4194304u;
	public const uint XPlottedAxisHex = 8388608u;
	public const uint XNonPersistHex = 16777216u;
	public const uint XRadiationHex = 33554432u;
	public const uint XLandMineFlags = 112u;
	public const uint XWMDFlags = 50462720u;
	public const uint XMineFlags = 240u;
	public const uint XFortifications = 2097167u;
	
	//	Scenario state
	private int _version;
	private SideValue _first;
	private bool _is_storm;
	private int _min_visibility;
	private int _max_visibility;
	/// <summary>
	/// _visibility is kept between _min_visibility and _max_visibility by CheckVisibility and
	/// SetVisibility. _ch_visibility is the trend, -1, 0 or +1 after CheckVisibility, and NewPhase
	/// reports it as worsening or improving.
	/// </summary>
	private int _visibility;
	private int _ch_visibility;
	private int _advantage;
	private ConditionValue _min_condition;
	private ConditionValue _max_condition;
	/// <summary>
	/// Set once in the constructor. When it is true, ReadModuleData does not load the scenario's
	/// own OOB file.
	/// </summary>
	private bool _has_main_oob;
	private string _map_file = "";
	private string _oob_file = "";
	private string _pdt_file = "";
	/// <summary>
	/// _oob resolves unit references while counters, schedules and other records are read, so it
	/// must be loaded before any body record.
	/// </summary>
	private OB _oob = new OB();
	private int[] _supply = new int[2];
	private int[] _gm_exp = new int[2];
	private int[] _persistent_limit = new int[2];
	private int[] _nonpersist_limit = new int[2];
	private int[] _nuclear_limit = new int[2];
	private int[] _mine_limit = new int[2];
	/// <summary>
	/// Per-hex matrices start at 0 by 0 and are resized by AllocateAll. Each is indexed [x, y] with
	/// the same bounds as the map.
	/// </summary>
	private Matrix<int> _cost = new Matrix<int>(0, 0);
	private Matrix<Objective> _objective = new Matrix<Objective>(0, 0);
	/// <summary>
	/// _spot0 and _spot1 hold each side's current spotting of a hex. The TS copies follow them at
	/// once through ReadSpotted and through SpotSet with immediate set; otherwise they change only
	/// when CopySpotted runs.
	/// </summary>
	private Matrix<SpottedValue> _spot0 = new Matrix<SpottedValue>(0, 0);
	private Matrix<SpottedValue> _spot1 = new Matrix<SpottedValue>(0, 0);
	private Matrix<SpottedValue> _spotTS0 = new Matrix<SpottedValue>(0, 0);
	private Matrix<SpottedValue> _spotTS1 = new Matrix<SpottedValue>(0, 0);
	private Matrix<SupplySource> _source = new Matrix<SupplySource>(0, 0);
	private Matrix<SAMSite> _site = new Matrix<SAMSite>(0, 0);
	/// <summary>
	/// Hex-side direction sets. The Set methods near the end store one hex's set and mirror each
	/// direction onto the neighbouring hex, so both sides of an edge agree.
	/// </summary>
	private Matrix<DirectionSet> _bridge_damage = new Matrix<DirectionSet>(0, 0);
	private Matrix<DirectionSet> _tank_ditch = new Matrix<DirectionSet>(0, 0);
	private Matrix<DirectionSet> _wired_bridge = new Matrix<DirectionSet>(0, 0);
	private Matrix<DirectionSet> _ferry_has = new Matrix<DirectionSet>(0, 0);
	private Matrix<DirectionSet> _ferry_use = new Matrix<DirectionSet>(0, 0);
	private Matrix<int> _hex_fire = new Matrix<int>(0, 0);
	private Matrix<int> _color = new Matrix<int>(0, 0);
	private Matrix<uint> _hex_flags = new Matrix<uint>(0, 0);
	/// <summary>
	/// Deception counters per hex. They are kept apart from _counters and written with their own
	/// record code.
	/// </summary>
	private Matrix<List<Counter> > _deception = new Matrix<List<Counter> >(0, 0);
	/// <summary>
	/// Pontoon wait values: _pontoon0 holds the allied side and _pontoon1 holds every other side
	/// value.
	/// </summary>
	private Matrix<int> _pontoon0 = new Matrix<int>(0, 0);
	private Matrix<int> _pontoon1 = new Matrix<int>(0, 0);
	private Matrix<int> _air_strikes = new Matrix<int>(0, 0);
	private Matrix<int> _expiration = new Matrix<int>(0, 0);
	/// <summary>
	/// Event lists consumed as the game runs. _release, _air_avail and _supply_var entries are
	/// removed when they fire, while _withdraw entries stay in their list.
	/// </summary>
	private List<Release> _release = new List<Release>();
	private List<Withdraw> _withdraw = new List<Withdraw>();
	/// <summary>
	/// The two per-side reinforcement lists are created in the constructor, not here, and Clear
	/// only empties them.
	/// </summary>
	private List<Reinforce>[] _reinforce = new List<Reinforce>[2];
	private List<AirAvail> _air_avail = new List<AirAvail>();
	private List<SupplyVariation> _supply_var = new List<SupplyVariation>();
	/// <summary>
	/// Holds the four thresholds in the order major defeat, minor defeat, minor victory, major
	/// victory, as the accessors read them.
	/// </summary>
	private int[] _victory = new int[4];
	/// <summary>
	/// Both tables are laid out as [strength type, side], six types by two sides. ReadLosses,
	/// WriteLosses, CountLosses and LossPoints all share this layout.
	/// </summary>
	private int[,] _loss = new int[6, 2];
	private int[,] _point = new int[6, 2];
	private List<PreOrder> _preorders = new List<PreOrder>();
	private List<Strategy> _strategies = new List<Strategy>();
	/// <summary>
	/// Default maximum visibility. The constructor and Clear copy it into both _max_visibility and
	/// _visibility.
	/// </summary>
	public int XMaxVisibility = 5;
	
	//	For WriteHeader and ReadHeader
	private Phase _now = new Phase();
	private string _title = "";
	private const char EndOfMessageChar = '|';
	/// <summary>
	/// Rebuilds _title character by character, turning every EndOfMessageChar into a space; a title
	/// read as A|B becomes A B.
	/// </summary>
	private void TitleFixup() {
		StringBuilder builder = new StringBuilder();
		char letter;
		foreach (char letter_loopVariable in _title) {
			letter = letter_loopVariable;
			if (letter == EndOfMessageChar) {
				builder.Append(' ');
			} else {
				builder.Append(letter);
			}
		}
		_title = builder.ToString();
	}
	/// <summary>
	/// Reads the header in the fixed order WriteHeader writes it, after Clear has reset all state.
	/// Fields added in later versions are read only when _version is high enough, so an older file
	/// leaves them at the values Clear set. Any failed read returns false with the state partly
	/// filled. The method ends by calling ReadModuleData, which loads the map and OOB and sizes the
	/// matrices, so body records can be parsed only after it succeeds.
	/// </summary>
	private bool ReadHeader(System.IO.TextReader istr) {
		Clear();
		if (!(StreamIO.Read(istr, out _version))) {
			return false;
		}
		// Versions outside 1 to NewVersion are rejected before any other field is parsed.
		if (_version < 1 || _version > NewVersion) {
			return false;
		}
		// istr.Read returns one character code at a time, and XHexCode's value 10 is the line-feed
		// code. The loop therefore discards the rest of the version line, and the title comes from
		// the next line.
		while (istr.Read() != XHexCode) {
			//	goes to counter code
		}
		_title = istr.ReadLine();
		TitleFixup();
		if (!(_now.Read(istr))) {
			return false;
		}
		// The four victory thresholds are stored in _victory in the same order as the MajorDefeat
		// to MajorVictory accessors.
		if (!(StreamIO.Read(istr, out _victory[0]))
				|| !(StreamIO.Read(istr, out _victory[1]))
				|| !(StreamIO.Read(istr, out _victory[2]))
				|| !(StreamIO.Read(istr, out _victory[3]))) {
			return false;
		}
		int first;
		// The first side is kept in a local and cast only after the version-dependent limits are
		// read. The _options value read here is what ReadCounter tests, before New replaces it.
		if (!StreamIO.Read(istr, out first)
				|| !StreamIO.Read(istr, out _options)
				|| !StreamIO.Read(istr, out _supply[0])
				|| !StreamIO.Read(istr, out _supply[1])) {
			return false;
		}
		// Each version gate below matches a field that WriteHeader always writes. For a version 4
		// file, for example, every limit stays at the zero Clear gave it.
		if (_version >= 5) {
			if (!StreamIO.Read(istr, out _gm_exp[0])
					|| !StreamIO.Read(istr, out _gm_exp[1])) {
				return false;
			}
		}
		if (_version >= 6) {
			if (!StreamIO.Read(istr, out _persistent_limit[0])
					|| !StreamIO.Read(istr, out _persistent_limit[1])) {
				return false;
			}
		}
		// XHexFireCode is used only for its value 21: files of version 21 and later carry the
		// non-persistent and nuclear limits.
		if (_version >= XHexFireCode) {
			if (!StreamIO.Read(istr, out _nonpersist_limit[0])
					|| !StreamIO.Read(istr, out _nonpersist_limit[1])
					|| !StreamIO.Read(istr, out _nuclear_limit[0])
					|| !StreamIO.Read(istr, out _nuclear_limit[1])) {
				return false;
			}
		}
		// XHexCode is used for its value 10: files of version 10 and later carry mine limits. In
		// the file these come after the nuclear limits, as WriteHeader writes them.
		if (_version >= XHexCode) {
			if (!StreamIO.Read(istr, out _mine_limit[0])
					|| !StreamIO.Read(istr, out _mine_limit[1])) {
				return false;
			}
		}
		_first = (SideValue)first;
	
		// The visibility fields are stored as read, without clamping to the minimum and maximum.
		if (!StreamIO.Read(istr, out _min_visibility)
				|| !StreamIO.Read(istr, out _max_visibility)
				|| !StreamIO.Read(istr, out _visibility)
				|| !StreamIO.Read(istr, out _ch_visibility)) {
			return false;
		}
	
		if (!StreamIO.Read(istr, out _advantage)) {
			return false;
		}
	
		// Conditions are read into locals and cast only after the optional storm flag, so a failed
		// read leaves the reset conditions untouched.
		int min_condition, max_condition, condition;
		if (!StreamIO.Read(istr, out min_condition)
				|| !StreamIO.Read(istr, out max_condition)
				|| !StreamIO.Read(istr, out condition)) {
			return false;
		}
		// Storm state exists from version 14 on, and any non-zero value means storm.
		if (_version >= 14) {
			int is_storm = 0;
			if (!StreamIO.Read(istr, out is_storm)) {
				return false;
			}
			_is_storm = (is_storm != 0);
		}
	
		_min_condition = (ConditionValue)min_condition;
		_max_condition = (ConditionValue)max_condition;
		_condition = (ConditionValue)condition;
	
	
		// Losses and points come next: five columns per row for version 1 files and six otherwise,
		// as ReadLosses handles.
		if (!ReadLosses(istr)) {
			return false;
		}
		// Again discards characters through the line feed that ends the last loss row, so each of
		// the three file names is read from its own line.
		while (istr.Read() != XHexCode) {
			//	Goes to MapFile
		}
		
		_map_file = istr.ReadLine();
		_oob_file = istr.ReadLine();
		_pdt_file = istr.ReadLine();
		
		// ReadLine returns null once the stream has ended, so a header cut off before its three
		// file names is rejected.
		if (_map_file == null || _oob_file == null || _pdt_file == null) {
			return false;
		}
		
		// Loads the named map and OOB and resizes every matrix. A per-hex record parsed before
		// this point would index the old size.
		if (!(ReadModuleData())) {
			return false;
		}
		Console.WriteLine("Successful HeaderRead");
		return true;
	}
	/// <summary>
	/// Writes the header at NewVersion with every optional field, in the order ReadHeader expects
	/// for that version. The version goes on its own line because ReadHeader skips to the line feed
	/// after it. The file names come last, one per line, for ReadLine.
	/// </summary>
	private void WriteHeader(System.IO.TextWriter ostr) {
		ostr.WriteLine(NewVersion);
		ostr.WriteLine(_title);
		_now.Write(ostr);
		ostr.WriteLine();
		ostr.Write(_victory[0]);
		ostr.Write(' ');
		ostr.Write(_victory[1]);
		ostr.Write(' ');
		ostr.Write(_victory[2]);
		ostr.Write(' ');
		ostr.WriteLine(_victory[3]);
		ostr.Write(((int)_first));
		ostr.Write(' ');
		ostr.Write(_options);
		ostr.Write(' ');
		ostr.Write(_supply[0]);
		ostr.Write(' ');
		ostr.Write(_supply[1]);
		ostr.Write(' ');
		ostr.Write(_gm_exp[0]);
		ostr.Write(' ');
		ostr.Write(_gm_exp[1]);
		ostr.Write(' ');
		ostr.Write(_persistent_limit[0]);
		ostr.Write(' ');
		ostr.Write(_persistent_limit[1]);
		ostr.Write(' ');
		ostr.Write(_nonpersist_limit[0]);
		ostr.Write(' ');
		ostr.Write(_nonpersist_limit[1]);
		ostr.Write(' ');
		ostr.Write(_nuclear_limit[0]);
		ostr.Write(' ');
		ostr.Write(_nuclear_limit[1]);
		ostr.Write(' ');
		ostr.Write(_mine_limit[0]);
		ostr.Write(' ');
		ostr.WriteLine(_mine_limit[1]);
		
		ostr.Write(_min_visibility);
		ostr.Write(' ');
		ostr.Write(_max_visibility);
		ostr.Write(' ');
		ostr.Write(_visibility);
		ostr.Write(' ');
		ostr.WriteLine(_ch_visibility);

		ostr.Write(' ');
		ostr.WriteLine(_advantage);
		ostr.Write(' ');
		ostr.Write(((int)_min_condition));
		ostr.Write(' ');
		ostr.Write(((int)_max_condition));
		ostr.Write(' ');
		ostr.Write(((int)_condition));
		ostr.Write(' ');
		ostr.WriteLine(_is_storm ? 1 : 0);
		
		// WriteLosses ends with a line feed, and ReadHeader's second skip loop consumes it before
		// reading the map file name.
		WriteLosses(ostr);
		
		ostr.WriteLine(_map_file);
		ostr.WriteLine(_oob_file);
		ostr.WriteLine(_pdt_file);
	}
	
	//	For Counters
	private bool ReadCounter(System.IO.TextReader istr) {
		int x, y;
		if (!(StreamIO.Read(istr, out x)) || !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		Counter counter = new Counter();
		if (!(counter.Read(istr, _oob, _version))) {
			return false;
		}
		UnitItem unit = counter.Unit;
		if (unit == null) {
			return false;
		}
		//  Scenario.PutUnit and PutXUnit should be made to perform these actions.
		if (counter.HasFlag(XImpassibleHex) && HasOption(XOptNoLowFuel)) {
			counter.DelFlag(XImpassibleHex);
		}
		// On builds where Misc.IsOlder is true, an HQ counter for which HasFlag reports the
		// literal mask also gets XObstacleHex.
		if (Misc.IsOlder() && unit.IsHQ() && counter.HasFlag(524544u)) {
			counter.AddFlag(XObstacleHex);
		}
		_counters[x, y].Add(counter);
		return true;
	}
	/// <summary>
	/// Exit and dead counters are off the map, so no coordinates are read and no on-map check
	/// applies. A counter with no unit is accepted here.
	/// </summary>
	private bool ReadExit(System.IO.TextReader istr) {
		Counter counter = new Counter();
		if (!(counter.Read(istr, _oob, _version))) {
			return false;
		}
		_exit.Add(counter);
		return true;
	}
	/// <summary>
	/// Writes one line per counter: the code, then the counter's own text. ReadExit reads that text
	/// back with the same Counter format.
	/// </summary>
	private void WriteExit(System.IO.TextWriter ostr) {
		foreach (Counter counter in _exit) {
			ostr.Write(XExitCode);
			ostr.Write(' ');
			counter.Write(ostr);
			ostr.WriteLine();
		}
	}
	private bool ReadDead(System.IO.TextReader istr) {
		Counter counter = new Counter();
		if (!(counter.Read(istr, _oob, _version))) {
			return false;
		}
		_dead.Add(counter);
		return true;
	}
	private void WriteDead(System.IO.TextWriter ostr) {
		foreach (Counter counter in _dead) {
			ostr.Write(XDeadCode);
			ostr.Write(' ');
			counter.Write(ostr);
			ostr.WriteLine();
		}
	}
	/// <summary>
	/// Unlike exit and dead counters, an air-support counter whose unit did not resolve fails the
	/// read. TotalAirStrength later calls methods on each air-support counter's unit.
	/// </summary>
	private bool ReadAirSupport(System.IO.TextReader istr) {
		Counter counter = new Counter();
		if (!(counter.Read(istr, _oob, _version))) {
			return false;
		}
		UnitItem unit = counter.Unit;
		if (unit == null) {
			return false;
		}
		_air_support.Add(counter);
		return true;
	}
	private void WriteAirSupport(System.IO.TextWriter ostr) {
		foreach (Counter counter in _air_support) {
			ostr.Write(XAirSupportCode);
			ostr.Write(' ');
			counter.Write(ostr);
			ostr.WriteLine();
		}
	}
	/// <summary>
	/// Walks x in the outer loop and y in the inner one, writing one line per counter with its
	/// coordinates. A hex holding three counters yields three records, which ReadCounter appends
	/// back in the same stack order.
	/// </summary>
	private void WriteCounters(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				foreach (Counter counter in _counters[i, j]) {
					ostr.Write(XCounterCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					counter.Write(ostr);
					ostr.WriteLine();
				}
			}
		}
	}
	
	//	For Costs
	private bool ReadCost(System.IO.TextReader istr) {
		int x, y, value;
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))
				|| !(StreamIO.Read(istr, out value))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		_cost[x, y] = value;
		return true;
	}
	/// <summary>
	/// Zero costs are skipped. AllocateAll and ClearValues zero every cell, so a hex with no record
	/// reads back as the same zero.
	/// </summary>
	private void WriteCost(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				if (_cost[i, j] != 0) {
					ostr.Write(XCostCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					ostr.WriteLine(_cost[i, j]);
				}
			}
		}
	}
	
	//	For Combat Support Bonuses
	private bool ReadHexFire(System.IO.TextReader istr) {
		int x, y, value;
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))
				|| !(StreamIO.Read(istr, out value))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		_hex_fire[x, y] = value;
		return true;
	}
	private void WriteHexFire(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				if (_hex_fire[i, j] != 0) {
					ostr.Write(XHexFireCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					ostr.WriteLine(_hex_fire[i, j]);
				}
			}
		}
	}
	
	//	For Objectives
	private bool ReadObjective(System.IO.TextReader istr) {
		int x, y, value;
		string nation;
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))
				|| !(StreamIO.Read(istr, out value))
				|| !(StreamIO.Read(istr, out nation))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		Objective objective = _objective[x, y];
		objective.Set(value, Item.ToNation(nation));
		return true;
	}
	/// <summary>
	/// Only objectives with a non-zero value are saved. A hex whose objective has a nation but a
	/// value of 0 therefore reads back with no nation.
	/// </summary>
	private void WriteObjective(System.IO.TextWriter ostr) {
		HexCoor loc = new HexCoor(-1, -1);
		
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				loc.Set(x, y);
				Objective objective = GetObjective(loc);
				int value = objective.Value;
				if (value != 0) {
					NationValue nation = objective.Nation;
					ostr.Write(XObjectiveCode);
					ostr.Write(' ');
					ostr.Write(x);
					ostr.Write(' ');
					ostr.Write(y);
					ostr.Write(' ');
					ostr.Write(value);
					ostr.Write(' ');
					ostr.WriteLine(Item.FromNation(nation));
				}
			}
		}
	}
	
	//	For Hex Flags
	private bool ReadHexFlags(System.IO.TextReader istr) {
		int x, y;
		uint hexFlags;
		
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))
				|| !(StreamIO.Read(istr, out hexFlags))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		//	xPlayer blows away what's in disrupt.dat.  So dis-integrate them
		if ((hexFlags & Units.XFortifications) != 0) {
			hexFlags &= ~Units.XMineFlags;
		}				
		_hex_flags[x, y] = hexFlags;
		return true;
	}
	/// <summary>
	/// Writes each non-zero flag word as a decimal uint, which ReadHexFlags parses back as a uint.
	/// </summary>
	private void WriteHexFlags(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				uint flags = _hex_flags[i, j];
				if (flags != 0) {
					ostr.Write(XHexCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					ostr.WriteLine(flags);
				}
			}
		}
	}
	
	//	For Sources
	private bool ReadSource(System.IO.TextReader istr) {
		int x, y;
		
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		return _source[x, y].Read(istr);
	}
	/// <summary>
	/// A source is saved only if it has a side. ClearValues sets every source to XNoSide, so hexes
	/// without a record read back the same.
	/// </summary>
	private void WriteSource(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				SupplySource source = _source[i, j];
				if (source.Side != SideValue.XNoSide) {
					ostr.Write(XSourceCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					source.Write(ostr);
					ostr.WriteLine();
				}
			}
		}
	}
	
	//	For SAM Sites
	private bool ReadSite(System.IO.TextReader istr) {
		int x, y;
		
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		return _site[x, y].Read(istr);
	}
	private void WriteSite(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				SAMSite site = _site[i, j];
				if (site.Side != SideValue.XNoSide) {
					ostr.Write(XSiteCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					site.Write(ostr);
					ostr.WriteLine();
				}
			}
		}
	}
	
	//	For Spotted
	private bool ReadSpotted(System.IO.TextReader istr) {
		int x, y, side, value;
		
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))) {
			return false;
		}
		if (!(StreamIO.Read(istr, out side))
				|| !(StreamIO.Read(istr, out value))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		if (side == (int)SideValue.XAlliedSide) {
			_spot0[x, y] = _spotTS0[x, y] = (SpottedValue)value;
		} else {
			_spot1[x, y] = _spotTS1[x, y] = (SpottedValue)value;
		}
		return true;
	}
	/// <summary>
	/// Writes up to two records per hex, one for each side's matrix, with the side written as the
	/// literal 0 or 1. SpottedNo entries are skipped because ClearValues restores that value.
	/// </summary>
	private void WriteSpotted(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				SpottedValue spotted = _spot0[i, j];
				if (spotted != SpottedValue.SpottedNo) {
					ostr.Write(XSpottedCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(" 0 ");
					ostr.WriteLine((int)spotted);
				}
				spotted = _spot1[i, j];
				if (spotted != SpottedValue.SpottedNo) {
					ostr.Write(XSpottedCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(" 1 ");
					ostr.WriteLine((int)spotted);
				}
			}
		}
	}
	
	//	For Scheduled Reinforcements
	private bool ReadScheduled(System.IO.TextReader istr) {
		Scheduled sched = new Scheduled();
		if (!(sched.Read(istr, _oob, _version))) {
			return false;
		}
		HexCoor hex = sched.Location;
		if (!OnMap(hex)) {
			return false;
		}
		if (sched.Side() != SideValue.XNoSide) {
			_schedule.Add(sched);
		}
		return true;
	}
	private void WriteScheduled(System.IO.TextWriter ostr) {
		foreach (Scheduled sched in _schedule) {
			ostr.Write(XScheduledCode);
			ostr.Write(' ');
			sched.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For Release
	private bool ReadRelease(System.IO.TextReader istr) {
		Release release = new Release();
		if (!(release.Read(istr, _oob, _version))) {
			return false;
		}
		_release.Add(release);
		return true;
	}
	private void WriteRelease(System.IO.TextWriter ostr) {
		foreach (Release release in _release) {
			ostr.Write(XReleaseCode);
			ostr.Write(' ');
			release.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For Withdraw
	private bool ReadWithdraw(System.IO.TextReader istr) {
		Withdraw withdraw = new Withdraw();
		if (!(withdraw.Read(istr, _oob))) {
			return false;
		}
		_withdraw.Add(withdraw);
		return true;
	}
	private void WriteWithdraw(System.IO.TextWriter ostr) {
		foreach (Withdraw withdraw in _withdraw) {
			ostr.Write(XWithdrawCode);
			ostr.Write(' ');
			withdraw.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For PreOrder
	private bool ReadPreOrder(System.IO.TextReader istr) {
		PreOrder pre_order = new PreOrder();
		if (!(pre_order.Read(istr, _oob, _version))) {
			return false;
		}
		Item org = pre_order.Org;
		HexCoor dest = pre_order.Dest;
		if (org != null) {
			if (!dest.IsValid() || OnMap(dest)) {
				_preorders.Add(pre_order);
			}
		}
		return true;
	}
	private void WritePreOrder(System.IO.TextWriter ostr) {
		foreach (PreOrder pre_order in _preorders) {
			ostr.Write(XPreOrderCode);
			ostr.Write(' ');
			pre_order.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For Reinforce
	private bool ReadReinforce(System.IO.TextReader istr, int side) {
		Reinforce reinf = new Reinforce();
		if (!(reinf.Read(istr, _oob, _version))) {
			return false;
		}
		HexCoor hex = reinf.Location;
		if (!OnMap(hex)) {
			return false;
		}
		if (reinf.Side() != SideValue.XNoSide) {
			_reinforce[side].Add(reinf);
		}
		return true;
	}
	/// <summary>
	/// Writes the side after the code, matching the extra integer Read takes for XReinforceCode.
	/// </summary>
	private void WriteReinforce(System.IO.TextWriter ostr, int side) {
		foreach (Reinforce reinf in _reinforce[side]) {
			ostr.Write(XReinforceCode);
			ostr.Write(' ');
			ostr.Write(side);
			ostr.Write(' ');
			reinf.Write(ostr);
			ostr.WriteLine();
		}
	}

	//	For AirAvail
	private bool ReadAirAvail(System.IO.TextReader istr) {
		AirAvail avail = new AirAvail();
		if (!(avail.Read(istr, _oob))) {
			return false;
		}
		_air_avail.Add(avail);
		return true;
	}
	/// <summary>
	/// Applies and removes every availability entry whose When is not after _now, and keeps later
	/// ones in order. The index advances only when nothing is removed. For a list [due, future],
	/// the due entry is applied and removed, the future entry moves to index 0, and it is then
	/// skipped.
	/// </summary>
	private void ApplyAirAvail() {
		int index = 0;
		while (index < _air_avail.Count) {
			AirAvail avail = _air_avail[index];
			if (avail.When <= _now) {
				ApplyAirAvail(avail);
				_air_avail.RemoveAt(index);
			} else {
				index++;
			}
		}
	}
	/// <summary>
	/// Applies one entry's availability to each of its air units.
	/// </summary>
	private void ApplyAirAvail(AirAvail avail) {
		foreach (UnitItem unit in avail.AirUnits) {
			ApplyAirAvail(unit, avail.IsAvailable);
		}
	}
	/// <summary>
	/// Sets or clears XMine3Hex on the first air-support counter whose Unit is this unit: available
	/// clears it and unavailable sets it. Later counters for the same unit are left as they are,
	/// and a unit with no air-support counter changes nothing.
	/// </summary>
	private void ApplyAirAvail(UnitItem unit, bool is_available) {
		foreach (Counter counter in _air_support) {
			if (counter.Unit == unit) {
				if (is_available) {
					counter.DelFlag(Units.XMine3Hex);
				} else {
					counter.AddFlag(Units.XMine3Hex);
				}
				break;
			}
		}
	}
	private void WriteAirAvail(System.IO.TextWriter ostr) {
		foreach (AirAvail avail in _air_avail) {
			ostr.Write(XAirAvailCode);
			ostr.Write(' ');
			avail.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For OrgReassign
	private bool ReadOrgReassign(System.IO.TextReader istr) {
		OrgReassign assign = new OrgReassign(null, null, null);
		if (!(assign.Read(istr, _oob))) {
			return false;
		}
		if (assign.What == null || assign.From == null || assign.To == null) {
			return false;
		}
		if (IsAttachable(assign.To)) {
			if (assign.From == assign.What.Up) {
				_org_reassign.Add(assign);
				ApplyOrgReassign(assign);
			}
		}
		return true;
	}
	private void WriteOrgReassign(System.IO.TextWriter ostr) {
		foreach (OrgReassign assign in _org_reassign) {
			ostr.Write(XOrgReassignCode);
			ostr.Write(' ');
			assign.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For SupplyVar
	private bool ReadSupplyVar(System.IO.TextReader istr) {
		SupplyVariation supply_var = new SupplyVariation();
		if (!(supply_var.Read(istr, _version))) {
			return false;
		}
		_supply_var.Add(supply_var);
		return true;
	}
	private void WriteSupplyVar(System.IO.TextWriter ostr) {
		foreach (SupplyVariation supply_var in _supply_var) {
			ostr.Write(XSupplyVarCode);
			ostr.Write(' ');
			supply_var.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For Bridge Damage
	private bool ReadDamage(System.IO.TextReader istr) {
		int x, y;
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		// Consumes exactly one character, whatever it is. In records written by WriteDamage that
		// character is the space after y.
		istr.Read();	// side
		int value;
		if (!(StreamIO.Read(istr, out value))) {
			return false;
		}
		_bridge_damage[x, y] = new DirectionSet(value);
		return true;
	}
	/// <summary>
	/// Writes the set's integer Value for each hex where it is non-zero.
	/// </summary>
	private void WriteDamage(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				int value = _bridge_damage[i, j].Value;
				if (value != 0) {
					ostr.Write(XDamageCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					ostr.WriteLine(value);
				}
			}
		}
	}
	
	//	For Tank Ditch
	private bool ReadDitch(System.IO.TextReader istr) {
		int x, y;
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		istr.Read();	// side
		int value;
		if (!(StreamIO.Read(istr, out value))) {
			return false;
		}
		_tank_ditch[x, y] = new DirectionSet(value);
		return true;
	}
	private void WriteDitch(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				int value = _tank_ditch[i, j].Value;
				if (value != 0) {
					ostr.Write(XDitchCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					ostr.WriteLine(value);
				}
			}
		}
	}
	
	//	For Deception
	private bool ReadDeception(System.IO.TextReader istr) {
		int x, y;
		if (!(StreamIO.Read(istr, out x)) || !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		Counter counter = new Counter();
		if (!(counter.Read(istr, _oob, _version))) {
			return false;
		}
		if (counter.Unit == null) {
			return false;
		}
		_deception[x, y].Add(counter);
		return true;
	}
	private void WriteDeception(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				foreach (Counter counter in _deception[i, j]) {
					ostr.Write(XDeceptionCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					counter.Write(ostr);
					ostr.WriteLine();
				}
			}
		}
	}
	
	/// <summary>
	/// Zeroes Movement on every deception counter in the hex. ResetMovement calls it each movement
	/// phase.
	/// </summary>
	private void ResetDeception(HexCoor hex) {
		foreach (Counter counter in Deception(hex)) {
			counter.Movement = 0;
		}
	}
	
	//	For AIBridge
	private bool ReadAIBridge(System.IO.TextReader istr) {
		AIBridgeCommand cmd = new AIBridgeCommand();
		if (!(cmd.Read(istr))) {
			return false;
		}
		_ai_bridge.Add(cmd);
		return true;
	}
	/// <summary>
	/// Moves each command's valid hex by the shift and removes commands whose new hex falls outside
	/// width by height; commands without a valid hex stay. For example, with xshift -3 a command at
	/// (2, 4) would move to (-1, 4), so it is removed.
	/// </summary>
	private void AIBridgeShift(int xshift, int yshift, int width, int height) {
		int index = 0;
		while (index < _ai_bridge.Count) {
			AIBridgeCommand cmd = _ai_bridge[index];
			HexCoor nhex = cmd.Hex;
			if (nhex.IsValid()) {
				nhex = new HexCoor(nhex.X + xshift, nhex.Y + yshift);
				if (0 <= nhex.X && nhex.X < width
				 && 0 <= nhex.Y && nhex.Y < height) {
					cmd.Hex = nhex;
					index++;
				} else {
					_ai_bridge.RemoveAt(index);
				}
			} else {
				index++;
			}
		}
	}
	private void WriteAIBridge(System.IO.TextWriter ostr) {
		foreach (AIBridgeCommand cmd in _ai_bridge) {
			ostr.Write(XAIBridgeCode);
			ostr.Write(' ');
			cmd.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For AIDeploy
	private bool ReadAIDeploy(System.IO.TextReader istr) {
		// Unlike an AI bridge command, a deployment hex must be on the map when read.
		HexCoor hex = new HexCoor(-1, -1);
		if (!(hex.Read(istr))) {
			return false;
		}
		if (!OnMap(hex)) {
			return false;
		}
		_ai_deploy.Add(hex);
		return true;
	}
	/// <summary>
	/// Moves each valid deployment hex by the shift through HexCoor.Set and removes those that fall
	/// outside width by height. Invalid hexes are kept unchanged.
	/// </summary>
	private void AIDeployShift(int xshift, int yshift, int width, int height) {
		int index = 0;
		while (index < _ai_deploy.Count) {
			HexCoor hex = _ai_deploy[index];
			if (hex.IsValid()) {
				hex.Set(hex.X + xshift, hex.Y + yshift);
				if (0 > hex.X || hex.X >= width
				 || 0 > hex.Y || hex.Y >= height) {
					_ai_deploy.RemoveAt(index);
				} else {
					index++;
				}
			} else {
				index++;
			}
		}
	}
	private void WriteAIDeploy(System.IO.TextWriter ostr) {
		foreach (HexCoor hex in _ai_deploy) {
			ostr.Write(XAIDeployCode);
			ostr.Write(' ');
			hex.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For Shifting the map
	private void ReinfShift(int xshift, int yshift, int width, int height) {
		ReinfShift(_schedule, xshift, yshift, width, height);
	}
	/// <summary>
	/// Shifts each scheduled location and clamps it to the new bounds instead of dropping it. With
	/// width 20, x 19 and xshift +3, the sum 22 becomes 19; with xshift -25 it becomes 0.
	/// </summary>
	private void ReinfShift(List<Scheduled> list, int xshift, int yshift, int width, int height) {
		foreach (Scheduled sched in list) {
			HexCoor hex = sched.Location;
			int x = hex.X + xshift;
			int y = hex.Y + yshift;
			if (x < 0) {
				x = 0;
			}
			if (y < 0) {
				y = 0;
			}
			if (x >= width) {
				x = width - 1;
			}
			if (y >= height) {
				y = height - 1;
			}
			sched.Location = new HexCoor(x, y);
		}
	}
	/// <summary>
	/// Each strategy's Options is a list of operations, and each operation is passed on as a
	/// List&lt;Scheduled&gt;. Its entries are therefore clamped exactly like _schedule.
	/// </summary>
	private void StratShift(int xshift, int yshift, int width, int height) {
		foreach (Strategy strategy in Strategies) {
			OperShift(strategy.Options, xshift, yshift, width, height);
		}
	}
	private void OperShift(List<Operation> operations, int xshift, int yshift, int width, int height) {
		foreach (Operation op in operations) {
			ReinfShift(op, xshift, yshift, width, height);
		}
	}
	/// <summary>
	/// Moves per-hex data by the shift inside the existing matrices. Only the ten matrices HexShift
	/// names move: costs, spotting, hex fire, deception, pontoon waits, air strikes, expiration and
	/// colours keep their indices.
	/// </summary>
	private void MapShift(int xshift, int yshift, int width, int height) {
		//	Walk away from the shift direction so no hex is overwritten before it is moved
		if (xshift >= 0 && yshift >= 0) {
			for (int x = Width - 1; x >= 0; x--) {
				for (int y = Height - 1; y >= 0; y--) {
					HexShift(x, y, xshift, yshift, width, height);
				}
			}
		} else if (xshift >= 0) {
			for (int x = Width - 1; x >= 0; x--) {
				for (int y = 0; y < Height; y++) {
					HexShift(x, y, xshift, yshift, width, height);
				}
			}
		} else if (yshift >= 0) {
			for (int x = 0; x < Width; x++) {
				for (int y = Height - 1; y >= 0; y--) {
					HexShift(x, y, xshift, yshift, width, height);
				}
			}
		} else {
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					HexShift(x, y, xshift, yshift, width, height);
				}
			}
		}
	}
	/// <summary>
	/// Fills hex (xhex, yhex) from (xhex - xshift, yhex - yshift); with xshift 2, hex 5 takes hex
	/// 3's data. Only references are copied, so source and destination share objects until the
	/// source hex is itself filled later in the walk. A destination outside the new width by
	/// height, or a source outside the old map, gets fresh empty values.
	/// </summary>
	private void HexShift(int xhex, int yhex, int xshift, int yshift, int width, int height) {
		int xfrom = xhex - xshift;
		int yfrom = yhex - yshift;
		if (xhex < width && yhex < height
		 && 0 <= xfrom && xfrom < Width && 0 <= yfrom && yfrom < Height) {
			_counters[xhex, yhex] = _counters[xfrom, yfrom];
			_objective[xhex, yhex] = _objective[xfrom, yfrom];
			_hex_flags[xhex, yhex] = _hex_flags[xfrom, yfrom];
			_source[xhex, yhex] = _source[xfrom, yfrom];
			_site[xhex, yhex] = _site[xfrom, yfrom];
			_bridge_damage[xhex, yhex] = _bridge_damage[xfrom, yfrom];
			_tank_ditch[xhex, yhex] = _tank_ditch[xfrom, yfrom];
			_wired_bridge[xhex, yhex] = _wired_bridge[xfrom, yfrom];
			_ferry_has[xhex, yhex] = _ferry_has[xfrom, yfrom];
			_ferry_use[xhex, yhex] = _ferry_use[xfrom, yfrom];
		} else {
			//	Fresh objects, the old ones may now belong to a shifted hex
			_counters[xhex, yhex] = new List<Counter>();
			_objective[xhex, yhex] = new Objective();
			_objective[xhex, yhex].Set(0, NationValue.XNoNation);
			_hex_flags[xhex, yhex] = 0;
			_source[xhex, yhex] = new SupplySource();
			_source[xhex, yhex].Set(SideValue.XNoSide, 0);
			_site[xhex, yhex] = new SAMSite();
			_site[xhex, yhex].Set(SideValue.XNoSide, 0);
			_bridge_damage[xhex, yhex] = new DirectionSet(0);
			_tank_ditch[xhex, yhex] = new DirectionSet(0);
			_wired_bridge[xhex, yhex] = new DirectionSet(0);
			_ferry_has[xhex, yhex] = new DirectionSet(0);
			_ferry_use[xhex, yhex] = new DirectionSet(0);
		}
	}
	
	//	For PontoonWait
	private bool ReadPontoonWait(System.IO.TextReader istr) {
		HexCoor hex = new HexCoor(-1, -1);
		int side, value;
		if (!(hex.Read(istr))
				|| !(StreamIO.Read(istr, out side))
				|| !(StreamIO.Read(istr, out value))) {
			return false;
		}
		if (!OnMap(hex)) {
			return false;
		}
		SetPontoonWait(hex, (SideValue)side, value);
		return true;
	}
	/// <summary>
	/// Writes each side's non-zero wait separately, with a literal 0 or 1 as the side.
	/// ReadPontoonWait casts that number back to SideValue.
	/// </summary>
	private void WritePontoonWait(System.IO.TextWriter ostr) {
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				if (_pontoon0[x, y] != 0) {
					ostr.Write(XPontoonWaitCode);
					ostr.Write(' ');
					ostr.Write(x);
					ostr.Write(' ');
					ostr.Write(y);
					ostr.Write(" 0 ");
					ostr.WriteLine(_pontoon0[x, y]);
				}
				if (_pontoon1[x, y] != 0) {
					ostr.Write(XPontoonWaitCode);
					ostr.Write(' ');
					ostr.Write(x);
					ostr.Write(' ');
					ostr.Write(y);
					ostr.Write(" 1 ");
					ostr.WriteLine(_pontoon1[x, y]);
				}
			}
		}
	}
	
	//	For AirStrikes
	private bool ReadAirStrikes(System.IO.TextReader istr) {
		HexCoor hex = new HexCoor(-1, -1);
		int value;
		if (!(hex.Read(istr)) || !(StreamIO.Read(istr, out value))) {
			return false;
		}
		if (!OnMap(hex)) {
			return false;
		}
		SetAirStrikes(hex, value);
		return true;
	}
	private void WriteAirStrikes(System.IO.TextWriter ostr) {
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				if (_air_strikes[x, y] != 0) {
					ostr.Write(XAirStrikesCode);
					ostr.Write(' ');
					ostr.Write(x);
					ostr.Write(' ');
					ostr.Write(y);
					ostr.Write(' ');
					ostr.WriteLine(_air_strikes[x, y]);
				}
			}
		}
	}
	
	//	For Strategy
	private bool ReadStrategy(System.IO.TextReader istr) {
		Strategy strategy = new Strategy();
		if (!(strategy.Read(istr, _oob, _version))) {
			return false;
		}
		_strategies.Add(strategy);
		return true;
	}
	private void WriteStrategies(System.IO.TextWriter ostr) {
		foreach (Strategy strategy in _strategies) {
			ostr.Write(XStrategyCode);
			ostr.Write(' ');
			strategy.Write(ostr);
			ostr.WriteLine();
		}
	}
	
	//	For Wired
	private bool ReadWired(System.IO.TextReader istr) {
		int x, y;
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		istr.Read();	// side
		int value;
		if (!(StreamIO.Read(istr, out value))) {
			return false;
		}
		_wired_bridge[x, y] = new DirectionSet(value);
		return true;
	}
	private void WriteWired(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				int value = _wired_bridge[i, j].Value;
				if (value != 0) {
					ostr.Write(XWiredCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					ostr.WriteLine(value);
				}
			}
		}
	}
	
	//	For Ferry
	private bool ReadFerry(System.IO.TextReader istr) {
		int x, y;
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		istr.Read();	// side
		int has, use;
		if (!(StreamIO.Read(istr, out has)) || !(StreamIO.Read(istr, out use))) {
			return false;
		}
		_ferry_has[x, y] = new DirectionSet(has);
		_ferry_use[x, y] = new DirectionSet(use);
		return true;
	}
	/// <summary>
	/// A hex is written only when its has set is non-zero, and its use set is saved alongside. A
	/// use set on a hex whose has set is empty is not saved.
	/// </summary>
	private void WriteFerry(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				int has = _ferry_has[i, j].Value;
				int use = _ferry_use[i, j].Value;
				if (has != 0) {
					ostr.Write(XFerryCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					ostr.Write(has);
					ostr.Write(' ');
					ostr.WriteLine(use);
				}
			}
		}
	}
	
	//	For Expire
	private bool ReadExpiration(System.IO.TextReader istr) {
		int x, y;
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		int exp;
		if (!(StreamIO.Read(istr, out exp))) {
			return false;
		}
		_expiration[x, y] = exp;
		return true;
	}
	private void WriteExpiration(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				int exp = _expiration[i, j];
				if (exp != 0) {
					ostr.Write(XExpirationCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					ostr.WriteLine(exp);
				}
			}
		}
	}
	
	//	For Color
	private bool ReadColor(System.IO.TextReader istr) {
		int x, y;
		if (!(StreamIO.Read(istr, out x))
				|| !(StreamIO.Read(istr, out y))) {
			return false;
		}
		HexCoor hex = new HexCoor(x, y);
		if (!OnMap(hex)) {
			return false;
		}
		int color;
		if (!(StreamIO.Read(istr, out color))) {
			return false;
		}
		_color[x, y] = color;
		return true;
	}
	private void WriteColors(System.IO.TextWriter ostr) {
		for (int i = 0; i < Width; i++) {
			for (int j = 0; j < Height; j++) {
				int value = _color[i, j];
				if (value != 0) {
					ostr.Write(XColorCode);
					ostr.Write(' ');
					ostr.Write(i);
					ostr.Write(' ');
					ostr.Write(j);
					ostr.Write(' ');
					ostr.WriteLine(value);
				}
			}
		}
	}
	
	//	For Position
	private void FindPosition(Counter counter, HexCoor to) {
		int[] od = {0, -1, +1, -2, +2, +3};
		DirectionValue facing = counter.Facing;
		DirectionSet occupied = Occupied(to);
		int i = 0;
		for (; i < 6; i++) {
			DirectionValue hshift = Direction.Shift(facing, od[i]);
			if (!(occupied.Has(hshift))) {
				counter.Position = hshift;
				break;
			}
		}
		if (i == 6) {
			counter.Position = facing;
		}
	}
	/// <summary>
	/// Positions a group of counters in one hex, marking each chosen slot so later members of the
	/// group avoid it. An even-sized group starts at offsets -1 and +1 around the facing and an
	/// odd-sized one at the facing itself, so two counters facing the same way take the slots on
	/// either side of it. With backward set, the search starts from the opposite of each counter's
	/// facing.
	/// </summary>
	private void FindPosition(List<Counter> list, HexCoor to, bool backward = false) {
		int thisIsNowTheSizeOfListOK = list.Count;	// unless it is removed during execution
		
		int[] idx = { -1, +1, -2, +2, +6, 0 };
		int[] odx = { 0, -1, +1, -2, +2, +6 };
		int[] od = (thisIsNowTheSizeOfListOK % 2 == 0) ? idx : odx;
		
		DirectionSet occ = Occupied(to);
		foreach (Counter counter in list) {
			DirectionValue facing = counter.Facing;
			if (backward) {
				facing = Direction.Other(facing);
			}
			int i = 0;
			for (; i < 6; i++) {
				DirectionValue hshift = Direction.Shift(facing, od[i]);
				if (!(occ.Has(hshift))) {
					counter.Position = hshift;
					occ.Add(hshift);
					break;
				}
			}
			if (i == 6) {
				counter.Position = facing;
			}
		}
	}
	/// <summary>
	/// Collects the Position of every counter currently in the hex's stack. A fresh DirectionSet is
	/// returned, so callers may add to it.
	/// </summary>
	private DirectionSet Occupied(HexCoor hex) {
		DirectionSet os = new DirectionSet(0);		// no occupied locations
		foreach (Counter counter in Counters(hex)) {
			os.Add(counter.Position);
		}
		return os;
	}
	
	//	For Losses
	private bool ReadLosses(System.IO.TextReader istr) {
		int side;
		int columns = 6;
		if (_version == 1) {
			columns = 5;
		}
		for (side = 0; side < 2; side++) {
			int type;
			for (type = 0; type < columns; type++) {
				int value;
				if (!(StreamIO.Read(istr, out value))) {
					return false;
				}
				_loss[type, side] = value;
			}
			for (type = 0; type < columns; type++) {
				int value;
				if (!(StreamIO.Read(istr, out value))) {
					return false;
				}
				_point[type, side] = value;
			}
		}
		return true;
	}
	/// <summary>
	/// Always writes six columns per row, each row ending with a line feed, in the same side-major
	/// order ReadLosses reads.
	/// </summary>
	private void WriteLosses(System.IO.TextWriter ostr) {
		for (int side = 0; side < 2; side++) {
			for (int type = 0; type < 6; type++) {
				if (type != 0) {
					ostr.Write(' ');
				}
				ostr.Write(_loss[type, side]);
			}
			ostr.WriteLine();
			for (int type = 0; type < 6; type++) {
				if (type != 0) {
					ostr.Write(' ');
				}
				ostr.Write(_point[type, side]);
			}
			ostr.WriteLine();
		}
	}
	
	//	Check routines
	private void CheckSupplyUnits() {
		bool is_supply;
		is_supply = CheckMapSupply();
		is_supply = is_supply | CheckReinfSupply(_schedule);
		is_supply = is_supply | CheckStratSupply();
		if (!is_supply) {
			_options &= ~XOptExplicitSup;
		}
		CheckSupplyVar();
	}
	/// <summary>
	/// With explicit supply on, discards all supply variations as soon as any hex has a supply
	/// source with a side.
	/// </summary>
	private void CheckSupplyVar() {
		if (HasOption(XOptExplicitSup)) {
			for (int x = 0; x < Width; x++) {
				for (int y = 0; y < Height; y++) {
					SupplySource source = _source[x, y];
					if (source.Side != SideValue.XNoSide) {
						_supply_var.Clear();
						return;
					}
				}
			}
		}
	}
	/// <summary>
	/// Applies CheckSupplyUnits to every hex stack and reports whether any stack held a supply
	/// unit.
	/// </summary>
	private bool CheckMapSupply() {
		HexCoor hex = new HexCoor(-1, -1);
		bool is_supply = false;
		
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				if (CheckSupplyUnits(Counters(hex))) {
					is_supply = true;
				}
			}
		}
		return is_supply;
	}
	/// <summary>
	/// Checks each schedule entry's units and drops entries left with no units, advancing the index
	/// only when nothing is removed. It is also used on each strategy operation, which is passed in
	/// as a List&lt;Scheduled&gt;.
	/// </summary>
	private bool CheckReinfSupply(List<Scheduled> scheduled) {
		bool is_supply = false;
		int index = 0;
		while (index < scheduled.Count) {
			Scheduled sched = scheduled[index];
			if (CheckSupplyUnits(sched.UnitList)) {
				is_supply = true;
			}
			if (sched.UnitList.Count == 0) {
				scheduled.RemoveAt(index);
			} else {
				index++;
			}
		}
		return is_supply;
	}
	/// <summary>
	/// Checks the operations of each strategy and removes strategies whose Options list is empty.
	/// An operation emptied of entries stays in Options.
	/// </summary>
	private bool CheckStratSupply() {
		bool is_supply = false;
		int index = 0;
		while (index < _strategies.Count) {
			Strategy strategy = _strategies[index];
			if (CheckOperSupply(strategy.Options)) {
				is_supply = true;
			}
			if (strategy.Options.Count == 0) {
				_strategies.RemoveAt(index);
			} else {
				index++;
			}
		}
		return is_supply;
	}
	private bool CheckOperSupply(List<Operation> operations) {
		bool is_supply = false;
		foreach (Operation op in operations) {
			if (CheckReinfSupply(op)) {
				is_supply = true;
			}
		}
		return is_supply;
	}
	/// <summary>
	/// Reports whether the list holds any supply-type unit. When explicit supply is off those
	/// counters are also removed, and the index stays put after each removal. Every counter's unit
	/// must be non-null here.
	/// </summary>
	private bool CheckSupplyUnits(List<Counter> list) {
		bool is_supply = false;
		int index = 0;
		while (index < list.Count) {
			Counter counter = list[index];
			UnitItem unit = counter.Unit;
			if (unit.Type == TypeValue.XSupplyType) {
				is_supply = true;
				if (!HasOption(XOptExplicitSup)) {
					list.RemoveAt(index);
				} else {
					index++;
				}
			} else {
				index++;
			}
		}
		return is_supply;
	}

	/// <summary>
	/// Recomputes one side's plotted flag on a destination hex. The flag is cleared, then set again
	/// as soon as any counter in a hex topped by that side still has Plotted equal to the
	/// destination; an invalid destination changes nothing. MoveTo, Delete, Remove and the
	/// eliminations call this for a counter before it leaves its hex.
	/// </summary>
	private void ResetPlotted(HexCoor to, SideValue side) {
		if (!to.IsValid()) {
			return;
		}
		uint flag = ((int)side == (int)SideValue.XAlliedSide) ? XPlottedAlliedHex : XPlottedAxisHex;
		DelHexFlag(to, flag);
		
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				if (TopSide(hex) == side) {
					foreach (Counter counter in Counters(hex)) {
						if (counter.HasPlotted()) {
							if (counter.Plotted == to) {
								AddHexFlag(to, flag);
								return;
							}
						}
					}
				}
			}
		}
	}
	
	//	For force supply
	private void ResetPlotted(SideValue side) {
		uint flag = ((int)side == (int)SideValue.XAlliedSide) ? XPlottedAlliedHex : XPlottedAxisHex;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				DelHexFlag(hex, flag);
			}
		}
	}
	/// <summary>
	/// True when the hex holds any counter other than a helicopter carrying the XRubbleHex counter
	/// flag; an empty hex has no owners. ChangeHands uses this, so a stack made up only of such
	/// helicopters does not capture an objective.
	/// </summary>
	private bool HasOwners(HexCoor hex) {
		foreach (Counter counter in Counters(hex)) {
			UnitItem unit = counter.Unit;
			if (!(counter.HasFlag(XRubbleHex) && unit.Class == ClassValue.XHelicopterClass)) {
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Applies ResetFlag to every hex, clearing the given counter flag bits everywhere.
	/// </summary>
	private void ResetFlagAll(uint flag) {
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				ResetFlag(hex, flag);
			}
		}
	}
	/// <summary>
	/// Movement-phase reset for every hex: deception movement, counter movement, air strikes and
	/// ferry use are all cleared.
	/// </summary>
	private void ResetMovement() {
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				ResetDeception(hex);
				ResetMovement(hex);
				SetAirStrikes(hex, 0);
				ResetFerry(hex);
			}
		}
	}
	/// <summary>
	/// Clears the hex's ferry use set in place. ResetMovement calls this for every hex.
	/// </summary>
	private void ResetFerry(HexCoor hex) {
		_ferry_use[hex.X, hex.Y].Clear();
	}
	/// <summary>
	/// Clears the XMine3Hex bit through DelXFlag. Each counter that had moved gets the XMine2Hex
	/// flag as its movement returns to 0.
	/// </summary>
	private void ResetMovement(HexCoor hex) {
		foreach (Counter counter in Counters(hex)) {
			counter.DelXFlag(XMine3Hex);
			if (counter.Movement != 0) {
				counter.Movement = 0;
				counter.AddFlag(XMine2Hex);
			}
		}
	}
	
	/// <summary>
	/// Updates visibility by a random walk. An existing trend stops with probability 0.5; with no
	/// trend, a new one starts with probability 0.1, up or down equally. The step is clamped to the
	/// bounds and the trend is recomputed from the actual change, so a walk that hits a bound
	/// reports 0. At visibility 5 with maximum 5 and the +1 trend kept, 6 clamps to 5 and the trend
	/// becomes 0.
	/// </summary>
	private void CheckVisibility() {
		if (_ch_visibility != 0) {
			if (Misc.random() < 0.50) {
				_ch_visibility = 0;
			}
		} else {
			if (Misc.random() < 0.10) {
				_ch_visibility = (Misc.random() < 0.50) ? 1 : -1;
			}
		}
		int new_vis = _visibility + _ch_visibility;
		if (new_vis < _min_visibility) {
			new_vis = _min_visibility;
		} else if (new_vis > _max_visibility) {
			new_vis = _max_visibility;
		}
		if (new_vis < _visibility) {
			_ch_visibility = -1;
		} else if (new_vis > _visibility) {
			_ch_visibility = +1;
		} else {
			_ch_visibility = 0;
		}
		_visibility = new_vis;
	}
	
	/// <summary>
	/// Changes the ground condition once per call. With XOptWeather set, ProgCondition decides,
	/// unless the weather file could not be opened; then the random rule below runs. That rule
	/// changes the condition with probability 0.2 by one or two steps up or down. It clamps the
	/// result to the minimum and maximum, passes it through IsGoodCondition, and always ends the
	/// storm.
	/// </summary>
	private void CheckCondition() {
		if (HasOption(XOptWeather)) {
			if (ProgCondition()) {
				return;
			}
		}
	
		ConditionValue new_condition = _condition;
		if (Misc.random() < 0.20) {
			int di;
			if (Misc.random() < 0.50) {
				di = (Misc.random() < 0.50) ? 1 : 2;
				new_condition = (ConditionValue)((int)(_condition) + di);
			} else {
				di = (Misc.random() < 0.50) ? -1 : -2;
				new_condition = (ConditionValue)((int)_condition + di);
			}
			if (new_condition < _min_condition) {
				new_condition = _min_condition;
			}
			if (new_condition > _max_condition) {
				new_condition = _max_condition;
			}
			if (IsGoodCondition(new_condition)) {
				_condition = new_condition;
			}
		}
		_is_storm = false;
	}
	/// <summary>
	/// Name of the weather table that GetWeather opens through _file_open.
	/// </summary>
	public string WeatherFile = "Weather.dat";
	/// <summary>
	/// Applies the weather table for the current date. When a row applies, the condition is drawn
	/// from the row's five percentages and the visibility bounds are replaced. The storm is then
	/// set when Misc.random() times 100 is below the row's storm value, such as 30. When no row
	/// applies nothing changes, and when the file cannot be opened the method returns false.
	/// </summary>
	private bool ProgCondition() {
		int[] percentage = new int[5];
		int min_visibility = 0;
		int max_visibility = 0;
		int storm = 0;
		int retval = GetWeather(_now, percentage, ref min_visibility, ref max_visibility, ref storm);
		switch (retval) {
			case 1:
				ProgCondition(percentage);
				_min_visibility = min_visibility;
				_max_visibility = max_visibility;
				_is_storm = (Misc.random() * 100.0 < storm);
				break;
	
			case 0:
				break;
	
			case -1:
				return false;
		}
	
		return true;
	}
	
	//	GetWeather retuns 0 for error, 1 for successful read, -1 for missing weather.dat
	private int GetWeather(Date date, int[] percentage, ref int min_visibility, ref int max_visibility, ref int storm) {
		System.IO.StreamReader istr = _file_open(WeatherFile);
		if (istr == null) {
			return -1;
		}
		
		int[] val_percentage = new int[5];
		int valid = 0;
		while (true) {
			string buf = istr.ReadLine();
			if (string.IsNullOrEmpty(buf)) {	//  The weather.dat file should be closed with an empty line
				break;
			}
			System.IO.StringReader str = new System.IO.StringReader(buf);
			int sday, smonth, syear;
			if (!(StreamIO.Read(str, out sday)) || !(StreamIO.Read(str, out smonth)) || !(StreamIO.Read(str, out syear))) {
				break;
			}
			int index;
			for (index = 0; index < 5; index++) {
				int value;
				if (!(StreamIO.Read(str, out value))) {
					return valid;
				}
				val_percentage[index] = value;
			}
			int vis_min, vis_max, is_storm;
			if (!(StreamIO.Read(str, out vis_min)) || !(StreamIO.Read(str, out vis_max)) || !(StreamIO.Read(str, out is_storm))) {
				break;
			}
			Date sdate = new Date(syear, smonth, sday, 0);
			if (!(sdate <= date)) {
				break;
			}
			valid = 1;
			int jdx;
			for (jdx = 0; jdx < 5; jdx++) {
				percentage[jdx] = val_percentage[jdx];
			}
			min_visibility = vis_min;
			max_visibility = vis_max;
			storm = is_storm;
		}
		return valid;
	}
	/// <summary>
	/// Draws a condition from the five cumulative percentages. With percentages 50, 30, 20, 0, 0
	/// and a roll of 65, the running sum first exceeds 65 at the second entry, giving condition 1.
	/// If the percentages add up to no more than the roll, no condition is chosen. The draw is kept
	/// if IsGoodCondition allows it or if the table gives the current condition 0 percent, which
	/// forces the change; _condition must lie between 0 and 4 to index the table.
	/// </summary>
	private void ProgCondition(int[] percentage) {
		int randomnum = (int)(Misc.random() * 100);
		int progsum = 0;
		int jdx;
		for (jdx = 0; jdx < 5; jdx++) {
			progsum += percentage[jdx];
			if (progsum > randomnum) {
				break;
			}
		}
		if (jdx < 5) {
		       ConditionValue new_condition = (ConditionValue)jdx;
			if (IsGoodCondition(new_condition) || (percentage[(int)_condition] == 0)) {
				_condition = new_condition;
			}
		}
	}
		
	/// <summary>
	/// A change into or out of XFrozenCond passes only when a Misc.random() draw is at least 0.95.
	/// Any other change, or no change at all, passes without a draw.
	/// </summary>
	private bool IsGoodCondition(ConditionValue new_condition) {
		if (new_condition != ConditionValue.XFrozenCond && _condition == ConditionValue.XFrozenCond
		|| new_condition == ConditionValue.XFrozenCond && _condition != ConditionValue.XFrozenCond) {
			//  if changing to and from frozen, only do 5%
			if (Misc.random() < 0.95) {
				return false;
			}
		}
		return true;
	}
	
	/// <summary>
	/// Applies the current side's supply variations and returns one message with the total delta,
	/// or an empty string. A zero-probability entry with a negative delta sets storm_pending when
	/// it is scanned; from then on, later zero-probability positive entries in the same pass are
	/// blocked. Applied deltas are summed, so -10 and +5 report a change of -5. ApplyVariation
	/// either removes the entry or advances the index.
	/// </summary>
	private string CheckVariation() {
		int delta = 0;
		bool storm_pending = false;
		bool found = false;
		int index = 0;
		while (index < _supply_var.Count) {
			SupplyVariation supvar = _supply_var[index];
			if (supvar.Side == _now.CurrentSide()) {
				if (supvar.Probability == 0 && supvar.Delta < 0) {
					storm_pending = true;
				}
				if (ShouldApply(supvar, storm_pending)) {
					delta += supvar.Delta;
					ApplyVariation(ref index);
					found = true;
				} else {
					index++;
				}
			} else {
				index++;
			}
		}
		if (found) {
			System.Text.StringBuilder builder = new StringBuilder();
			builder.AppendFormat(MsgVariation, delta);
			return builder.ToString();
		} else {
			return "";
		}
	}
	
	/// <summary>
	/// Nothing applies before the entry's Starting date. A non-zero Probability is a percentage
	/// tested against Misc.random(); 25 gives prob 0.25. A zero Probability ties the entry to
	/// weather: a negative delta applies only during a storm, and any other delta only when no
	/// storm is on and no negative storm entry was seen earlier in the pass.
	/// </summary>
	private bool ShouldApply(SupplyVariation supvar, bool storm_pending) {
		if (_now < supvar.Starting) {
			return false;
		}
		double prob = supvar.Probability / 100.0;
		if (Misc.random() < prob) {
			return true;
		}
		if (prob != 0.0) {
			return false;
		}
		if (supvar.Delta < 0) {
			return this.IsStorm;
		} else {
			return (!storm_pending && !(this.IsStorm));
		}
	}
	
	/// <summary>
	/// Shifts every supply source of the entry's side by the delta, with 0 as the floor. A source
	/// at or below the side's general supply level cannot rise above it: with level 60, a source of
	/// 55 and delta +10 gives 65, capped to 60, while a source of 70 goes to 80. If the side has no
	/// source, the general level itself moves by the delta. One-time and zero-probability entries
	/// are removed; otherwise idx advances, which is how CheckVariation's loop moves on.
	/// </summary>
	private void ApplyVariation(ref int idx) {
		SupplyVariation supvar = _supply_var[idx];
		SideValue side = supvar.Side;
		int quantity = _supply[(int)side];
		int delta = supvar.Delta;
	          bool found = false;
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				SupplySource source = _source[x, y];
				if (source.Side == side) {
					int value = source.Value + delta;
					if (value < 0) {
						value = 0;
					}
					if (source.Value <= quantity && value > quantity) {
						value = quantity;
					}
					source.Set(side, value);
					found = true;
				}
			}
		}
		if (!found) {
			_supply[(int)side] += delta;
		}
		if (supvar.OneTime || supvar.Probability == 0) {
			_supply_var.RemoveAt(idx);
		} else {
			idx++;
		}
	}
	
	/// <summary>
	/// An entry carrying flag 16u is further limited to phases whose hour equals its arrival hour.
	/// CheckReinforce rolls only for entries that pass these tests.
	/// </summary>
	private bool ShouldCheck(Scheduled sched) {
		//	Has it yet arrived?
		if (_now < sched.Arrival) {
			return false;
		}
		//	Do it side by side, it should be more efficient
		if (sched.Side() != _now.CurrentSide()) {
			return false;
		}
	        if (sched.HasFlag(16u) && (sched.Arrival.Hour != _now.Hour)) {
			return false;
		}
		return true;
	}
	
	//	Move from Schedule to Reinforce
	private void HasArrived(int idx) {
		Scheduled sched = _schedule[idx];
		List<Counter> list = sched.UnitList;
	
		if (list.Count != 0) {
			SideValue side = sched.Side();
	
			_reinforce[(int)side].Add((Reinforce)sched);
		}
	
		_schedule.RemoveAt(idx);
	}
	
	//	Single Use stuff
	private bool HasSingleUse() {
		if (HasOption(1) && _now.CurrentPhase() != PhaseValue.XAssaultPhase) {
			return false;
		}
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				foreach (Counter counter in Counters(hex)) {
					UnitItem unit = counter.Unit;
					if (unit.HasFlag(XMine2Hex)) {
						return true;
					}
				}
			}
		}
		return false;
	}
	
	/// <summary>
	/// Removes from every stack each counter whose unit carries the XMine2Hex unit flag, re-reading
	/// the live list through Counters at each step. Returns MsgSingleUse when anything was removed.
	/// </summary>
	private string CheckSingleUse() {
		bool found = false;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				int index = 0;
				while (index < Counters(hex).Count) {
					Counter counter = Counters(hex)[index];
					UnitItem unit = counter.Unit;
					if (unit.HasFlag(XMine2Hex)) {
						Counters(hex).RemoveAt(index);
						found = true;
					} else {
						index++;
					}
				}
			}
		}
		if (found) {
			return MsgSingleUse;
		} else {
			return "";
		}
	}
	
	
	/// <summary>
	/// Runs trigger checks for hexes topped by the current side. Where the other side has the hex
	/// spotted, each counter holding the XMine3Hex counter flag or the XObstacleHex X flag loses
	/// both and fires any trigger release above its unit. Where the hex is not spotted, only the X
	/// flag is cleared. ResetFlag sets that X flag when it clears XMine3Hex. Returns the
	/// concatenated release messages.
	/// </summary>
	public string CheckTriggered() {
		StringBuilder builder = new StringBuilder();
		SideValue side = _now.CurrentSide();
		SideValue other = Misc.OtherSide(side);
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				if (TopSide(hex) == side) {
					if ((IsSpotted(hex, other) == SpottedValue.SpottedYes)) {
						foreach (Counter counter in Counters(hex)) {
							UnitItem unit = counter.Unit;
							if (counter.HasFlag(XMine3Hex) || counter.HasXFlag(XObstacleHex)) {
								counter.DelFlag(XMine3Hex);
								counter.DelXFlag(XObstacleHex);
								builder.Append(CheckTriggered(unit));
							}
						}
					} else {
						foreach (Counter counter in Counters(hex)) {
							UnitItem unit = counter.Unit;
							if (counter.HasXFlag(XObstacleHex)) {
								counter.DelXFlag(XObstacleHex);
							}
						}
					}
				}
			}
		}
		return builder.ToString();
	}
	
	//	For Release
	private string CheckTriggered(UnitItem unit) {
		StringBuilder builder = new StringBuilder();
		List<Item> trigger_list = new List<Item>();
		int index;
		for (index = 0; index < _release.Count; index++) {
			Release release = _release[index];
			Item org = release.Org;
			org.Side();
			if (release.HasFlag(1) && org.IsAbove(unit)) {
				builder.Append("    ");
				builder.Append(org.Name);
				builder.Append("\n");
				trigger_list.Add(org);
				_release.RemoveAt(index);
				break;
			}
		}
		ReleaseUnits(trigger_list, true);
		if (builder.Length != 0) {
			builder.Insert(0, MsgRelease);
		}
		return builder.ToString();
	}
	
	/// <summary>
	/// Prob is a percentage compared with Misc.random(); Prob 40 gives 0.4.
	/// </summary>
	private bool GoodRelease(Release release) {
		double prob = release.Prob / 100.0;
		return (Misc.random() < prob);
	}
	
	/// <summary>
	/// Same test as GoodRelease. CheckWithdraw raises Prob to 100 once units have been withdrawn.
	/// </summary>
	private bool GoodWithdraw(Withdraw withdraw) {
		double prob = withdraw.Prob / 100.0;
		return (Misc.random() < prob);
	}
	
	/// <summary>
	/// Applies the release flag change to every counter on the map, once for each listed org above
	/// it, through the per-counter overload.
	/// </summary>
	private void ReleaseUnits(List<Item> orgs, bool is_release) {
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				foreach (Counter counter in Counters(hex)) {
					ReleaseUnits(counter, hex, orgs, is_release);
				}
			}
		}
	}
	
	/// <summary>
	/// For each listed org that IsAbove reports above this counter on the same side, is_release
	/// true clears the XMine3Hex counter flag and false sets it.
	/// </summary>
	private void ReleaseUnits(Counter counter, HexCoor hex, List<Item> orgs, bool is_release) {
		foreach (Item org in orgs) {
			if (IsAbove(org, counter)) {
				if (is_release) {
					counter.DelFlag(XMine3Hex);
				} else {
					counter.AddFlag(XMine3Hex);
				}
			}
		}
	}
	
	/// <summary>
	/// Removes from every stack each counter under org on its side, except counters with the
	/// XVacatedHex counter flag, and reports whether any were removed. Removed counters go to
	/// neither _exit nor _dead.
	/// </summary>
	private bool WithdrawUnits(Item org) {
		bool found = false;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				int index = 0;
				while (index < Counters(hex).Count) {
					Counter counter = Counters(hex)[index];
					if (!counter.HasFlag(XVacatedHex) && IsAbove(org, counter)) {
						Counters(hex).RemoveAt(index);
						found = true;
					} else {
						index++;
					}
				}
			}
		}
		return found;
	}
	
	/// <summary>
	/// True in the movement phase when the current side has reinforcements waiting in its list.
	/// </summary>
	private bool CheckArrived() {
		if (_now.CurrentPhase() == PhaseValue.XMovePhase) {
			if (_reinforce[(int)_now.CurrentSide()].Count != 0) {
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Zeroes both the cost and hex-fire matrices. NewPhase calls this at the end of each
	/// movement-phase update.
	/// </summary>
	private void ClearCost() {
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				_cost[x, y] = 0;
				_hex_fire[x, y] = 0;
			}
		}
	}
	
	/// <summary>
	/// Clears XDesertedHex from every hex that has it.
	/// </summary>
	private void ClearDeserted() {
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				if (HasHexFlag(hex, XDesertedHex)) {
					DelHexFlag(hex, XDesertedHex);
				}
			}
		}
	}
	
	/// <summary>
	/// Adds each hex stack to the strength table and to the side points.
	/// </summary>
	private void TotalOnMapStrength(int[, ] strength, int[] points) {
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				TotalStrength(strength, points, Counters(hex));
			}
		}
	}
	
	private void TotalReinfStrength(int[, ] strength, int[] points, List<Reinforce> list) {
		foreach (Reinforce reinf in list) {
			TotalStrength(strength, points, reinf.UnitList);
		}
	}
	
	private void TotalSchedStrength(int[, ] strength, int[] points) {
		foreach (Scheduled sched in Schedule) {
			TotalStrength(strength, points, sched.UnitList);
		}
	}
	private void TotalAirStrength(int[, ] strength, int[] points) {
		TotalStrength(strength, points, _air_support);
	}
	
	/// <summary>
	/// Adds a list of counters to the totals. Each counter's points are VPoints times its strength,
	/// times 10 for guns and vehicles and times 50 for planes, credited to the unit's side; 3
	/// VPoints and strength 4 vehicles give 120. The counter's strength is also added to the row of
	/// its unit and of every org above it via Up. Turret units instead add 1 per counter.
	/// </summary>
	private void TotalStrength(int[, ] strength, int[] points, List<Counter> list) {
		foreach (Counter counter in list) {
			UnitItem unit = counter.Unit;
			StrengthValue strengthType = unit.StrengthOf();
			SideValue side = unit.Side();
			int points1 = unit.VPoints() * counter.Strength;
			switch (unit.StrengthOf()) {
				case StrengthValue.XGunStrength:
				case StrengthValue.XVehicleStrength:
					points1 *= 10;
					break;
	
				case StrengthValue.XPlaneStrength:
					points1 *= 50;
					break;
			}
			points[(int)side] += points1;
			for (Item org = counter.Unit; org != null; org = org.Up) {
				if (strengthType != StrengthValue.XTurretStrength) {
					strength[org.Index, (int)strengthType] += counter.Strength;
				} else {
					strength[org.Index, (int)strengthType]++;
				}
			}
	
		}
	}
		
	//  Support for MapEdit features
	private bool ReadMainOob() {
		System.IO.StreamReader file = _file_open("Oob/Main.oob");
		if (file == null) {
			return false;
		}
		if (!_oob.Read(file)) {
			return false;
		}
		_oob.TrimNames();
		Console.WriteLine("MainOob.Read");
		return true;
	}
	
	/// <summary>
	/// Loads the map named in the header from the Map folder into the base class. Unless the shared
	/// OOB was loaded, it also loads the scenario's OOB from the Oob folder. A failure is recorded
	/// but the other file is still tried, and AllocateAll runs in every case, so the matrices
	/// always match the base's current Width and Height. An empty name skips that file.
	/// </summary>
	protected virtual bool ReadModuleData() {
		Console.WriteLine("ReadModuleData");
		bool success = true;
		if (_map_file != "") {
			string filename = "Map/" + _map_file;
			System.IO.StreamReader map_in = _file_open(filename);
			if (map_in == null) {
				success = false;
			} else if (!base.Read(map_in)) {
				success = false;
			}
			Console.WriteLine("Map.Read");
		}
		if (_oob_file != "" && !(_has_main_oob)) {
			string oobfile = "Oob/" + _oob_file;
			System.IO.StreamReader oob_in = _file_open(oobfile);
			if (oob_in == null) {
				success = false;
			} else if (!_oob.Read(oob_in)) {
				success = false;
			} else {
				_oob.TrimNames();
			}
			Console.WriteLine("Oob.Read");
		}
		AllocateAll();
	
		Console.WriteLine(success ? "Successful ReadModuleData" : "Failure ReadModuleData");
		return success;
	}
	
	/// <summary>
	/// Copies both sides' current spotting into the TS matrices. This is the only step that syncs
	/// values set through SpotSet with immediate false.
	/// </summary>
	protected void CopySpotted() {
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				_spotTS0[x, y] = _spot0[x, y];
				_spotTS1[x, y] = _spot1[x, y];
			}
		}
	}
	//	For PhaseRelated stuff
	protected void ResetFlag(HexCoor hex, uint flag) {
		foreach (Counter counter in Counters(hex)) {
			counter.DelFlag(flag);
			if (flag == XMine3Hex) {
				counter.AddXFlag(XObstacleHex);
			}
		}
	}

	/// <summary>
	/// Moves due scheduled entries of the current side to the reinforcement lists. An entry with
	/// positive Prob arrives when a Misc.random() roll falls below Prob as a fraction. An entry
	/// with Prob 0 arrives only after an earlier entry arrived in the same pass, and any checked
	/// positive entry that does not arrive ends that chain. So [50 arrives, 0, 0] brings all three,
	/// while [50 fails, 0] brings none. During a storm, entries for which HasFlag(15u) is true are
	/// held.
	/// </summary>
	protected string CheckReinforce() {
		bool something_arrived = false;
		bool dry_spell = false;
		int idx = 0;
		while (idx < _schedule.Count) {
			Scheduled sched = _schedule[idx];
			if (ShouldCheck(sched)) {
				double factor = sched.Prob / 100.0;
				if (factor > 0) {
					dry_spell = false;
				}
				bool storm_reinf = IsStorm && sched.HasFlag(15u);
				if (!storm_reinf) {
					if ((factor <= 0 && dry_spell != false) || (Misc.random() < factor)) {
						HasArrived(idx);
						something_arrived = true;
						dry_spell = true;
					} else {
						idx++;
					}
				} else {
					idx++;
				}
			} else {
				idx++;
			}
		}
		if (something_arrived) {
			return MsgReinforce;
		} else {
			return "";
		}
	}
	
	/// <summary>
	/// Fires the current side's due releases that pass GoodRelease and removes each from _release.
	/// Entries with flag 2u set XMine3Hex on their units and are listed under MsgFixed; the rest
	/// clear it and are listed under MsgRelease. Each org name is indented on its own line, and the
	/// release list comes first.
	/// </summary>
	protected string CheckRelease() {
		StringBuilder rel_builder = new StringBuilder();
		StringBuilder fix_builder = new StringBuilder();
		List<Item> rel_list = new List<Item>();
		List<Item> fix_list = new List<Item>();
		int index = 0;
		while (index < _release.Count) {
			Release release = _release[index];
			Date date = release.When;
			Item org = release.Org;
			SideValue side = org.Side();
			if (date <= _now && side == _now.CurrentSide() && GoodRelease(release)) {
				if (release.HasFlag(2u)) {
					fix_builder.Append("    ");
					fix_builder.Append(org.Name);
					fix_builder.Append("\n");
					fix_list.Add(org);
				} else {
					rel_builder.Append("    ");
					rel_builder.Append(org.Name);
					rel_builder.Append("\n");
					rel_list.Add(org);
				}
				_release.RemoveAt(index);
			} else {
				index++;
			}
		}
		ReleaseUnits(rel_list, true);
		ReleaseUnits(fix_list, false);
	
		if (rel_builder.Length != 0) {
			rel_builder.Insert(0, MsgRelease);
		}
		if (fix_builder.Length != 0) {
			fix_builder.Insert(0, MsgFixed);
		}
	
		return rel_builder.ToString() + fix_builder.ToString();
	}
	
	/// <summary>
	/// Builds three reports for the current side's withdrawals. Entries still in the future and at
	/// most 24 hours away are announced with their hours. Due entries that pass GoodWithdraw remove
	/// their units, and the rest are listed as pending. Each list names at most nine orgs; the
	/// tenth adds MsgOtherWith or MsgOtherPending, and later ones add nothing. Entries are never
	/// removed from _withdraw, so a due entry is retried every phase.
	/// </summary>
	protected string CheckWithdraw() {
		StringBuilder wd_builder = new StringBuilder();
		StringBuilder no_builder = new StringBuilder();
		StringBuilder pd_builder = new StringBuilder();
		int no_count = 0;
		int pd_count = 0;
	
		for (int index = 0; index < _withdraw.Count; index++) {
			Withdraw withdraw = _withdraw[index];
			Date date = withdraw.When;
			Item org = withdraw.Org;
			SideValue side = org.Side();
			if (side == _now.CurrentSide()) {
				if (_now < date) {
					int hours = Date.HoursApart(date, _now);
					if (hours <= 24) {
						no_count++;
						if (no_count == 10) {
							no_builder.Append(MsgOtherWith);
						} else if (no_count < 10) {
							no_builder.AppendFormat(MsgAdvance, hours);
							no_builder.Append("    ");
							no_builder.Append(org.Name);
							no_builder.Append("\n");
						}
					}
				} else {
					if (GoodWithdraw(withdraw)) {
						if (WithdrawUnits(org)) {
							// Raises the chance to 100, so in later phases GoodWithdraw compares
							// against 1.0 for any units of this org still on the map.
							withdraw.Prob = 100;
							wd_builder.Append("    ");
							wd_builder.Append(org.Name);
							wd_builder.Append("\n");
						}
					} else {
						pd_count++;
						if (pd_count == 10) {
							pd_builder.Append(MsgOtherPending);
						} else if (pd_count < 10) {
							pd_builder.Append("    ");
							pd_builder.Append(org.Name);
							pd_builder.Append("\n");
						}
					}
				}
			}
		}
		if (wd_builder.Length != 0) {
			wd_builder.Insert(0, MsgWithdraw);
		}
		if (pd_builder.Length != 0) {
			pd_builder.Insert(0, MsgPending);
		}
	
		// The output order is pending, then upcoming, then withdrawn. Only the pending and
		// withdrawn lists get a header here, since MsgAdvance is written per upcoming entry.
		return pd_builder.ToString() + no_builder.ToString() + wd_builder.ToString();
	}
	
	
	//	For AI
	private List<AIBridgeCommand> _ai_bridge = new List<AIBridgeCommand>();
	public List<AIBridgeCommand> AIBridge {
		get {
			return _ai_bridge;
		}
	}
	private List<HexCoor> _ai_deploy = new List<HexCoor>();
	public List<HexCoor> AIDeploy {
		get {
			return _ai_deploy;
		}
	}
	/// <summary>
	/// Returns the live stack list for a hex, with the top counter at index 0. Callers add, remove
	/// and reorder counters through it.
	/// </summary>
	public List<Counter> Counters(HexCoor hex) {
			return _counters[hex.X, hex.Y];
	}
	public List<Counter> Deception(HexCoor hex) {
			return _deception[hex.X, hex.Y];
	}
	public int ScnVersion {
		get {
			return _version;
		}
	}
	/// <summary>
	/// Stacks of counters per hex. Index 0 is the top counter, which TopCounter, TopSide and
	/// ChangeHands read.
	/// </summary>
	private Matrix<List<Counter> > _counters = new Matrix<List<Counter> >(0, 0);
	//
	//	Internal
	//
	public Units(FileOpener file_open) : base(file_open, 1, 1) {
		_version = NewVersion;
		_now = new Phase();
		AllocateAll();
		_victory[0] = _victory[1] = _victory[2] = _victory[3] = 0;
		_options = 0;
		_first = SideValue.XAlliedSide;
		_supply[0] = _supply[1] = 100;
		_gm_exp[0] = _gm_exp[1] = 0;
		_persistent_limit[0] = _persistent_limit[1] = 0;
		_nonpersist_limit[0] = _nonpersist_limit[1] = 0;
		_nuclear_limit[0] = _nuclear_limit[1] = 0;
		_mine_limit[0] = _mine_limit[1] = 0;
		_max_visibility = XMaxVisibility;
		_min_visibility = 1;
		_visibility = XMaxVisibility;
		_ch_visibility = 0;
		_advantage = 0;
		_condition = _min_condition = _max_condition = ConditionValue.XNormalCond;
		for (int index = 0; index < 6; index++) {
			_loss[index, 1] = _loss[index, 0] = 0;
			_point[index, 1] = _point[index, 0] = 0;
		}
		_is_storm = false;
		_reinforce[0] = new List<Reinforce>();
		_reinforce[1] = new List<Reinforce>();
		_has_main_oob = ReadMainOob();
	}
	/// <summary>
	/// Resets scenario data to defaults before a read, starting with the base class. ClearValues
	/// runs over the matrices at their current size, and ReadModuleData resizes them afterwards.
	/// </summary>
	public void Clear() {
		base.Clear();
		_version = NewVersion;
		_title = "";
		_options = 0;
		_first = SideValue.XAlliedSide;
		_supply[0] = _supply[1] = 100;
		_gm_exp[0] = _gm_exp[1] = 0;
		_persistent_limit[0] = _persistent_limit[1] = 0;
		_nonpersist_limit[0] = _nonpersist_limit[1] = 0;
		_nuclear_limit[0] = _nuclear_limit[1] = 0;
		_mine_limit[0] = _mine_limit[1] = 0;
		//	Force this, in case we do not read from a file.
		_now.Clear();
		ClearValues();
		_schedule.Clear();
		_reinforce[0].Clear();
		_reinforce[1].Clear();
		_release.Clear();
		_withdraw.Clear();
		_victory[0] = _victory[1] = _victory[2] = _victory[3] = 0;
		_exit.Clear();
		_dead.Clear();
		_air_support.Clear();
		_air_avail.Clear();
		_org_reassign.Clear();
		_supply_var.Clear();
		_max_visibility = XMaxVisibility;
		_min_visibility = 1;
		_visibility = XMaxVisibility;
		_ch_visibility = 0;
		_advantage = 0;
		_condition = _min_condition = _max_condition = ConditionValue.XNormalCond;
		for (int index = 0; index < 6; index++) {
			_loss[index, 1] = _loss[index, 0] = 0;
			_point[index, 1] = _point[index, 0] = 0;
		}
		_preorders.Clear();
		_ai_bridge.Clear();
		_ai_deploy.Clear();
		_strategies.Clear();
		_is_storm = false;
	}
	/// <summary>
	/// Resizes every matrix to the base map's Width and Height. It puts a fresh object in each cell
	/// of the reference-typed matrices, so no two hexes share a list, Objective, source, site or
	/// direction set. ClearValues then sets the defaults.
	/// </summary>
	private void AllocateAll() {
		_counters.Size(Width, Height);
		_cost.Size(Width, Height);
		_spot0.Size(Width, Height);
		_spot1.Size(Width, Height);
		_spotTS0.Size(Width, Height);
		_spotTS1.Size(Width, Height);
		_objective.Size(Width, Height);
		_hex_flags.Size(Width, Height);
		_source.Size(Width, Height);
		_site.Size(Width, Height);
		_bridge_damage.Size(Width, Height);
		_tank_ditch.Size(Width, Height);
		_wired_bridge.Size(Width, Height);
		_ferry_has.Size(Width, Height);
		_ferry_use.Size(Width, Height);
		_hex_fire.Size(Width, Height);
		_deception.Size(Width, Height);
		_pontoon0.Size(Width, Height);
		_pontoon1.Size(Width, Height);
		_air_strikes.Size(Width, Height);
		_expiration.Size(Width, Height);
		_color.Size(Width, Height);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				_counters[x, y] = new List<Counter>();
				_objective[x, y] = new Objective();
				_source[x, y] = new SupplySource();
				_site[x, y] = new SAMSite();
				_bridge_damage[x, y] = new DirectionSet(0);
				_tank_ditch[x, y] = new DirectionSet(0);
				_wired_bridge[x, y] = new DirectionSet(0);
				_ferry_has[x, y] = new DirectionSet(0);
				_ferry_use[x, y] = new DirectionSet(0);
				_deception[x, y] = new List<Counter>();
			}
		}
		ClearValues();
	}
	/// <summary>
	/// Sets every cell of every matrix to its empty value in place: zero numbers, SpottedNo, no
	/// objective nation, no source or site side, and empty lists and direction sets. The cells must
	/// already hold objects, so an allocation must have run first.
	/// </summary>
	private void ClearValues() {
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				_cost[x, y] = 0;
				_spot0[x, y] = _spot1[x, y] = SpottedValue.SpottedNo;
				_spotTS0[x, y] = _spotTS1[x, y] = SpottedValue.SpottedNo;
				_objective[x, y].Set(0, NationValue.XNoNation);
				_counters[x, y].Clear();
				_hex_flags[x, y] = 0;
				_source[x, y].Set(SideValue.XNoSide, 0);
				_site[x, y].Set(SideValue.XNoSide, 0);
				_bridge_damage[x, y].Clear();
				_tank_ditch[x, y].Clear();
				_wired_bridge[x, y].Clear();
				_hex_fire[x, y] = 0;
				_deception[x, y].Clear();
				_pontoon0[x, y] = 0;
				_pontoon1[x, y] = 0;
				_air_strikes[x, y] = 0;
				_ferry_has[x, y].Clear();
				_ferry_use[x, y].Clear();
				_expiration[x, y] = 0;
				_color[x, y] = 0;
			}
		}
	}
	public SideValue FirstSide {
		get {
			return _first;
		}
	}
	public int Expiration(HexCoor hex) {
		return _expiration[hex.X, hex.Y];
	}
	public void SetExpiration(HexCoor hex, int value) {
		_expiration[hex.X, hex.Y] = value;
	}
	public List<Release> ReleaseList {
		get {
			return _release;
		}
	}
	/// <summary>
	/// Returns the stored set itself. Changing it affects only this hex, whereas SetWiredBridge
	/// also mirrors to neighbours.
	/// </summary>
	public DirectionSet WiredBridge(HexCoor hex) {
		return _wired_bridge[hex.X, hex.Y];
	}
	/// <summary>
	/// Air-support counters kept off the map. The setter replaces the list object, so references
	/// taken earlier keep the old list.
	/// </summary>
	private List<Counter> _air_support = new List<Counter>();
	public List<Counter> AirSupport {
		get {
			return _air_support;
		}
		set {
			_air_support = value;
		}
	}
	private List<Counter> _dead = new List<Counter>();
	public List<Counter> Dead {
		get {
			return _dead;
		}
		set {
			_dead = value;
		}
	}
	private List<Counter> _exit = new List<Counter>();
	public List<Counter> Exit {
		get {
			return _exit;
		}
		set {
			_exit = value;
		}
	}
	public int HexFireValue(HexCoor hex) {
		return _hex_fire[hex.X, hex.Y];
	}
	/// <summary>
	/// Adds to the hex's fire value, so repeated calls accumulate until ClearCost zeroes it in the
	/// next movement-phase update.
	/// </summary>
	public void AddHexFireValue(int value, HexCoor hex) {
		_hex_fire[hex.X, hex.Y] += value;
	}
	public int Advantage {
		get {
			return _advantage;
		}
		set {
			_advantage = value;
		}
	}
	/// <summary>
	/// These per-side accessors index two-element arrays by (int)side, so only side values that map
	/// to 0 and 1 are usable.
	/// </summary>
	public int GMExp(SideValue side) {
		return _gm_exp[(int)side];
	}
	public void SetGMExp(SideValue side, int gm_exp) {
		_gm_exp[(int)side] = gm_exp;
	}
	public int PersistentLimit(SideValue side) {
		return _persistent_limit[(int)side];
	}
	public void SetPersistentLimit(SideValue side, int persistent_limit) {
		_persistent_limit[(int)side] = persistent_limit;
	}
	public int NonPersistLimit(SideValue side) {
		return _nonpersist_limit[(int)side];
	}
	public void SetNonPersistLimit(SideValue side, int nonpersist_limit) {
		_nonpersist_limit[(int)side] = nonpersist_limit;
	}
	public int NuclearLimit(SideValue side) {
		return _nuclear_limit[(int)side];
	}
	public void SetNuclearLimit(SideValue side, int nuclear_limit) {
		_nuclear_limit[(int)side] = nuclear_limit;
	}
	public int MineLimit(SideValue side) {
		return _mine_limit[(int)side];
	}
	public void SetMineLimit(SideValue side, int mine_limit) {
		_mine_limit[(int)side] = mine_limit;
	}
	public DirectionSet FerryHas(HexCoor hex) {
		return _ferry_has[hex.X, hex.Y];
	}
	public DirectionSet FerryUse(HexCoor hex) {
		return _ferry_use[hex.X, hex.Y];
	}
	private List<OrgReassign> _org_reassign = new List<OrgReassign>();
	public List<OrgReassign> GetOrgReassign() {
		return _org_reassign;
	}
	public DirectionSet TankDitch(HexCoor hex) {
		return _tank_ditch[hex.X, hex.Y];
	}
	public DirectionSet BridgeDamage(HexCoor hex) {
		return _bridge_damage[hex.X, hex.Y];
	}
	/// <summary>
	/// The general supply level for a side. ApplyVariation moves it when the side has no supply
	/// sources.
	/// </summary>
	public int Supply(SideValue side) {
		return _supply[(int)side];
	}
	public SupplySource Source(HexCoor hex) {
		return _source[hex.X, hex.Y];
	}
	public SAMSite Site(HexCoor hex) {
		return _site[hex.X, hex.Y];
	}
	public string Title {
		//	For DoOobDialog
		get {
			return _title;
		}
	}
	/// <summary>
	/// The _options bits are read from the header, replaced by New, and cleared of XOptExplicitSup
	/// by CheckSupplyUnits when no supply units exist.
	/// </summary>
	private int _options;
	public int Options {
		get {
			return _options;
		}
		set {
			_options = value;
		}
	}
	/// <summary>
	/// True when any bit of the mask is set, so HasOption(3) holds if either XOptManualDF or
	/// XOptAutoDF is on.
	/// </summary>
	public bool HasOption(int option) {
		return ((_options & option) != 0);
	}
	/// <summary>
	/// Tests any bit of hex_flag, so a combined mask such as XFortifications matches a hex with
	/// just one of its bits.
	/// </summary>
	public bool HasHexFlag(HexCoor hex, uint hex_flag) {
		uint flags = _hex_flags[hex.X, hex.Y];
		return ((flags & hex_flag) != 0);
	}
	public uint HexFlags(HexCoor hex) {
		return _hex_flags[hex.X, hex.Y];
	}
	public void AddHexFlag(HexCoor hex, uint hex_flag) {
		_hex_flags[hex.X, hex.Y] |= hex_flag;
	}
	public void DelHexFlag(HexCoor hex, uint hex_flag) {
		_hex_flags[hex.X, hex.Y] &= ~hex_flag;
	}
	private List<Scheduled> _schedule = new List<Scheduled>();
	public List<Scheduled> Schedule {
		get {
			return _schedule;
		}
	}
	/// <summary>
	/// With no argument, or with XNoSide, returns the current side's list. The list returned is
	/// live.
	/// </summary>
	public List<Reinforce> Reinforcements(SideValue side = SideValue.XNoSide) {
		if (side == SideValue.XNoSide) {
			side = _now.CurrentSide();
		}
		return _reinforce[(int)side];
	}
	private ConditionValue _condition;
	public ConditionValue Condition {
		get {
			return _condition;
		}
		set {
			_condition = value;
		}
	}
	public Phase Now {
		get {
			return _now;
		}
	}
	public bool IsStorm {
		get {
			return _is_storm;
		}
		set {
			_is_storm = value;
		}
	}
	//	For FOW Command
	public virtual bool IsFOW(SideValue side) {
		return false;
	}
	public virtual void SetFOW(SideValue side, bool is_fow) {
	}
	//	For AI Command
	public virtual bool IsAI(SideValue side = SideValue.XNoSide) {
		return false;
	}
	public virtual void SetAI(SideValue side, bool is_ai) {
	}
	//
	//	External
	//
	public OB OrderOfBattle {
		get {
			return _oob;
		}
	}
	public List<Strategy> Strategies {
		get {
			return _strategies;
		}
	}
	/// <summary>
	/// Any side other than XAlliedSide, including XNoSide, reads the second side's matrices.
	/// IsSpotted and SpotSet follow the same rule.
	/// </summary>
	public SpottedValue IsSpottedTS(HexCoor hex, SideValue side) {
		if (side != SideValue.XAlliedSide) {
			return _spotTS1[hex.X, hex.Y];
		} else {
			return _spotTS0[hex.X, hex.Y];
		}
	}
	public SpottedValue IsSpotted(HexCoor hex, SideValue side) {
		if (side != SideValue.XAlliedSide) {
			return _spot1[hex.X, hex.Y];
		} else {
			return _spot0[hex.X, hex.Y];
		}
	}
	/// <summary>
	/// Sets a side's spotting of a hex. With immediate false only the current matrix changes, and
	/// the TS copy waits for CopySpotted.
	/// </summary>
	public void SpotSet(HexCoor hex, SideValue side, SpottedValue value, bool immediate = true) {
		if (side != SideValue.XAlliedSide) {
			_spot1[hex.X, hex.Y] = value;

			if (immediate) {
				_spotTS1[hex.X, hex.Y] = value;
			}
		} else {
			_spot0[hex.X, hex.Y] = value;
			if (immediate) {
				_spotTS0[hex.X, hex.Y] = value;
			}
		}
	}

	public List<PreOrder> PreOrders {
		get {
			return _preorders;
		}
	}
	public string MapFile {
		get {
			return _map_file;
		}
	}
	public string OobFile {
		get {
			return _oob_file;
		}
	}
	public string PdtFile {
		get {
			return _pdt_file;
		}
	}
	//  Probably should be in terrain.
	public int MajorDefeat {
		get {
			return _victory[0];
		}
	}
	public int MinorDefeat {
		get {
			return _victory[1];
		}
	}
	public int MinorVictory {
		get {
			return _victory[2];
		}
	}
	public int MajorVictory {
		get {
			return _victory[3];
		}
	}
	public void SetVictory(int maj_defeat, int min_defeat, int min_victory, int maj_victory) {
		_victory[0] = maj_defeat;
		_victory[1] = min_defeat;
		_victory[2] = min_victory;
		_victory[3] = maj_victory;
	}
	/// <summary>
	/// Formats the phase, passing whether option bit 1 is set, then appends the condition text and,
	/// during a storm, MsgSTORM.
	/// </summary>
	public virtual string NowDesc() {
		StringBuilder builder = new StringBuilder();
		builder.Append(_now.Formatted(HasOption(1)));
		builder.Append(", ");
		builder.Append(Misc.ConditionDesc(_condition));
		if (_is_storm) {
			builder.Append(MsgSTORM);
		}
		return builder.ToString();
	}
	/// <summary>
	/// Starts a game from a scenario stream. The file's own options apply while the counters load;
	/// the options are then replaced by the argument, the exit and dead lists are emptied, and air
	/// availability already due is applied. These steps run even when Read failed, and Read's
	/// result is returned.
	/// </summary>
	public bool New(System.IO.TextReader istr, int options) {
		bool result = Read(istr, true);
		_options = options;
		_exit.Clear();
		_dead.Clear();
		ApplyAirAvail();
		return result;
	}
	/// <summary>
	/// Reads the header and then coded records, one at a time in file order, until a code of 0 or
	/// the end of the stream. Any record that fails, or an unknown code, stops the read with false
	/// and keeps what was loaded so far.
	/// </summary>
	public bool Read(System.IO.TextReader istr, bool promote = true) {
		Console.WriteLine("Scenario.Read");
		if (!ReadHeader(istr)) {
			return false;
		}
		while (true) {
			int code;
			// A code that cannot be parsed ends the loop just like 0, so a file without the
			// trailing 0 still reads successfully.
			if (!StreamIO.Read(istr, out code) || code == 0) {
				break;
			}
			switch (code) {
				case XCounterCode:
					if (!ReadCounter(istr)) {
						return false;
					}
					break;
	
				case XScheduledCode:
					if (!ReadScheduled(istr)) {
						return false;
					}
					break;
	
				case XReleaseCode:
					if (!ReadRelease(istr)) {
						return false;
					}
					break;
	
				// Reinforcement records carry a side number ahead of the record body.
				case XReinforceCode:
					int side;
					if (!StreamIO.Read(istr, out side)) {
						return false;
					}
					if (!ReadReinforce(istr, side)) {
						return false;
					}
					break;
	
				case XCostCode:
					if (!ReadCost(istr)) {
						return false;
					}
					break;
	
				case XObjectiveCode:
					if (!ReadObjective(istr)) {
						return false;
					}
					break;
	
				case XSpottedCode:
					if (!ReadSpotted(istr)) {
						return false;
					}
					break;
	
				case XExitCode:
					if (!ReadExit(istr)) {
						return false;
					}
					break;
	
				case XDeadCode:
					if (!ReadDead(istr)) {
						return false;
					}
					break;
	
				case XHexCode:
					if (!ReadHexFlags(istr)) {
						return false;
					}
					break;
	
				case XAirSupportCode:
					if (!ReadAirSupport(istr)) {
						return false;
					}
					break;
	
				case XSourceCode:
					if (!ReadSource(istr)) {
						return false;
					}
					break;
	
				case XSiteCode:
					if (!ReadSite(istr)) {
						return false;
					}
					break;
	
				case XDamageCode:
					if (!ReadDamage(istr)) {
						return false;
					}
					break;
				case XAirAvailCode:
					if (!ReadAirAvail(istr)) {
						return false;
					}
					break;
	
				case XOrgReassignCode:
					if (!ReadOrgReassign(istr)) {
						return false;
					}
					break;
	
				case XSupplyVarCode:
					if (!ReadSupplyVar(istr)) {
						return false;
					}
					break;
	
				case XWithdrawCode:
					if (!ReadWithdraw(istr)) {
						return false;
					}
					break;
	
				case XPreOrderCode:
					if (!ReadPreOrder(istr)) {
						return false;
					}
					break;
	
				case XDitchCode:
					if (!ReadDitch(istr)) {
						return false;
					}
					break;
				case XWiredCode:
					if (!ReadWired(istr)) {
						return false;
					}
					break;
	                  case XHexFireCode:
					if (!ReadHexFire(istr)) {
						return false;
					}
					break;
	                  case XDeceptionCode:
					if (!ReadDeception(istr)) {
						return false;
					}
					break;
				case XAIBridgeCode:
					if (!ReadAIBridge(istr)) {
						return false;
					}
	                   break;
	                  case XAIDeployCode:
					if (!ReadAIDeploy(istr)) {
						return false;
					}
					break;
	             case XPontoonWaitCode:
					if (!ReadPontoonWait(istr)) {
						return false;
					}
					break;
				case XAirStrikesCode:
					if (!ReadAirStrikes(istr)) {
						return false;
					}
					break;
				case XStrategyCode:
					if (!ReadStrategy(istr)) {
						return false;
					}
	                   break;
				case XFerryCode:
					if (!ReadFerry(istr)) {
						return false;
					}
	                   break;
				case XExpirationCode:
					if (!ReadExpiration(istr)) {
						return false;
					}
					break;
				case XColorCode:
					if (!ReadColor(istr)) {
						return false;
					}
					break;
	
				default:
					return false;
			}
		}
		Console.WriteLine("Successful Scenario.Read");
		return true;
	}
	/// <summary>
	/// Writes the header and every record group, followed by the terminating 0 code, and always
	/// reports true. Each group skips cells at their empty defaults, so a fresh scenario writes
	/// only the header and the 0.
	/// </summary>
	public bool Write(System.IO.TextWriter ostr) {
		WriteHeader(ostr);
		WriteCounters(ostr);
		WriteScheduled(ostr);
		WriteRelease(ostr);
		WriteReinforce(ostr, 0);
		WriteReinforce(ostr, 1);
		WriteCost(ostr);
		WriteObjective(ostr);
		WriteSpotted(ostr);
		WriteExit(ostr);
		WriteDead(ostr);
		WriteHexFlags(ostr);
		WriteAirSupport(ostr);
		WriteSource(ostr);
		WriteDamage(ostr);
		WriteAirAvail(ostr);
		WriteOrgReassign(ostr);
		WriteSupplyVar(ostr);
		WriteWithdraw(ostr);
		WritePreOrder(ostr);
		WriteDitch(ostr);
		WriteSite(ostr);
		WriteHexFire(ostr);
		WriteDeception(ostr);
		WriteAIBridge(ostr);
		WriteAIDeploy(ostr);
		WritePontoonWait(ostr);
		WriteAirStrikes(ostr);
		WriteStrategies(ostr);
		WriteWired(ostr);
		WriteFerry(ostr);
		WriteExpiration(ostr);
		WriteColors(ostr);
		ostr.WriteLine("0");
		return true;
	}
	/// <summary>
	/// Index 0 of the stack is the top counter. Any exception from the lookup, such as on an empty
	/// stack, yields null.
	/// </summary>
	public Counter TopCounter(HexCoor hex) {
		try {
			return _counters[hex.X, hex.Y][0];
		} catch {
			return null;
		}
	}
	/// <summary>
	/// Returns the nation of the top counter's unit, or XNoNation for an empty hex or a counter
	/// with no unit.
	/// </summary>
	public NationValue TopNation(HexCoor hex) {
		Counter counter = TopCounter(hex);
		if (counter != null) {
			UnitItem unit = counter.Unit;
			if (unit != null) {
				return unit.Nation;
			}
		}
		return NationValue.XNoNation;
	}
	/// <summary>
	/// Finds a free slot before the counter joins the stack, so only counters already there count
	/// as occupied. The counter is then appended at the bottom.
	/// </summary>
	public void PlaceCounter(Counter counter, HexCoor hex) {
		FindPosition(counter, hex);
		Counters(hex).Add(counter);
	}
	/// <summary>
	/// In the base class, both this and the TS variant answer whether the stack is non-empty.
	/// </summary>
	public virtual bool ForcesInHex(HexCoor hex) {
		if (Counters(hex).Count == 0) {
			return false;
		}
		return true;
	}
	public virtual bool ForcesInHexTS(HexCoor hex) {
		if (Counters(hex).Count == 0) {
			return  false;
		}
		return true;
	}
	/// <summary>
	/// Moves number counters, chosen by the indices in position, from one hex to the top of
	/// another. The indices must be ascending: removal runs from the last index down so earlier
	/// ones stay valid, and insertion at index 0 in reverse keeps their order. For a stack [a, b,
	/// c, d] and positions [1, 3], d goes on top first and then b, giving [b, d, ...]. Afterwards
	/// position holds 0 to number-1, the counters' new indices.
	/// </summary>
	public void MoveTo(HexCoor from, HexCoor to, int[] position, int number) {
		DirectionValue direction = Direction.FromTo(from, to);
		bool only_rubble_helicopters = true;
		List<Counter> list = new List<Counter>();
		for (int i = 0; i < number; i++) {
			Counter counter = _counters[from.X, from.Y][position[i]];
			UnitItem unit = counter.Unit;
			if (!(counter.HasFlag(XRubbleHex) && unit.Class == ClassValue.XHelicopterClass)) {
				only_rubble_helicopters = false;
			}
			// Facing changes only when FromTo gives a direction. A counter with the XPersistentHex
			// flag entering non-water faces back toward the hex it left.
			if (direction != DirectionValue.NoDir) {
				if (counter.HasFlag(XPersistentHex) && Ground(to) != Terrain.XWaterHex) {
					DirectionValue retreat = Direction.FromTo(to, from);
					counter.Facing = retreat;
				} else {
					counter.Facing = direction;
				}
			}
			counter.DelScratch(XMine2Hex);
			// Runs while the counter is still in the source hex.
			ResetPlotted(counter.Plotted, unit.Side());
			list.Add(counter);
		}
		// Slots are chosen before the counters join the target stack, against the counters already
		// there.
		FindPosition(list, to, false);
		for (int i = number - 1; i >= 0; i--) {
			Counter counter = list[i];
			_counters[from.X, from.Y].RemoveAt(position[i]);
			_counters[to.X, to.Y].Insert(0, counter);
		}
		for (int i = 0; i < number; i++) {
			position[i] = i;
		}
		// A fortified hex left empty becomes vacated, and entering a mined hex marks it
		// penetrated, unless every moved counter was a rubble-flagged helicopter.
		if (HasHexFlag(from, XFortifications) && Counters(from).Count == 0 && !only_rubble_helicopters) {
			AddHexFlag(from, XVacatedHex);
		}
		if (HasHexFlag(to, XMineFlags) && !only_rubble_helicopters) {
			AddHexFlag(to, XPenetratedHex);
		}
		// May hand a positive objective in the target hex to the new top nation.
		ChangeHands(to);
	}
	//	For AttachDoOobDialog
	public bool IsAttachable(Item org) {
		if (!(org.HasHQ())) {
			return false;
		}
		if (Misc.IsOlder()) {
			return (org.Category == CategoryValue.XArmyValue);
		} else {
			//	Russians and Israelis are different
			if (org.Nation == NationValue.XRussiaNation || org.Nation == NationValue.XRussianGuardsNation) {
				if (_now.Year >= 1942 || (_now.Year == 1941 && _now.Month >= 11)) {
					return (org.Category == CategoryValue.XArmyValue);
				}
			}
			if (org.Nation == NationValue.XIsraelNation) {
				return (org.Category == CategoryValue.XDivisionValue);
			} else {
				return (org.Category == CategoryValue.XCorpsValue);
			}
		}
	}
	/// <summary>
	/// Applies a stored reassignment; From and To must be CompoundItem. RemoveOrgReassign undoes it
	/// by applying the same reassignment with the two swapped.
	/// </summary>
	public void ApplyOrgReassign(OrgReassign assign) {
		Item what = assign.What;
		CompoundItem from = (CompoundItem)assign.From;
		CompoundItem to = (CompoundItem)assign.To;
		ApplyOrgReassign(what, from, to);
	}
	public void RemoveOrgReassign(OrgReassign assign) {
		Item what = assign.What;
		CompoundItem from = (CompoundItem)assign.From;
		CompoundItem to = (CompoundItem)assign.To;
		ApplyOrgReassign(what, to, from);
	}
	/// <summary>
	/// Takes what out of from's OrgList at its first occurrence, appends it to to's OrgList, and
	/// makes to its parent. If what is not in from's list, it is still added to to.
	/// </summary>
	public void ApplyOrgReassign(Item what, CompoundItem from, CompoundItem to) {
		for (int index = 0; index < from.OrgList.Count; index++) {
			Item org = from.OrgList[index];
			if (org == what) {
				from.OrgList.RemoveAt(index);
				break;
			}
		}
		to.OrgList.Add(what);
		what.Up = to;
	}
	public int PontoonWait(HexCoor hex, SideValue side) {
		if (side == SideValue.XAlliedSide) {
			return _pontoon0[hex.X, hex.Y];
		}
		 else {
			return _pontoon1[hex.X, hex.Y];
		}
	}
	public void SetPontoonWait(HexCoor hex, SideValue side, int value) {
		if (side == SideValue.XAlliedSide) {
			_pontoon0[hex.X, hex.Y] = value;
		}
		 else {
			_pontoon1[hex.X, hex.Y] = value;
		}
	}
	public int AirStrikes(HexCoor hex) {
		return _air_strikes[hex.X, hex.Y];
	}
	public void SetAirStrikes(HexCoor hex, int air_strikes) {
		_air_strikes[hex.X, hex.Y] = air_strikes;
	}
	public Objective GetObjective(HexCoor hex) {
		return _objective[hex.X, hex.Y];
	}
	/// <summary>
	/// Returns the side of the top counter, or XNoSide for an empty stack.
	/// </summary>
	public SideValue TopSide(HexCoor hex) {
		if (Counters(hex).Count != 0) {
			Counter counter = TopCounter(hex);
			return counter.Side();
		}
		return SideValue.XNoSide;
	}
	/// <summary>
	/// Lifts the selected counters to the top, keeping their relative order; positions must be
	/// ascending. Each front insertion pushes the remaining targets down, which is why the offset
	/// is added. For [a, b, c, d] and positions [1, 3], d is removed at index 3, giving [d, a, b,
	/// c]; then b is removed at index 1 + 1, giving [b, d, a, c].
	/// </summary>
	public void ToTop(HexCoor hex, int[] position, int number) {
		List<Counter> list = new List<Counter>();
		for (int i = 0; i < number; i++) {
			Counter counter = _counters[hex.X, hex.Y][position[i]];
			list.Add(counter);
		}
		for (int i = number - 1; i >= 0; i--) {
			Counter counter = list[i];
			_counters[hex.X, hex.Y].RemoveAt(position[i] + (number - 1 - i));
			_counters[hex.X, hex.Y].Insert(0, counter);
		}
	}
	/// <summary>
	/// Sends the selected counters to the bottom in their order. With ascending positions each
	/// earlier removal shifts later targets up by one, hence position[i] - i. For [a, b, c, d] and
	/// [1, 3], b leaves index 1, giving [a, c, d, b]; then d leaves index 2, giving [a, c, b, d].
	/// </summary>
	public void ToBottom(HexCoor hex, int[] position, int number) {
		List<Counter> list = new List<Counter>();
		for (int i = 0; i < number; i++) {
			Counter counter = _counters[hex.X, hex.Y][position[i]];
			list.Add(counter);
		}
		for (int i = 0; i < number; i++) {
			Counter counter = list[i];
			_counters[hex.X, hex.Y].RemoveAt(position[i] - i);
			_counters[hex.X, hex.Y].Add(counter);
		}
	}
	/// <summary>
	/// Moves the selected counters off the map into the exit list, with subunits as separate
	/// counters. Each counter adds VPoints times strength, times 10 unless it is a men unit, to a
	/// retreat total. If the hex's objective is negative and the top side still matches the
	/// objective's side, the total is subtracted from the objective value, so -5 with 30 retreat
	/// points becomes -35. Remove then takes the counters off the stack.
	/// </summary>
	public void Depart(HexCoor hex, int[] position, int number) {
		int retreatpoints = 0;
		for (int i = 0; i < number; i++) {
			Counter counter = Counters(hex)[position[i]];
			UnitItem unit = counter.Unit;
			AddExit(counter);
			int value = unit.VPoints() * counter.Strength;
			if (unit.StrengthOf() != StrengthValue.XMenStrength) {
				value *= 10;
			}
			retreatpoints += value;
		}
		Objective objective = GetObjective(hex);
		int points = objective.Value;
		if (points < 0) {
			if (TopSide(hex) == objective.Side()) {
				objective.Value = points - retreatpoints;
			}
		}
		Remove(hex, position, number);
	}
	/// <summary>
	/// Subunits are added after the counter itself, as new counters built from each UnitItem.
	/// </summary>
	public void AddExit(Counter counter) {
		_exit.Add(counter);
		foreach (UnitItem sub in counter.SubUnits) {
			Counter copy = new Counter(sub);
			_exit.Add(copy);
		}
	}
	/// <summary>
	/// Records the selected counters as dead, then takes them off the stack; positions must be
	/// ascending for Remove.
	/// </summary>
	public void Delete(HexCoor hex, int[] position, int number) {
		for (int i = 0; i < number; i++) {
			Counter counter = Counters(hex)[position[i]];
			_dead.Add(counter);
		}
		Remove(hex, position, number);
	}
	/// <summary>
	/// Single-counter version: it clears the counter's plot mark, records it as dead, removes it,
	/// and marks an emptied fortified hex as vacated.
	/// </summary>
	public void Delete(HexCoor hex, int idx) {
		Counter counter = Counters(hex)[idx];
	        UnitItem unit = counter.Unit;
		ResetPlotted(counter.Plotted, unit.Side());
		_dead.Add(counter);
		_counters[hex.X, hex.Y].RemoveAt(idx);
		if (HasHexFlag(hex, XFortifications) && Counters(hex).Count == 0) {
			AddHexFlag(hex, XVacatedHex);
		}
	}
	/// <summary>
	/// Takes the selected counters off the stack from the last index down, so ascending positions
	/// stay valid, resetting each counter's plot mark first. An emptied fortified hex becomes
	/// vacated.
	/// </summary>
	public void Remove(HexCoor hex, int[] position, int number) {
		for (int i = number - 1; i >= 0; i--) {
			Counter counter = Counters(hex)[position[i]];
			UnitItem unit = counter.Unit;
			ResetPlotted(counter.Plotted, unit.Side());
			Counters(hex).RemoveAt(position[i]);
		}
		if (HasHexFlag(hex, XFortifications) && Counters(hex).Count == 0) {
			AddHexFlag(hex, XVacatedHex);
		}
	}
	/// <summary>
	/// Eliminates every counter except helicopters with the XRubbleHex counter flag, counting each
	/// one's full strength as lost. The index advances only past survivors.
	/// </summary>
	public void EliminateNF(HexCoor hex) {
		int index = 0;
		while (index < Counters(hex).Count) {
			Counter counter = Counters(hex)[index];
			UnitItem unit = counter.Unit;
			if (!(unit.Class == ClassValue.XHelicopterClass && counter.HasFlag(XRubbleHex))) {
				ResetPlotted(counter.Plotted, unit.Side());
				CountLosses(counter, counter.Strength);
				Counters(hex).RemoveAt(index);
			} else {
				index++;
			}
		}
	}
	/// <summary>
	/// Counts every counter's full strength as lost, then empties the stack.
	/// </summary>
	public void EliminateAll(HexCoor hex) {
		foreach (Counter counter in Counters(hex)) {
			UnitItem unit = counter.Unit;
			ResetPlotted(counter.Plotted, unit.Side());
			CountLosses(counter, counter.Strength);
		}
		Counters(hex).Clear();
	}
	/// <summary>
	/// Books a loss against the counter's side in the table for its strength type, then reduces the
	/// counter. A turret unit counts one lost counter, and only when the loss covers its whole
	/// strength; other types add the loss itself. Points always grow by VPoints times loss, so a
	/// men unit with VPoints 2 losing 30 adds 30 to losses and 60 to points. Returns true when the
	/// counter's strength is gone.
	/// </summary>
	public bool CountLosses(Counter counter, int loss) {
		UnitItem unit = counter.Unit;
		SideValue side = counter.Side();
		StrengthValue barrel = unit.StrengthOf();
		if (barrel != StrengthValue.XTurretStrength) {
			_loss[(int)barrel, (int)side] += loss;
		} else if (loss >= counter.Strength) {
			_loss[(int)barrel, (int)side]++;
		}
		_point[(int)barrel, (int)side] += unit.VPoints() * loss;
		counter.Reduce(loss);
		return (counter.Strength <= 0);
	}
	/// <summary>
	/// Decides whether play can go on. A side has forces if it tops any hex or has a scheduled
	/// entry. An objective with a side counts for the other side when its value is positive, and
	/// for its own side otherwise. With no objectives at all the game continues; otherwise it
	/// continues while some side has both forces and an objective.
	/// </summary>
	public bool ContinueGame() {
		bool[] has_forces = new bool[2];
		bool[] has_objective = new bool[2];
		has_forces[1] = has_forces[0] = false;
		has_objective[1] = has_objective[0] = false;
		HexCoor hex = new HexCoor(-1, -1);
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				hex.Set(x, y);
				SideValue side = TopSide(hex);
				if (side != SideValue.XNoSide) {
					has_forces[(int)side] = true;
				}
				Objective objective = GetObjective(hex);
				SideValue objective_side = objective.Side();
				if (objective_side != SideValue.XNoSide) {
					int obj_value = objective.Value;
					if (obj_value > 0) {
						has_objective[(int)Misc.OtherSide(objective_side)] = true;
					} else {
						has_objective[(int)objective_side] = true;
					}
				}
			}
		}
		//	Scan Schedule
		SideValue value;				
		foreach (Scheduled sched in Schedule) {
			value = sched.Side();
			if (value != SideValue.XNoSide) {
				has_forces[(int)value] = true;
			}
		}
		if (!(has_objective[0]) && !(has_objective[1])) {
			return true;
		}
		return (has_forces[0] && has_objective[0]) || (has_forces[1] && has_objective[1]);
	}
	//
	//	Subsequent Phase
	//
	public bool Next(int delta, bool phases) {
		if (!ContinueGame()) {
			return false;
		}
		if (!(_now.Next(_first, delta, phases))) {
			return false;
		}
		PhaseValue phase = _now.CurrentPhase();
		if (phase == PhaseValue.XMovePhase) {
			ResetFlagAll(266252u);
			ResetMovement();
			ApplyAirAvail();
		}
		return true;
	}
	/// <summary>
	/// Runs the movement-phase events and returns their messages, or an empty string in other
	/// phases. Visibility is rolled on the first side's movement phases, and the condition only
	/// when first_hour is also set. Supply variations also need first_hour. Messages follow the
	/// order of the checks: visibility trend, supply, reinforcements, releases, withdrawals, then
	/// single use.
	/// </summary>
	public string NewPhase(bool first_hour) {
		StringBuilder builder = new StringBuilder();
		if (_now.CurrentPhase() == PhaseValue.XMovePhase) {
			if (_now.CurrentSide() == _first) {
				if (first_hour) {
					CheckCondition();
				}
				CheckVisibility();
			}
			if (_ch_visibility < 0) {
				builder.Append(MsgWorsening);
			} else if (_ch_visibility > 0) {
				builder.Append(MsgImproving);
			}
			if (first_hour) {
				builder.Append(CheckVariation());
			}
			builder.Append(CheckReinforce());
			builder.Append(CheckRelease());
			builder.Append(CheckWithdraw());
			builder.Append(CheckSingleUse());
			ClearDeserted();
			ClearCost();          
		}
			return builder.ToString();
	}
	//	copies contents from list and vice versa
	public void Restore(HexCoor where, ref List<Counter> what) {
		int x = where.X;
		int y = where.Y;
		List<Counter> copy = new List<Counter>(_counters[x, y]);
		_counters[x, y] = what;
		what = copy;
	}
	/// <summary>
	/// Draws a random fatigue amount from a loss. The factor is 2, tripled for a platoon or for a
	/// company with no subunits and doubled for a company with one; XOptQualFatigue further scales
	/// it by unit quality. The result is (int)(r * (modifier * factor * loss + 1)) for r from
	/// Misc.random(), so a platoon with modifier 1 losing 3 gets (int)(r * 19).
	/// </summary>
	public int FatigueLoss(Counter counter, int loss) {
		UnitItem unit = counter.Unit;
		int factor = 2;
		int number = counter.SubUnits.Count;
		switch (unit.Category) {
			case CategoryValue.XCompanyValue:
				if (number == 0) {
					factor *= 3;
				} else if (number == 1) {
					factor *= 2;
				}
				break;
	
			case CategoryValue.XPlatoonValue:
				factor *= 3;
				break;
		}
		double modifier = HasOption(XOptQualFatigue) ? QualFatigue(unit.Quality) : 1.0;
		return (int)((Misc.random() * (modifier * factor * loss + 1.0)));
	}
	/// <summary>
	/// Quality 6 halves fatigue, quality 1 doubles it, and 4 is neutral. Any other quality value
	/// gives 1.0.
	/// </summary>
	public static double QualFatigue(int quality) {
		switch (quality) {
			case 6:
				return .5;

			case 5:
				return 0.667;

			case 4:
				return 1.0;

			case 3:
				return 1.25;

			case 2:
				return 1.50;

			case 1:
				return 2.0;

			default:
				return 1.0;

		}
	}
	/// <summary>
	/// Adds count to the fatigue and caps the result at 300. A counter already at or above 300 is
	/// left unchanged.
	/// </summary>
	public void ApplyFatigue(Counter counter, int count) {
		int maximum = 300;
		int fatigue = counter.Fatigue;
		if (fatigue < maximum) {
			fatigue += count;
			if (fatigue > maximum) {
				fatigue = maximum;
			}
			counter.Fatigue = fatigue;
		}
	}
	/// <summary>
	/// True when the hex is occupied and the side opposite its top counter has it as
	/// SpottedUnknown.
	/// </summary>
	public bool UnknownInHex(HexCoor hex) {
		return ((IsSpotted(hex) == SpottedValue.SpottedUnknown) && Counters(hex).Count != 0);
	}
	public bool UnknownInHexTS(HexCoor hex) {
		return ((IsSpottedTS(hex) == SpottedValue.SpottedUnknown) && Counters(hex).Count != 0);
	}
	//	For ReconSpottingOption
	public bool SomethingInHex(HexCoor hex) {
		return ForcesInHex(hex) || UnknownInHex(hex);
	}
	public bool SomethingInHexTS(HexCoor hex) {
		return ForcesInHexTS(hex) || UnknownInHexTS(hex);
	}

	public void Clockwise(HexCoor hex, int[] position, int number) {
		for (int i = 0; i < number; i++) {
			Counter counter = Counters(hex)[position[i]];
			counter.Clockwise();
		}
	}
	public void Counterclock(HexCoor hex, int[] position, int number) {
		for (int i = 0; i < number; i++) {
			Counter counter = Counters(hex)[position[i]];
			counter.Counterclock();
		}
	}
	public void AboutFace(HexCoor hex, int[] position, int number) {
		for (int i = 0; i < number; i++) {
			Counter counter = Counters(hex)[position[i]];
			counter.AboutFace();
		}
	}
	/// <summary>
	/// Re-places the selected counters around their facing. Their Position is set to NoDir first,
	/// so Occupied records NoDir for them rather than their old slots.
	/// </summary>
	public void Forward(HexCoor hex, int[] position, int number) {
		List<Counter> list = new List<Counter>();
		for (int i = 0; i < number; i++) {
			Counter counter = Counters(hex)[position[i]];
			counter.Position = DirectionValue.NoDir;
			list.Add(counter);
		}
		FindPosition(list, hex, false);
	}
	/// <summary>
	/// Same as Forward, but the search starts from the opposite of each counter's facing.
	/// </summary>
	public void Backward(HexCoor hex, int[] position, int number) {
		List<Counter> list = new List<Counter>();
		for (int i = 0; i < number; i++) {
			Counter counter = Counters(hex)[position[i]];
			counter.Position = DirectionValue.NoDir;
			list.Add(counter);
		}
		FindPosition(list, hex, true);
	}
	/// <summary>
	/// Swaps the stack and the objective's nation with the caller's, then overwrites the hex flags
	/// with flags. The old flags are not handed back.
	/// </summary>
	public void Restore(HexCoor where, ref List<Counter> what, ref NationValue owner, uint flags) {
		int x = where.X;
		int y = where.Y;
		List<Counter> copy = new List<Counter>(_counters[x, y]);
		_counters[x, y] = what;
		what = copy;
		NationValue temp = _objective[x, y].Nation;
		_objective[x, y].Nation = owner;
		owner = temp;
		_hex_flags[x, y] = flags;
	}
	/// <summary>
	/// Writes one hex as a single run of fields: the stack count and counters, both spotting
	/// values, the objective nation, cost, bridge damage and flags, then fields gated on _version.
	/// The gate uses the scenario's own version, so CopyInHex must run with the same _version to
	/// parse the output.
	/// </summary>
	public void CopyOutHex(System.IO.TextWriter ostr, HexCoor hex) {
		int x = hex.X;
		int y = hex.Y;
		ostr.Write(_counters[x, y].Count);
		foreach (Counter counter in _counters[x, y]) {
			ostr.Write(' ');
			counter.Write(ostr);
		}
		ostr.Write(' ');
		ostr.Write((int)_spot0[x, y]);
		ostr.Write(' ');
		ostr.Write((int)_spot1[x, y]);
		{
			Objective objective = GetObjective(hex);
			ostr.Write(' ');
			ostr.Write((int)objective.Nation);
			ostr.Write(' ');
			ostr.Write(_cost[x, y]);
			ostr.Write(' ');
			ostr.Write(_bridge_damage[x, y].Value);
			ostr.Write(' ');
			ostr.Write(_hex_flags[x, y]);
			if (_version >= 4) {
				ostr.Write(' ');
				ostr.Write(_tank_ditch[x, y].Value);
			}
			if (_version >= 7) {
				ostr.Write(' ');
				ostr.Write(_hex_fire[x, y]);
			}
			if (_version >= 8) {
				ostr.Write(' ');
				ostr.Write(_deception[x, y].Count);
				foreach (Counter counter in _deception[x, y]) {
					ostr.Write(' ');
					counter.Write(ostr);
				}
			}
			if (_version >= 9) {
				ostr.Write(' ');
				ostr.Write(_pontoon0[x, y]);
				ostr.Write(' ');
				ostr.Write(_pontoon1[x, y]);
			}
			if (_version >= 11) {
				ostr.Write(' ');
				ostr.Write(_air_strikes[x, y]);
			}
			if (_version >= 16) {
				ostr.Write(' ');
				ostr.Write(_wired_bridge[x, y].Value);
			}
			if (_version >= 17) {
				ostr.Write(' ');
				ostr.Write(_ferry_has[x, y].Value);
				ostr.Write(' ');
				ostr.Write(_ferry_use[x, y].Value);
			}
			if (_version >= 18) {
				ostr.Write(' ');
				ostr.Write(_expiration[x, y]);
			}
		}
	}
	/// <summary>
	/// Rebuilds one hex from CopyOutHex text. The stack is emptied first, and a failed read of any
	/// field returns with the hex only partly restored. Spotting values are always consumed but are
	/// stored only when spot_set is true. Side sets go through the Set methods, so the neighbours'
	/// mirrored bits follow the restored hex.
	/// </summary>
	public void CopyInHex(System.IO.TextReader istr, HexCoor hex, bool spot_set) {
		int x = hex.X;
		int y = hex.Y;
		_counters[x, y].Clear();
		int count;
		if (!StreamIO.Read(istr, out count)) {
			return;
		}
		for (int i = 0; i < count; i++) {
			Counter counter = new Counter();
			if (!(counter.Read(istr, _oob, _version))) {
				return;
			}
			_counters[x, y].Add(counter);
		}
		int value;
		if (!StreamIO.Read(istr, out value)) {
			return;
		}
		if (spot_set) {
			_spot0[x, y] = (SpottedValue)value;
		}
		if (!StreamIO.Read(istr, out value)) {
			return;
		}
		if (spot_set) {
			_spot1[x, y] = (SpottedValue)value;
		}
		int iv;
		if (!StreamIO.Read(istr, out iv)) {
			return;
		}
		_objective[x, y].Nation = (NationValue)iv;
		int cost;
		if (!StreamIO.Read(istr, out cost)) {
			return;
		}
		// The cost passes through ushort, so a negative value such as -1 is stored as 65535.
		_cost[x, y] = (ushort)cost;
		int damage;
		if (!StreamIO.Read(istr, out damage)) {
			return;
		}
		SetBridgeDamage(hex, new DirectionSet(damage));
		uint flags;
		if (!StreamIO.Read(istr, out flags)) {
			return;
		}
		_hex_flags[x, y] = flags;
		if (_version >= 4) {
			int ditch;
			if (!StreamIO.Read(istr, out ditch)) {
				return;
			}
			SetTankDitch(hex, new DirectionSet(ditch));
		}
		if (_version >= 7) {
			int firef;
			if (!StreamIO.Read(istr, out firef)) {
				return;
			}
			_hex_fire[x, y] = firef;
		}
		if (_version >= 8) {
			_deception[x, y].Clear();
			int cnt;
			if (!StreamIO.Read(istr, out cnt)) {
				return;
			}
			for (int i = 0; i < cnt; i++) {
				Counter counter = new Counter();
				if (!(counter.Read(istr, _oob, _version))) {
					return;
				}
				_deception[x, y].Add(counter);
			}
		}
		if (_version >= 9) {
			if (!StreamIO.Read(istr, out iv)) {
				return;
			}
			_pontoon0[x, y] = iv;
			if (!StreamIO.Read(istr, out iv)) {
				return;
			}
			_pontoon1[x, y] = iv;
		}
		if (_version >= 11) {
			int air_strikes;
			if (!StreamIO.Read(istr, out air_strikes)) {
				return;
			}
			_air_strikes[x, y] = air_strikes;
		}
		if (_version >= 16) {
			int wired;
			if (!StreamIO.Read(istr, out wired)) {
				return;
			}
			SetWiredBridge(hex, new DirectionSet(wired));
		}
		if (_version >= 17) {
			int has, use;
			if (!StreamIO.Read(istr, out has) || !StreamIO.Read(istr, out use)) {
				return;
			}
			SetFerryHas(hex, new DirectionSet(has));
			SetFerryUse(hex, new DirectionSet(use));
		}
		if (_version >= 18) {
			int value1;
			if (!StreamIO.Read(istr, out value1)) {
				return;
			}
			_expiration[x, y] = value1;
		}
	}
	/// <summary>
	/// Writes the losses followed by version-gated limits, in the order gm experience, persistent,
	/// mine, then non-persistent and nuclear. This differs from the header order, and CopyInValues
	/// reads the same sequence.
	/// </summary>
	public void CopyOutValues(System.IO.TextWriter ostr) {
		WriteLosses(ostr);
		if (_version >= 12) {
			ostr.Write(' ');
			ostr.Write(_gm_exp[0]);
			ostr.Write(' ');
			ostr.Write(_gm_exp[1]);
			ostr.Write(' ');
			ostr.Write(_persistent_limit[0]);
			ostr.Write(' ');
			ostr.Write(_persistent_limit[1]);
			ostr.Write(' ');
			ostr.Write(_mine_limit[0]);
			ostr.Write(' ');
			ostr.Write(_mine_limit[1]);
		}
		if (_version >= 21) {
			ostr.Write(' ');
			ostr.Write(_nonpersist_limit[0]);
			ostr.Write(' ');
			ostr.Write(_nonpersist_limit[1]);
			ostr.Write(' ');
			ostr.Write(_nuclear_limit[0]);
			ostr.Write(' ');
			ostr.Write(_nuclear_limit[1]);
		}
	}
	/// <summary>
	/// Reads what CopyOutValues wrote for the same _version. A failed read stops early and leaves
	/// the later values as they were.
	/// </summary>
	public void CopyInValues(System.IO.TextReader istr) {
		ReadLosses(istr);
		if (_version >= 12) {
			if (!StreamIO.Read(istr, out _gm_exp[0]) || !StreamIO.Read(istr, out _gm_exp[1])) {
				return;
			}
			if (!StreamIO.Read(istr, out _persistent_limit[0]) || !StreamIO.Read(istr, out _persistent_limit[1])) {
				return;
			}
			if (!StreamIO.Read(istr, out _mine_limit[0]) || !StreamIO.Read(istr, out _mine_limit[1])) {
				return;
			}
		}
		if (_version >= 21) {
			if (!StreamIO.Read(istr, out _nonpersist_limit[0]) || !StreamIO.Read(istr, out _nonpersist_limit[1])) {
				return;
			}
			// The second nuclear limit is read only when the first one was.
			if (StreamIO.Read(istr, out _nuclear_limit[0])) {
				StreamIO.Read(istr, out _nuclear_limit[1]);
			}
		}
	}
	/// <summary>
	/// Returns the hex's spotting as seen by the side opposite its top counter, or SpottedNo for an
	/// empty hex.
	/// </summary>
	public SpottedValue IsSpotted(HexCoor hex) {
		SideValue xside = TopSide(hex);
		if (xside != SideValue.XNoSide) {
			SideValue xother = Misc.OtherSide(xside);
			return IsSpotted(hex, xother);
		}
		return SpottedValue.SpottedNo;
	}
	public SpottedValue IsSpottedTS(HexCoor hex) {
		SideValue xside = TopSide(hex);
		if (xside != SideValue.XNoSide) {
			SideValue xother = Misc.OtherSide(xside);
			return IsSpottedTS(hex, xother);
		}
		return SpottedValue.SpottedNo;
	}
	//	For Debugging
	public bool IsVisibleHex(HexCoor hex) {
		if (IsSpotted(hex) != SpottedValue.SpottedNo) {
			return true;
		}
		SideValue top = TopSide(hex);
		if (top != SideValue.XNoSide) {
			if (!(IsFOW(top))) {
				return true;
			}
		}
		if (IsSpotted(hex, SideValue.XAlliedSide) != SpottedValue.SpottedNo) {
			if (!(IsFOW(SideValue.XAlliedSide))) {
				return true;
			}
		}
		if (IsSpotted(hex, SideValue.XAxisSide) != SpottedValue.SpottedNo) {
			if (!(IsFOW(SideValue.XAxisSide))) {
				return true;
			}
		}
		if (!(IsFOW(SideValue.XAlliedSide)) && !(IsFOW(SideValue.XAxisSide))) {
			return true;
		}
		return false;
	}
	/// <summary>
	/// Finds the hex holding the unit's counter, scanning x then y, sets hex, and returns the
	/// counter's 1-based stack index. When the unit is absent it returns 0 and leaves hex
	/// untouched.
	/// </summary>
	public int FindWhere(Item unit, ref HexCoor hex) {
		for (int x = 0; x < Width; x++) {
			for (int y = 0; y < Height; y++) {
				int index = 1;
				foreach (Counter counter in _counters[x, y]) {
					if (counter.Unit == unit) {
						hex.Set(x, y);
						return index;
					}
					index++;
				}
			}
		}
		return 0;
	}
	/// <summary>
	/// Installs the given phase and makes its current side the first side, which NewPhase compares
	/// against to run its weather checks.
	/// </summary>
	public void SetPhase(Phase phase) {
		_now = phase;
		_first = _now.CurrentSide();
	}
	/// <summary>
	/// Stores the values, then clamps visibility to the minimum first and the maximum second, so 7
	/// with bounds 1 and 5 becomes 5. If the minimum exceeds the maximum, the maximum wins.
	/// </summary>
	public void SetVisibility(int visibility, int min_visibility, int max_visibility) {
		_visibility = visibility;
		_min_visibility = min_visibility;
		_max_visibility = max_visibility;
		if (_visibility < _min_visibility) {
			_visibility = _min_visibility;
		}
		if (_visibility > _max_visibility) {
			_visibility = _max_visibility;
		}
	}
	/// <summary>
	/// Zeroes the first MaxIndex rows of the six-column strength table and both point totals. It
	/// then sums the map, both reinforcement lists, the schedule and air support, and divides the
	/// points by 100 with integer division, so 250 becomes 2. The table must have at least MaxIndex
	/// rows.
	/// </summary>
	public void TotalStrength(int[, ] strength, int[] points) {
		for (int index = 0; index < OrderOfBattle.MaxIndex; index++) {
			for (int jdx = 0; jdx < 6; jdx++) {
				strength[index, jdx] = 0;
			}
		}
		points[0] = points[1] = 0;
		TotalOnMapStrength(strength, points);
		TotalReinfStrength(strength, points, Reinforcements(SideValue.XAlliedSide));
		TotalReinfStrength(strength, points, Reinforcements(SideValue.XAxisSide));
		TotalSchedStrength(strength, points);
		TotalAirStrength(strength, points);
		points[0] /= 100;
		points[1] /= 100;
	}
	/// <summary>
	/// Copies the losses and scales points to the same unit as TotalStrength's points: men by 100,
	/// guns and vehicles by 10 and planes by 2. This matches TotalStrength's multipliers of 1, 10
	/// and 50 followed by its division by 100. Other types are copied unscaled.
	/// </summary>
	public void LossPoints(int[, ] loss, int[, ] point) {
		for (int side = 0; side < 2; side++) {
			for (int type = 0; type < 6; type++) {
				loss[type, side] = _loss[type, side];
				point[type, side] = _point[type, side];
				switch ((StrengthValue)type) {
					case StrengthValue.XMenStrength:
						point[type, side] = point[type, side] / 100;
						break;
	
					case StrengthValue.XGunStrength:
					case StrengthValue.XVehicleStrength:
						point[type, side] = point[type, side] / 10;
						break;
	
					case StrengthValue.XPlaneStrength:
						point[type, side] = point[type, side] / 2;
						break;
				}
			}
		}
	}
	public void SetCondition(ConditionValue condition, ConditionValue min_condition, ConditionValue max_condition) {
		_condition = condition;
		_min_condition = min_condition;
		_max_condition = max_condition;
	}
	public int VisibilityI() {
		return _visibility;
	}
	/// <summary>
	/// Ground and Sides here both use the current condition.
	/// </summary>
	public Terrain Ground(HexCoor hex) {
		return Ground(hex, _condition);
	}
	public DirectionSet Sides(HexCoor hex, HexSide side) {
		return Sides(hex, side, _condition);
	}
	/// <summary>
	/// Shifts the whole scenario by (xshift, yshift) into a map of width by height. Per-hex data
	/// moves first, then scheduled locations, strategy operations, AI bridge commands and AI
	/// deployment hexes.
	/// </summary>
	public void UnitsShift(int xshift, int yshift, int width, int height) {
		MapShift(xshift, yshift, width, height);
		ReinfShift(xshift, yshift, width, height);
		StratShift(xshift, yshift, width, height);
		AIBridgeShift(xshift, yshift, width, height);
		AIDeployShift(xshift, yshift, width, height);
	}
	/// <summary>
	/// Scratch hex that IsHex fills with each neighbour; every mirroring Set method reuses this one
	/// field.
	/// </summary>
	private HexCoor _thex = new HexCoor(-1, -1);
	/// <summary>
	/// Stores the set for the hex and mirrors it onto each neighbour that IsHex finds, walking
	/// directions from UpDir with Direction.Next until NoDir. A direction present in the set adds
	/// the opposite direction to that neighbour's set, and an absent one removes it. Damage toward
	/// UpDir, for example, adds Direction.Other(UpDir) to the hex on that side. The neighbour sets
	/// are changed in place.
	/// </summary>
	public void SetBridgeDamage(HexCoor hex, DirectionSet damage) {
		_bridge_damage[hex.X, hex.Y] = damage;
		for (DirectionValue direction = DirectionValue.UpDir; direction != DirectionValue.NoDir; direction = Direction.Next(direction)) {
			if (this.IsHex(direction, hex, ref _thex)) {
				if (damage.Has(direction)) {
					_bridge_damage[_thex.X, _thex.Y].Add(Direction.Other(direction));
				} else {
					_bridge_damage[_thex.X, _thex.Y].Delete(Direction.Other(direction));
				}
			}
		}
	}
	/// <summary>
	/// Same mirroring as SetBridgeDamage, applied to tank ditches.
	/// </summary>
	public void SetTankDitch(HexCoor hex, DirectionSet ditch) {
		_tank_ditch[hex.X, hex.Y] = ditch;
		for (DirectionValue direction = DirectionValue.UpDir; direction != DirectionValue.NoDir; direction = Direction.Next(direction)) {
			if (this.IsHex(direction, hex, ref _thex)) {
				if (ditch.Has(direction)) {
					_tank_ditch[_thex.X, _thex.Y].Add(Direction.Other(direction));
				} else {
					_tank_ditch[_thex.X, _thex.Y].Delete(Direction.Other(direction));
				}
			}
		}
	}
	/// <summary>
	/// Same mirroring as SetBridgeDamage, applied to wired bridges.
	/// </summary>
	public void SetWiredBridge(HexCoor hex, DirectionSet wired) {
		_wired_bridge[hex.X, hex.Y] = wired;
		for (DirectionValue direction = DirectionValue.UpDir; direction != DirectionValue.NoDir; direction = Direction.Next(direction)) {
			if (this.IsHex(direction, hex, ref _thex)) {
				if (wired.Has(direction)) {
					_wired_bridge[_thex.X, _thex.Y].Add(Direction.Other(direction));
				} else {
					_wired_bridge[_thex.X, _thex.Y].Delete(Direction.Other(direction));
				}
			}
		}
	}
	/// <summary>
	/// Same mirroring as SetBridgeDamage, applied to ferry has sets.
	/// </summary>
	public void SetFerryHas(HexCoor hex, DirectionSet ferry_has) {
		_ferry_has[hex.X, hex.Y] = ferry_has;
		for (DirectionValue direction = DirectionValue.UpDir; direction != DirectionValue.NoDir; direction = Direction.Next(direction)) {
			if (this.IsHex(direction, hex, ref _thex)) {
				if (ferry_has.Has(direction)) {
					_ferry_has[_thex.X, _thex.Y].Add(Direction.Other(direction));
				} else {
					_ferry_has[_thex.X, _thex.Y].Delete(Direction.Other(direction));
				}
			}
		}
	}
	/// <summary>
	/// Same mirroring as SetBridgeDamage, applied to ferry use sets.
	/// </summary>
	public void SetFerryUse(HexCoor hex, DirectionSet ferry_use) {
		_ferry_use[hex.X, hex.Y] = ferry_use;
		for (DirectionValue direction = DirectionValue.UpDir; direction != DirectionValue.NoDir; direction = Direction.Next(direction)) {
			if (this.IsHex(direction, hex, ref _thex)) {
				if (ferry_use.Has(direction)) {
					_ferry_use[_thex.X, _thex.Y].Add(Direction.Other(direction));
				} else {
					_ferry_use[_thex.X, _thex.Y].Delete(Direction.Other(direction));
				}
			}
		}
	}
	/// <summary>
	/// Changes the hex's existing source object in place.
	/// </summary>
	public void SetSource(HexCoor hex, SideValue side, int value) {
		_source[hex.X, hex.Y].Set(side, value);
	}
	public void SetSite(HexCoor hex, SideValue side, int value) {
		_site[hex.X, hex.Y].Set(side, value);
	}
	/// <summary>
	/// Combines or splits the selected counters. If any of them lacks the XNonPersistHex flag, the
	/// first counter absorbs the others, unless it has XPersistentHex, in which case nothing
	/// happens. Otherwise every selected counter splits off one subunit. Positions must be
	/// ascending for the removals and insertions below.
	/// </summary>
	public void Combine(HexCoor hex, int[] position, int number) {
		bool separate_please = false;
		List<Counter> list = new List<Counter>();
		for (int i = 0; i < number; i++) {
			Counter counter = Counters(hex)[position[i]];
			list.Add(counter);
			if (!counter.HasFlag(XNonPersistHex)) {
				separate_please = true;
			}
		}
		if (separate_please) {
			if (number > 1) {
				Counter car = list[0];
				if (car.HasFlag(XPersistentHex)) {
					return;
				}
				// Each absorbed counter adds its strength, raises fatigue and movement to the
				// larger value, and brings its unit and subunits into the first counter's subunit
				// list. Differing bridge-damage or rubble flags are cleared on both, and the
				// literal flag survives only when both had it. The first counter then takes the
				// absorbed counter's flags, so it ends with the last absorbed counter's flags; bit
				// 2u, the value of XTrenchHex, is removed when XFortHex is among them.
				for (int idx = 1; idx < number; idx++) {
					Counter counter = list[idx];
					if (!counter.HasFlag(XPersistentHex)) {
						int strength = car.Strength;
						car.Strength = counter.Strength + strength;
						if (counter.Fatigue > car.Fatigue) {
							car.Fatigue = counter.Fatigue;
						}
						if (counter.Movement > car.Movement) {
							car.Movement = counter.Movement;
						}
						if (car.HasFlag(XBridgeDamageHex) != counter.HasFlag(XBridgeDamageHex)) {
							counter.DelFlag(XBridgeDamageHex);
							car.DelFlag(XBridgeDamageHex);
						}
						if (car.HasFlag(XRubbleHex) != counter.HasFlag(XRubbleHex)) {
					//	To test auto fix vs. pioneers
							counter.DelFlag(XRubbleHex);
							car.DelFlag(XRubbleHex);
						}
						if ((counter.HasFlag(67108864u) && car.HasFlag(67108864u)) == false) {
							car.DelFlag(67108864u);
							counter.DelFlag(67108864u);
						}
						counter.DelFlag(XClearedHex);
						car.Flags = counter.Flags;
						if (car.HasFlag(XFortHex)) {
							car.DelFlag(2u);
						}
						car.SubUnits.Add(counter.Unit);
						foreach (UnitItem s in counter.SubUnits) {
							car.SubUnits.Add(s);
						}
					}
				}
				// Removes every selected counter after the first, from the highest position down,
				// then sets XNonPersistHex on the first.
				for (int idx = number - 1; idx > 0; idx--) {
					_counters[hex.X, hex.Y].RemoveAt(position[idx]);
				}
				car.AddFlag(XNonPersistHex);
			}
		} else {
			// Each selected counter splits off its last subunit. The share starts at strength
			// divided by the number of subunits plus one. It is raised so the counter keeps no
			// more than its full strength minus the subunit's, then capped at the subunit's
			// strength. For strength 12, two subunits, full strength 15 and a last subunit of 5,
			// the share is 4: a new counter of strength 4 goes right after the original, which
			// keeps 8.
			for (int i = 0; i < number; i++) {
				Counter primary = list[i];
				int subnum = primary.SubUnits.Count;
				int divide = primary.Strength / (subnum + 1);
				if (subnum != 0) {
	                    UnitItem ss = primary.SubUnits[subnum - 1];
					if (primary.Strength - divide > primary.FullStrength() - ss.Strength) {
						divide = primary.Strength - primary.FullStrength() + ss.Strength;
					}
					if (divide > ss.Strength) {
						divide = ss.Strength;
					}
					// A new counter is made only for a share that is non-zero and less than the
					// whole. It copies the flags except XNonPersistHex and a literal mask, and
					// takes fatigue, movement and facing. Later positions move up by one to
					// account for the inserted counter. The subunit is dropped from the list even
					// when no counter is made, and losing the last one clears XNonPersistHex.
					if (divide != 0 && divide < primary.Strength) {
						Counter log = new Counter(ss);
						log.Strength = divide;
						log.Fatigue = primary.Fatigue;
	                        log.Movement = primary.Movement;
						primary.Strength = primary.Strength - divide;
						log.AddFlag(primary.Flags);
						log.DelFlag(XNonPersistHex);
						log.DelFlag(196608u);
						log.Facing = primary.Facing;
						FindPosition(log, hex);
						_counters[hex.X, hex.Y].Insert(position[i] + 1, log);
						for (int idx = i + 1; idx < number; idx++) {
							position[idx]++;
						}
					}
	                    primary.SubUnits.RemoveAt(subnum - 1);
					if (subnum == 1) {
						primary.DelFlag(XNonPersistHex);
					}
				}
			}
		}
	}
	/// <summary>
	/// Collects attachment pairs for a side across the whole OOB.
	/// </summary>
	public void GetCorpsPairs(SideValue side, List<Item> from_orgs, List<Item> to_orgs) {
		GetCorpsPairs(side, _oob.OrgList, from_orgs, to_orgs);
	}
	/// <summary>
	/// Walks the org tree recursively. Every compound org of the side that passes IsAttachable and
	/// allows attaching adds itself to to_orgs and its children to from_orgs. The walk descends
	/// into every compound org of the side, whether or not it qualified.
	/// </summary>
	public void GetCorpsPairs(SideValue side, List<Item> orgs, List<Item> from_orgs, List<Item> to_orgs) {
		foreach (Item org in orgs) {
			if (org.Side() == side) {
				if (!(org.IsUnit())) {
					CompoundItem compound = (CompoundItem)org;
					if (IsAttachable(org) && org.CanAttach) {
						GetOrgPairs(compound, from_orgs, to_orgs);
					}
					GetCorpsPairs(side, compound.OrgList, from_orgs, to_orgs);
				}
			}
		}
	}
	/// <summary>
	/// Adds the org as a target and each child as a candidate, skipping HQ-type units.
	/// </summary>
	public void GetOrgPairs(CompoundItem compound_org, List<Item> from_orgs, List<Item> to_orgs) {
		to_orgs.Add(compound_org);
		foreach (Item org in compound_org.OrgList) {
			if (!org.IsUnit()) {
				from_orgs.Add(org);
			} else {
				UnitItem unit = (UnitItem)org;
				if (unit.Type != TypeValue.XHQType) {
					from_orgs.Add(org);
				}
			}
		}
	}
	public bool HasDeception(HexCoor hex, SideValue side) {
		foreach (Counter counter in Deception(hex)) {
			if (counter.Side() == side) {
				return true;
			}
		}
		return false;
	}
	public bool HasPartisan(HexCoor hex, SideValue side) {
		foreach (Counter counter in Counters(hex)) {
			UnitItem unit = counter.Unit;
			if (unit.Type == TypeValue.XPartisanType && counter.Side() == side) {
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Returns the index of the first strategy whose decision date has come on its own side's
	/// phase, or -1.
	/// </summary>
	public int CheckStrategy() {
		for (int index = 0; index < Strategies.Count; index++) {
			Strategy strategy = Strategies[index];
			Date decision = strategy.Decision;
			SideValue side = strategy.Side;
			if (decision <= _now && side == _now.CurrentSide()) {
				return index;
			}
		}
		return -1;
	}
	/// <summary>
	/// Adds operation jdx's entries to the schedule and lets the current side's due entries arrive
	/// at once. Each arrives on a Misc.random() roll below its Prob fraction, or unconditionally
	/// while the previous entry's arrival chain holds; an entry with positive Prob resets that
	/// chain before its roll. HasArrived is given the last schedule index, the entry just added.
	/// The strategy at idx is removed in every case, and jdx -1 adds nothing.
	/// </summary>
	public void ImplementStrategy(int idx, List<Operation> operations, int jdx) {
		if (jdx != -1) {
			bool few_more_presses = false;
			for (int kdx = 0; kdx < operations[jdx].Count; kdx++) {
				Scheduled sched = operations[jdx][kdx];
				_schedule.Add(sched);
				Date arrival = sched.Arrival;
				SideValue side = sched.Side();
				double factor = sched.Prob / 100.0;
				if (factor > 0) {
					few_more_presses = false;
				}
				if (arrival <= _now && side == _now.CurrentSide()) {
					if (Misc.random() < factor || few_more_presses) {
						int sdx = _schedule.Count;
						HasArrived(sdx - 1);
						few_more_presses = true;
					}
				}
			}
		}
		Strategies.RemoveAt(idx);
	}
	/// <summary>
	/// Adds the chosen operation's entries to the schedule without rolling, leaving their arrival
	/// to CheckReinforce. The strategy is removed either way.
	/// </summary>
	public void ImplementStrategyAt(int idx, List<Operation> operations, int jdx) {
		if (jdx != -1) {
			foreach (Scheduled sched in operations[jdx]) {
				_schedule.Add(sched);
			}
		}
		Strategies.RemoveAt(idx);
	}
	/// <summary>
	/// True when org is above the counter's unit and on the same side as the counter.
	/// </summary>
	public bool IsAbove(Item org, Counter counter) {
		UnitItem unit = counter.Unit;
		return (org.IsAbove(unit) && counter.Side() == org.Side());
	}
	/// <summary>
	/// Replaces the non-strategy pre-order for the same org and turn, then inserts the new one so
	/// each org's orders stay together and sorted by turn. It goes before the org's first order
	/// with a later turn, otherwise just after the org's block, otherwise at the end. For [X turn
	/// 1, X turn 3, Y turn 2], X turn 2 goes to index 1 and X turn 5 goes to index 2.
	/// </summary>
	public void InsertPreOrder(PreOrder pre_order) {
		ClearPreOrder(pre_order);
		int index;
		int turn = pre_order.Turn;
		Item org = pre_order.Org;
		bool in_org = false;
		for (index = 0; index < PreOrders.Count; index++) {
			PreOrder order = PreOrders[index];
			if (org == order.Org) {
				if (turn < order.Turn) {
					break;
				}
				in_org = true;
			} else if (in_org) {
				break;
			}
		}
		if (index < PreOrders.Count) {
			PreOrders.Insert(index, pre_order);
		} else {
			PreOrders.Add(pre_order);
		}
	}
	/// <summary>
	/// Removes every pre-order with Strategy -1 for the same org and turn; strategy pre-orders
	/// stay.
	/// </summary>
	public void ClearPreOrder(PreOrder pre_order) {
		int turn = pre_order.Turn;
		Item org = pre_order.Org;
		int index = 0;
		while (index < PreOrders.Count) {
			PreOrder order = PreOrders[index];
			if (order.Strategy == -1 && order.Org == org && order.Turn == turn) {
				PreOrders.RemoveAt(index);
			} else {
				index++;
			}
		}
	}
	public int TotalUnits(HexCoor hex) {
		return Counters(hex).Count;
	}
	/// <summary>
	/// Gives a positive objective to the top counter's nation when the hex has owners and the top
	/// side differs from the objective's side. Zero or negative objectives never change hands here.
	/// </summary>
	public void ChangeHands(HexCoor hex) {
		if (HasOwners(hex)) {
			Objective objective = _objective[hex.X, hex.Y];
			if (objective.Value > 0 && objective.Side() != TopSide(hex)) {
				objective.Nation = TopNation(hex);
			}
		}
	}
}

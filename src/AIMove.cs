/*
 * Runs the computer side's move phase one action per call. MoveAI tries, in fixed order,
 * reinforcement placement, occupying nearby objectives, scheduled bridge build, unbuild and damage
 * commands, deception-unit deployment, and then the side's order list, and it returns after the
 * first step that acts. Progress is kept in fields between calls: _order_idx walks the orders,
 * _march_pass steps through unit-type passes, _deploy_mode is chosen once per order, _move_scan
 * walks the order's box hex by hex, and the _check_* flags let each map-wide scan run only once
 * until a reset. Each order is first marched toward its destination, then deployed in attack mode
 * or along a defensive line laid out between its flanks, then handled by small local moves.
 * Scratch bits on counters record units already used, and they are cleared when a move phase
 * begins.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Clash;

/// <summary>
/// Map queries (Counters, Danger, TopSide), pathing (FastPath) and the game actions ending in I
/// (MoveI, TravelModeI, BridgeBuildI and so on) are inherited, so every action here goes through
/// them and this class only decides what to try and in which order.
/// </summary>
public class  AIMove: AIFire {

const string MsgRemoving = "Removing units from map";
const string MsgToHex = "to hex";
const string MsgToUnknown = "to hex at unknown location";
const string MsgMovingUnits = "Moving units";
const string MsgUnitsUnknown = "Moving units at unknown location\n";
const string MsgTo = "to ";
const string MsgBridgeOps = "Performing bridge operations";
const string MsgPlacing = "Placing reinforcements";
const string MsgDiggingIn = "Units toggle Digging-In";
const string MsgCombiningUnits = "Combining units";
const string MsgRailDamageOps = "Damaging rail line";
const string MsgDamageFail = "Damage attempt failed due to Deception";
const string MsgDamageOps = "Attempting damage";
const string MsgDeployOps = "Deploying/redeploying Deception Unit";

/// <summary>
/// Starts at the first order, the first march pass and no deploy mode. FirstMoveScanAll then places
/// the scan at the start of that order's box and arms all five one-shot scans.
/// </summary>
public AIMove( Clash.FileOpener file_open ): base( file_open ) {
_order_idx = 0;
_march_pass = MarchPass.XAdvanceMarch;
_deploy_mode = DeployMode.XNoDeploy;
_front_idx = 0;
_use_combined = false;
_use_multiple = 1;
_ai_bridge_idx = 0;
_is_atguns = false;
FirstMoveScanAll();
}

/// <summary>
/// After the base resets, this restores the constructor's start point. _front_idx, _use_combined,
/// _use_multiple and _is_atguns keep whatever values they had.
/// </summary>
public void Clear() {
base.Clear();
_order_idx = 0;
_march_pass = MarchPass.XAdvanceMarch;
_deploy_mode = DeployMode.XNoDeploy;
FirstMoveScanAll();
}

/// <summary>
/// Only resets progress when the side leaving AI control is the side now moving. For any other side
/// the current side's scan state is left untouched.
/// </summary>
public void UnSetAI( SideValue side ) {
if( side != Now.CurrentSide() ) {
return;
}

_order_idx = 0;
_march_pass = MarchPass.XAdvanceMarch;
_deploy_mode = DeployMode.XNoDeploy;
FirstMoveScanAll();
}

/// <summary>
/// The base loads first so that OrderList and the map already hold the new data when the scan
/// restarts. The base's result and message are passed through unchanged.
/// </summary>
public bool New( TextReader istr, out string message, int options ) {
bool rd = base.New( istr, out message, options );

_order_idx = 0;
_march_pass = MarchPass.XAdvanceMarch;
_deploy_mode = DeployMode.XNoDeploy;
FirstMoveScanAll();

return rd;
}

/// <summary>
/// Same order as New: the base reads first, then the move state restarts against the freshly read
/// orders and map.
/// </summary>
public bool Read( TextReader istr, bool promote ) {
bool rd = base.Read( istr, promote );

_order_idx = 0;
_march_pass = MarchPass.XAdvanceMarch;
_deploy_mode = DeployMode.XNoDeploy;
FirstMoveScanAll();

return rd;
}

// returns any error message from message file
public string NewPhase() {
SideValue side = Now.CurrentSide();
PhaseValue phase = Now.CurrentPhase();

// Moved marks (scratch mask 6) are cleared on every counter before the base advances, so a move
// phase that is ending leaves none of them behind.
if( phase == PhaseValue.XMovePhase ) {
	ResetAllMoved();
}

string result = base.NewPhase();

// Side and phase are read again because the base call may have moved on to another side or phase.
side = Now.CurrentSide();
phase = Now.CurrentPhase();

// Entering a move phase restarts the AI at the first order of the side that now moves, and it arms
// every one-shot scan.
if( phase == PhaseValue.XMovePhase ) {
	_order_idx = 0;
	_march_pass = MarchPass.XAdvanceMarch;
	_deploy_mode = DeployMode.XNoDeploy;
	FirstMoveScanAll();
}

return result;
}

/// <summary>
/// Produces at most one action per call. path gets the hexes moved through, position[] and number
/// identify the acting counters in the first hex of path, damage is set only when a damage action
/// succeeded, and reinf only when a reinforcement was placed. Returns false once every step below
/// has nothing left to do for the current side.
/// </summary>
public bool MoveAI( List <HexCoor> path, int[] position, out int number,
 out DirectionValue damage, ref Reinforce reinf ) {
number = 0;
// _damage is cleared on every call so that a direction from an earlier action never leaks into
// this one. Only the bridge branch and the order branch copy it out.
_damage = damage = DirectionValue.NoDir;
_is_atguns = false;

// check which bridges to destroy
CheckBridges();

// The steps are ordered by priority: the first that reports an action ends the call, so later
// steps run only once the earlier ones are exhausted.
if( ReinfMove( path, position, ref number, ref reinf ) ) {
	return true;
}

// try to occupy a nearby unoccupied objective
if( AIOccupyObjective( path, position, ref number ) ) {
	return true;
}

if( AIBridgeMove( path, position, ref number ) ) {
	damage = _damage;	
	return true;
}

if( AIDeployMove( path ) ) {
	return true;
}

SideValue side = Now.CurrentSide();
// Each order is retried on later calls until it yields nothing. Then the index moves on and all
// per-order state (march pass, deploy mode, combine settings, scan position) restarts for the next
// order.
while( _order_idx < OrderList( side ).Count ) {

	if( MoveOrg( path, position, ref number ) ) {
		damage = _damage;
		return true;
	}

	// Advancing here is the only way the order loop progresses, so a MoveOrg that returned true
	// will be asked again on the next call with the same index.
	_order_idx++;

	_march_pass = MarchPass.XAdvanceMarch;
	_deploy_mode = DeployMode.XNoDeploy;
	_use_combined = false;
	_use_multiple = 1;
	FirstMoveScan();
}

return false;
}

/// <summary>
/// Only acts for AI sides. Each pending reinforcement is tried in list order, and the first one
/// placed ends the call. After a full pass places nothing, _check_reinf is cleared and later calls
/// skip the list until a reset.
/// </summary>
private bool ReinfMove( List <HexCoor> path, int[] position, ref int number,
 ref Reinforce reinf ) {
if( !IsAI( SideValue.XNoSide ) ) {
	return false;
}

if( _check_reinf ) {
	for( int idx = 0; idx < Reinforcements( SideValue.XNoSide ).Count; idx++ ) {
		if( PlaceReinf( idx, path, position, ref number, ref reinf ) ) {
			return true;
		}
	}

	_check_reinf = false;
}

return false;
}

/// <summary>
/// PlaceI chooses counters from the reinforcement and a target hex, and it fills position, number
/// and to. On success to becomes the entry of path, interruption checks run for it, the AI boxes
/// are updated, and the reinforcement is handed back through reinf.
/// </summary>
private bool PlaceReinf( int idx, List <HexCoor> path, int[] position, ref int number,
 ref Reinforce reinf ) {

Reinforce dup = Reinforcements( SideValue.XNoSide )[idx];

// Starts as (-1,-1) and is only read after PlaceI reports success.
HexCoor to = new HexCoor( -1, -1 );

if( PlaceI( dup, position, ref number, ref to ) ) {
	path.Add( to );

	IsInterrupted( position, number, to );
	UpdateAIBoxes( to );
	reinf = dup;

	// A reinforcement whose UnitList has become empty is dropped, so it is not offered again on
	// the next pass.
	if( dup.UnitList.Count == 0 ) {
		Reinforcements( SideValue.XNoSide ).RemoveAt( idx );
	}

	return true;
}

return false;
}

/// <summary>
/// Puts _move_scan on the first hex of the current order's box in the order's scan direction, and
/// it copies the order's destination into _dest. With no current order both become (-1,-1), and
/// then the scan loops in AttackDeploy and DefendDeploy do not run.
/// </summary>
private void FirstMoveScan() {
SideValue side = Now.CurrentSide();

if( _order_idx != -1 && _order_idx < OrderList( side ).Count ) {
	Order order = OrderList( side )[_order_idx];
	BoundingBox box = order.Box();

	FirstScan( ref _move_scan, order.ScanDir(), box );
	_dest.Set( order.Dest() );
	return;
}

_move_scan.Set( -1, -1 );
_dest.Set( -1, -1 );
}

/// <summary>
/// Used at every full reset. It also re-arms the reinforcement, objective, engineer, deception and
/// bridge-marking scans and restarts the bridge command list at its first entry.
/// </summary>
private void FirstMoveScanAll() {
FirstMoveScan();
_check_reinf = true;
_check_obj = true;
_check_eng = true;
_ai_bridge_idx = 0;
_check_deploy = true;
_check_bridge = true;
}

/// <summary>
/// AttackDeploy and DefendDeploy loop while _move_scan is valid and call this after each exhausted
/// hex, so those loops end only when NextScan leaves the box. Past the last order the scan is set
/// invalid directly.
/// </summary>
private void NextMoveScan() {
SideValue side = Now.CurrentSide();

if( _order_idx < OrderList( side ).Count ) {
	Order order = OrderList( side )[_order_idx];
	BoundingBox box = order.Box();
	NextScan( ref _move_scan, order.ScanDir(), box );
	return;
}

_move_scan.Set( -1, -1 );
}

/// <summary>
/// Scans the whole map once per reset. On hexes topped by the moving side, each counter that
/// carries XPersistentHex, belongs to no order with flag 0x00000001 and sits where Danger is at
/// most 1 gets scratch bit 0x00000002. That is the bit MarkMoved sets, so the march, deploy and
/// small-move logic skip these counters.
/// </summary>
private void CheckBridges() {
if( !_check_bridge ) {
	return;
}

_check_bridge = false;
SideValue side = Now.CurrentSide();
HexCoor hex = new HexCoor( -1, -1 );

for( int cx = 0; cx < Width; cx++ ) {
	for( int cy = 0; cy < Height; cy++ ) {
		hex.Set( cx, cy );

		if( TopSide( hex ) != side ) {
			continue;
		}

		foreach( Counter counter in Counters( hex ) ) {
			UnitItem unit = counter.Unit;

			if( !counter.HasFlag( XPersistentHex ) ||
			 HasAIOrder( counter ) || Danger( hex ) > 1 ) {
				continue;
			}

			counter.AddScratch( 0x00000002 );
		}
	}
}
}

/// <summary>
/// Scans once per reset for objective hexes that are not the moving side's, have a positive value,
/// hold no units, have Danger above 2 and lie in the rear area. For each one, AIChooseOccupy picks
/// a nearby friendly counter. That counter is marked before Deploy is tried, so even when the
/// deploy fails it is not picked again for another objective.
/// </summary>
private bool AIOccupyObjective( List <HexCoor> path, int[] position, ref int number ) {
if( !IsAI( SideValue.XNoSide ) ) {
	return false;
}

if( _check_obj ) {
	SideValue side = Now.CurrentSide();
	HexCoor from = new HexCoor( -1, -1 );

	for( int cx = 0; cx < Width; cx++ ) {
		for( int cy = 0; cy < Height; cy++ ) {
			from.Set( cx, cy );

			Objective objec = GetObjective( from );
			int danger = Danger( from );

			if( objec.Side() == side || objec.Value <= 0 ||
			 TotalUnits( from ) != 0 || danger <= 2 || !IsRearArea( from ) ) {
				continue;
			}

			HexCoor to = new HexCoor( -1, -1 );
			int pos = 0;

			if( AIChooseOccupy( from, danger, ref to, ref pos ) ) {
				Counter move = Counters( to )[pos];
				move.AddScratch( 0x00000002 );

				// Exactly one counter moves: position[0] indexes it within Counters(to), the hex
				// it starts from.
				position[0] = pos;
				number = 1;

				// The chosen unit's hex is the start and the objective is the destination, which
				// is why to and from appear swapped in this call.
				if( Deploy( to, from, position, ref number, path ) ) {
					return true;
				}
			}
		}
	}

	_check_obj = false;
}

return false;
}

/// <summary>
/// Searches a square box of radius 6 around src for hexes topped by the moving side whose Danger is
/// at least the objective's. It picks the nearest counter that is not one of the listed artillery,
/// rocket, mortar, anti-air, destroyer, battleship, supply, guided or siege-gun types and is not
/// already marked. Returns false and leaves dst at (-1,-1) when nothing qualifies.
/// </summary>
private bool AIChooseOccupy( HexCoor src, int danger, ref HexCoor dst, ref int position ) {
int best_x = -1;
int best_y = -1;
int best_range = int.MaxValue;

SideValue side = Now.CurrentSide();

int t_min_x;
int t_max_x;
int t_min_y;
int t_max_y;
// MakeBox gives only the rectangle bounds; the actual hex distance is measured separately with
// HexCoor.Range.
MakeBox( src, 6, out t_min_x, out t_max_x, out t_min_y, out t_max_y );

for( int cx = t_min_x; cx <= t_max_x; cx++ ) {
	for( int cy = t_min_y; cy <= t_max_y; cy++ ) {
		dst.Set( cx, cy );
		int range = HexCoor.Range( src, dst );

		// Only a larger range is skipped, so a hex at equal range later in the scan replaces the
		// earlier one. With two candidates both at range 2, the one visited last wins.
		if( TopSide( dst ) != side || range > best_range || Danger( dst ) < danger ) {
			continue;
		}

		for( int idx = 0; idx < Counters( dst ).Count; idx++ ) {
			Counter counter = Counters( dst )[idx];
			UnitItem unit = counter.Unit;
			TypeValue type = unit.Type;

			if( type == TypeValue.XArtilleryType ||
			 type == TypeValue.XHvyArtilleryType ||
			 type == TypeValue.XRocketType ||
			 type == TypeValue.XMortarType ||
			 type == TypeValue.XAntiAirType ||
			 type == TypeValue.XHvyAntiAirType ||
			 type == TypeValue.XDestroyerType ||
			 type == TypeValue.XBattleshipType ||
			 type == TypeValue.XSupplyType ||
			 type == TypeValue.XGuidedType ||
			 type == TypeValue.XSiegeGunType ||
			 counter.HasScratch( 0x00000002 ) ) {
				continue;
			}

			// Inside one hex the last qualifying counter wins, since every match overwrites
			// position.
			position = idx;
			best_range = range;
			best_x = cx;
			best_y = cy;
		}
	}
}

// If nothing matched, best_x and best_y are still -1, so dst becomes invalid and best_range is
// still int.MaxValue.
dst.Set( best_x, best_y );
return best_range < int.MaxValue;
}

/// <summary>
/// Looks up an order for the unit, then for each parent reached through Up, and answers with flag
/// 0x00000001 of the first order found. A unit with no order anywhere up its chain gives false.
/// </summary>
private bool HasAIOrder( Counter counter ) {
UnitItem unit = counter.Unit;
SideValue side = unit.Side();

for( Item item = unit; item != null; item = item.Up ) {
	Order order = Order.FindOrder( item, OrderList( side ) );
	if( order != null ) {
		return order.HasFlag( 0x00000001 );
	}
}

return false;
}

/// <summary>
/// Among neighbours of from that are on the map and not problem ground, the last one that Select()
/// accepts is returned. The result is (-1,-1) when none is accepted.
/// </summary>
private HexCoor MoveToGoodHex( HexCoor from ) {
HexCoor to = new HexCoor( -1, -1 );
Clash.Selection select = new Clash.Selection();

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {

	if( !IsHex( dir, from, ref _thex ) ) {
		continue;
	}

	if( IsProblemGround( _thex ) || !select.Select() ) {
		continue;
	}

	to.Set( _thex );
}

return to;
}

/// <summary>
/// Only acts in the move phase. _ai_bridge_idx persists between calls and advances past every
/// command tried, whether or not it acted, so each command gets at most one attempt per reset. A
/// command is considered for its side from 10 turns before its Turn: with Turn 15 it becomes
/// eligible at turn 5. Commands superseded by a later one are skipped.
/// </summary>
private bool AIBridgeMove( List <HexCoor> path, int[] position, ref int number ) {
if( Now.CurrentPhase() != PhaseValue.XMovePhase ) {
	return false;
}

while( _ai_bridge_idx < AIBridge.Count ) {
	AIBridgeCommand ai_bridge = AIBridge[_ai_bridge_idx];

	if( ai_bridge.Side == Now.CurrentSide() &&
	 ai_bridge.Turn - 10 <= Now.CurrentTurn() && !IsSuperceeded( _ai_bridge_idx ) &&
	 AIBridgeMove( ai_bridge, path, position, ref number ) ) {
		// The index still advances on success, so the next call resumes at the following command.
		_ai_bridge_idx++;
		return true;
	}

	_ai_bridge_idx++;
}

return false;
}

/// <summary>
/// Dispatches on the command kind; any unknown kind counts as no action.
/// </summary>
private bool AIBridgeMove( AIBridgeCommand ai_bridge, List <HexCoor> path,
 int[] position, ref int number ) {
switch( ai_bridge.Command ) {
	case AIBridgeValue.XBuildBridge:
		return AIBridgeBuild( ai_bridge, path, position, ref number );
	case AIBridgeValue.XUnbuildBridge:
		return AIBridgeUnbuild( ai_bridge, path, position, ref number );
	case AIBridgeValue.XDamageBridge:
		return AIBridgeDamage( ai_bridge, path, position, ref number );
	default:
		return false;
}
}

/// <summary>
/// Finds the nearest engineer able to build, within the radius-50 search box of the site, and marks
/// it with scratch bit 0x00000004 so later searches and the march and deploy filters skip it. An
/// engineer that is away from the site is brought there; on site it first leaves XRubbleHex through
/// DeTruck, and from the command's Turn onward it starts building toward dir.
/// </summary>
private bool AIBridgeBuild( AIBridgeCommand ai_bridge, List <HexCoor> path,
 int[] position, ref int number ) {
HexCoor hex = new HexCoor( ai_bridge.Hex );
DirectionValue dir = ai_bridge.Dir;
SideValue side = Now.CurrentSide();
SideValue other = Misc.OtherSide( side );

// HasAIBuilding also marks the counter it finds, so a builder already at work is held back from
// other duties.
if( HasAIBuilding( hex, dir ) || TopSide( hex ) == other ) {
	return false;
}

// The same hexside can be worked from the neighbour; Direction.Other(dir) is the facing seen from
// that side, so a builder there also counts.
if( IsHex( dir, hex, ref _thex ) && HasAIBuilding( _thex, Direction.Other( dir ) ) ) {
	return false;
}

int pos;
HexCoor loc;

// builds=true restricts the search to units with flag 0x00000010, and a null superior accepts
// engineers of any org.
if( FindSupEngineer( null, hex, out pos, out loc, true ) ) {
	Counter counter = Counters( loc )[pos];
	counter.AddScratch( 0x00000004 );

	position[0] = pos;
	number = 1;

	if( loc != hex ) {
		// With Danger above 2 the engineer marches (which may switch to travel mode first),
		// otherwise it deploys; both take only the one counter selected above.
		if( Danger( loc ) > 2 ) {
			return March( loc, ref hex, position, ref number, path );
		}

		return Deploy( loc, hex, position, ref number, path );
	}

	if( counter.HasFlag( XRubbleHex ) ) {
		return DeTruck( position, number, hex, path );
	}

	// Building starts only on or after the command's Turn and only if the engineer is not already
	// carrying a 0x00030000 bit. Before that turn an engineer already on site produces no action
	// here.
	if( ai_bridge.Turn <= Now.CurrentTurn() && 
	 !counter.HasFlag( 0x00030000 ) &&
	 BridgeBuildI( hex, position, 1, dir ) ) {
		path.Add( new HexCoor( hex ) );
		IsInterrupted( position, 1, hex );
		return true;
	}
}

return false;
}

/// <summary>
/// Besides answering, this marks the matching counter with scratch bit 0x00000004, which removes it
/// from IsGoodEngineer's candidates and from ShouldMarch and ShouldDeploy (scratch mask 6).
/// </summary>
private bool HasAIBuilding( HexCoor hex, DirectionValue dir ) {
foreach( Counter counter in Counters( hex ) ) {
	if( counter.HasFlag( 0x00030000 ) &&
	 counter.Facing == dir ) {
		counter.AddScratch( 0x00000004 );
		return true;
	}
}

return false;
}

/// <summary>
/// From the command's Turn on, it looks on the hex for an XPersistentHex counter facing dir without
/// XClearedHex and tries BridgeBuildI with NoDir on it. position and number are set before the test
/// because BridgeBuildI reads them. If nothing acts, a persistent counter on the neighbour that
/// faces back toward the hex is marched over; this second branch does not wait for Turn.
/// </summary>
private bool AIBridgeUnbuild( AIBridgeCommand ai_bridge, List <HexCoor> path,
 int[] position, ref int number ) {
HexCoor hex = new HexCoor( ai_bridge.Hex );
DirectionValue dir = ai_bridge.Dir;

if( ai_bridge.Turn <= Now.CurrentTurn() ) {
	for( int idx = 0; idx < Counters( hex ).Count; idx++ ) {
		Counter counter = Counters( hex )[idx];

		position[0] = idx;
		number = 1;
		if( !counter.HasFlag( XPersistentHex ) || counter.Facing != dir ||
		 counter.HasFlag( XClearedHex ) ||
		 !BridgeBuildI( hex, position, number, DirectionValue.NoDir ) ) {
			continue;
		}

		path.Add( new HexCoor( hex ) );
		IsInterrupted( position, number, hex );
		return true;
	}
}

if( IsHex( dir, hex, ref _thex ) ) {
	DirectionValue opp = Direction.Other( dir );

	for( int idx = 0; idx < Counters( _thex ).Count; idx++ ) {
		Counter counter = Counters( _thex )[idx];

		position[0] = idx;
		number = 1;
		if( !counter.HasFlag( XPersistentHex ) || counter.Facing != opp ) {
			continue;
		}
	
		// The first matching counter on the neighbour is marched, and March reports whether
		// anything changed.
		return March( _thex, ref hex, position, ref number, path );
	}
}

return false;
}

/// <summary>
/// Gives up if the hexside already has bridge damage in dir, the enemy tops the hex, or the
/// neighbour across already carries XBridgeDamageHex. When that neighbour has a big bridge without
/// XWiredBridgeHex, the work site moves to the neighbour. Any engineer is acceptable here
/// (builds=false), and a distant one is always marched rather than deployed.
/// </summary>
private bool AIBridgeDamage( AIBridgeCommand ai_bridge, List <HexCoor> path,
 int[] position, ref int number ) {
HexCoor hex = new HexCoor( ai_bridge.Hex );
DirectionValue dir = ai_bridge.Dir;
SideValue side = Now.CurrentSide();
SideValue other = Misc.OtherSide( side );

if( BridgeDamage( hex ).Has( dir ) || TopSide( hex ) == other ) {
	return false;
}

if( IsHex( dir, hex, ref _thex ) ) {
	if( HasHexFlag( _thex, XBridgeDamageHex ) ) {
		return false;
	}

	// hex is replaced in place, so the search and the work below happen on the neighbour.
	if( HasBigBridge( _thex ) && !HasHexFlag( _thex, XWiredBridgeHex ) ) {
		hex.Set( _thex );
	}
}

int pos;
HexCoor loc;

if( FindSupEngineer( null, hex, out pos, out loc, false ) ) {
	Counter counter = Counters( loc )[pos];
	counter.AddScratch( 0x00000004 );

	position[0] = pos;
	number = 1;
	bool is_digging = false;

	if( loc != hex ) {
		return March( loc, ref hex, position, ref number, path );
	}

	// On a big-bridge site the engineer acts through BridgeBuildI with NoDir, unless it carries
	// XClearedHex. On other sites it leaves XRubbleHex first, then attempts DamageI from the
	// command's Turn on.
	if( HasBigBridge( hex ) ) {
		if( !counter.HasFlag( XClearedHex ) &&
		 BridgeBuildI( hex, position, 1, DirectionValue.NoDir ) ) {
			path.Add( new HexCoor( hex ) );
			return true;
		}
	} else {
		if( counter.HasFlag( XRubbleHex ) ) {
			return DeTruck( position, number, hex, path );
		}
	
		if( ai_bridge.Turn <= Now.CurrentTurn() &&
		 DamageI( hex, position, 1, dir, ref is_digging ) ) {
			path.Add( hex );
			// Recording dir in _damage is what lets MoveAI report the damaged hexside to its
			// caller.
			_damage = dir;
			return true;
		}

		// DamageI may only start digging without completing the damage. That still counts as an
		// action, but _damage stays NoDir.
		if( is_digging ) {
			path.Add( hex );
			return true;
		}
	}
}

return false;
}

/// <summary>
/// Orders without flag 0x00000002 that have a valid destination go through march, then deploy, then
/// small moves. All other orders get only small moves.
/// </summary>
private bool MoveOrg( List <HexCoor> path, int[] position, ref int number ) {
SideValue side = Now.CurrentSide();

if( _order_idx >= OrderList( side ).Count ) {
	return false;
}

Order order = OrderList( side )[_order_idx];

if( !order.HasFlag( 0x00000002 ) && order.Dest().IsValid() ) {
	if( MarchOrg( path, position, ref number ) ) {
		return true;
	}

	if( DeployOrg( path, position, ref number ) ) {
		return true;
	}

	return SmallMove( path, position, ref number );
}

return SmallMove( path, position, ref number );
}

/// <summary>
/// Runs the march passes from the current _march_pass until XDoneMarch, incrementing the enum, so
/// XDoneMarch must follow every other pass in numeric order. In each pass it repeatedly takes the
/// eligible unit closest to _dest and marches it alone. _march_pass is kept between calls, so the
/// next call resumes in the same pass.
/// </summary>
private bool MarchOrg( List <HexCoor> path, int[] position, ref int number ) {
SideValue side = Now.CurrentSide();

while( _march_pass != MarchPass.XDoneMarch ) {
	HexCoor hex;
	int move_position;

	while( FindClosestUnit( out hex, out move_position ) ) {
		position[0] = move_position;
		number = 1;

		Order order = OrderList( side )[_order_idx];
		HexCoor dest = order.Dest();
		Item org = order.Org();

		// For orgs of battalion category or below, each unit heads for the order's destination
		// only when that is an exit objective, otherwise for AdvanceToContact from its own hex.
		// For larger orgs _dest switches to the destination once a unit is no farther from it than
		// _dest is: with _dest 5 hexes from the destination and a unit 4 away, _dest becomes the
		// destination itself.
		if( org.Category <= CategoryValue.XBattalionValue ) {
			_dest.Set( IsExitObjective( dest, SideValue.XNoSide ) ? dest :
			 AdvanceToContact( hex ) );
		} else if( HexCoor.Range( hex, dest ) <= HexCoor.Range( _dest, dest ) ) {
			_dest.Set( dest );
		}

		// When the destination itself has an unbridged river or ditch and is held by the moving
		// side, _dest is shifted by Backoff to an enterable neighbour. The shifted _dest no longer
		// equals the destination, so later units are not backed off again.
		if( _dest == dest && HasUnbridgedRiverDitch( _dest ) &&
		 TopSide( _dest ) == side ) {
			Backoff( ref _dest, hex, position, 1 );
		}

		if( March( hex, ref _dest, position, ref number, path ) ) {
			// After a successful march the last hex of path is where the unit stopped, and the
			// order's AI box is updated to include it.
			HexCoor to = path[path.Count - 1];
			UpdateAIBox( to, order );
			return true;
		}

		// A unit that could not march is marked. Without this, FindClosestUnit would return the
		// same unit forever and the inner loop would never end.
		MarkMoved( position, 1, hex );
	}

	// Once no eligible unit remains, the next unit-type pass begins.
	_march_pass = (MarchPass) ((int) _march_pass + 1);
}

return false;
}

/// <summary>
/// Replaces hex with a neighbour that every class in the moving group can enter (no river between,
/// no land mines, non-zero move cost), taking the last one Select() accepts. hex stays unchanged
/// when no neighbour qualifies.
/// </summary>
private void Backoff( ref HexCoor hex, HexCoor from, int[] position, int number ) {
List <ClassValue> classes = new List <ClassValue>();
MakeClassList( classes, from, position, number );

HexCoor goodhex = new HexCoor( -1, -1 );
Clash.Selection select = new Clash.Selection();

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {

	if( !IsHex( dir, hex, ref _thex ) ) {
		continue;
	}

	if( !CanMove( hex, _thex, classes ) || !select.Select() ) {
		continue;
	}

	goodhex.Set( _thex );
}

if( goodhex.IsValid() ) {
	hex.Set( goodhex );
}
}

/// <summary>
/// Appends one class per selected counter, duplicates included, and reads position[0..number-1] as
/// indexes into Counters(hex).
/// </summary>
private void MakeClassList( List <ClassValue> list, HexCoor hex,
 int[] position, int number ) {
for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( hex )[position[idx]];
	UnitItem unit = counter.Unit;
	list.Add( unit.Class );
}
}

/// <summary>
/// Scans the current order's box for counters the org controls and ShouldMarch accepts, and it
/// keeps the one nearest to _dest. On equal range the first one found stays, because a range not
/// smaller than the best is skipped. Returns false for an empty box or when no unit qualifies.
/// </summary>
private bool FindClosestUnit( out HexCoor from, out int move_position ) {
from = new HexCoor( -1, -1 );
move_position = -1;

int min_range = int.MaxValue;
SideValue side = Now.CurrentSide();

if( _order_idx >= OrderList( side ).Count ) {
	return false;
}

Order order = OrderList( side )[_order_idx];
Item org = order.Org();
BoundingBox box = order.Box();

if( box.IsEmpty() ) {
	return false;
}

HexCoor hex = new HexCoor( -1, -1 );

for( int cx = box.LowerX; cx <= box.UpperX; cx++ ) {
	for( int cy = box.LowerY; cy <= box.UpperY; cy++ ) {
		hex.Set( cx, cy );

		for( int idx = 0; idx < Counters( hex ).Count; idx++ ) {
			Counter counter = Counters( hex )[idx];
			UnitItem unit = counter.Unit;

			if( !org.Controls( unit ) || !ShouldMarch( counter, hex ) ) {
				continue;
			}

			int range = HexCoor.Range( hex, _dest );

			if( range >= min_range ) {
				continue;
			}

			from.Set( hex );
			move_position = idx;
			min_range = range;
		}
	}
}

return from.IsValid();
}

/// <summary>
/// Rejects rail units, counters with any bit of 0x00280040, counters with scratch bit 0x2 or 0x4
/// (mask 6, set by MarkMoved and by the engineer searches), engaged units and units near the
/// order's front line. The remaining units march only in the pass IsMarchType assigns to their
/// type.
/// </summary>
private bool ShouldMarch( Counter counter, HexCoor hex ) {
UnitItem unit = counter.Unit;

if( unit.Class == ClassValue.XRailClass ) {
	return false;
}

if( counter.HasFlag( 0x00280040 ) ) {
	return false;
}

if( counter.HasScratch( 6 ) ) {
	return false;
}

// if engaged, don't want to move
if( UnitIsEngaged( counter, hex ) ) {
	return false;
}

// if near front line, don't want to move
if( NearFrontLine( hex ) ) {
	return false;
}

if( !IsMarchType( unit ) ) {
	return false;
}

return true;
}

/// <summary>
/// Measures the distance from hex to the straight line through the order's two flank hexes on raw
/// X/Y coordinates, once vertically and once horizontally, truncated to int, and it keeps the
/// smaller. Example with flanks (0,0) and (10,5) and hex (4,5): the line's y at x=4 is 2, giving 3,
/// and its x at y=5 is 10, giving 6, so minrange is 3 and the result is false. With identical
/// flanks neither branch runs and the result is false.
/// </summary>
private bool NearFrontLine( HexCoor hex ) {
SideValue side = Now.CurrentSide();

if( _order_idx >= OrderList( side ).Count ) {
	return false;
}

Order order = OrderList( side )[_order_idx];
HexCoor flank_0 = order.Flank( 0 );
HexCoor flank_1 = order.Flank( 1 );
int minrange = int.MaxValue;
double length_y = flank_1.Y - flank_0.Y;
double length_x = flank_1.X - flank_0.X;

// A vertical flank line has zero x length and is measured only by the horizontal branch below,
// which avoids division by zero.
if( length_x != 0.0 ) {
	double slope = length_y / length_x;
	double y = slope * ( hex.X - flank_0.X ) + flank_0.Y;

	int range = Math.Abs( (int) ( hex.Y - y ) );
	if( range < minrange ) {
		minrange = range;
	}
}

if( length_y != 0.0 ) {
	double slope = length_x / length_y;
	double x = slope * ( hex.Y - flank_0.Y ) + flank_0.X;

	int range = Math.Abs( (int) ( hex.X - x ) );
	if( range < minrange ) {
		minrange = range;
	}
}

return minrange < 3;
}

/// <summary>
/// Marches the selected counters from from toward to along a FastPath route. On return, to holds
/// the hex the march settled on and path is trimmed to the hexes actually entered. Returns true
/// when the units moved, changed mode or left the map, and false with an empty path otherwise.
/// </summary>
private bool March( HexCoor from, ref HexCoor to, int[] position, ref int number,
 List <HexCoor> path ) {
// Units are switched to their travel form before moving. If that switch itself triggers an
// interruption, the action is just the switch, with path holding the start hex.
bool to_travel = ToTravel( position, number, from );

if( to_travel && IsInterruptedInt( position, number, from ) ) {
	path.Add( from );
	return true;
}

// Only attack deployment sends the avoid flag as false; marching and defending pass true.
bool avoid = _deploy_mode != DeployMode.XAttackDeploy;
bool force = false;
SideValue side = Now.CurrentSide();

if( _order_idx < OrderList( side ).Count ) {
	Order order = OrderList( side )[_order_idx];
	force = order.HasFlag( 0x00000001 );
}

// A zero result from FastPath is treated as a full route. Otherwise the partial route is used only
// for orders with flag 0x00000001 whose route ends closer to the target (ForcePath).
if( FastPath( from, to, position, number, path, false, avoid ) != 0 &&
 !ForcePath( from, to, path, force ) ) {
	return false;
}

HexCoor current = new HexCoor( from );
to.Set( from );
int idx = 0;

while( idx < path.Count ) {
	HexCoor next = path[idx];

	if( next == current ) {
		idx++;
		continue;
	}

	// A step ends the march on older rules at night when the move is disrupted, when stepping
	// toward lower Danger would bring a unit too close (never checked on the first step), when the
	// next hex's road is congested, or when MoveI fails.
	if( ( Misc.IsOlder() && !IsDaytime() && NightDisruptMove( current, next, position, number ) ) ||
	 ( current != from && TooClose( position, number, current, next ) ) ||
	 MovingUnits( next ) || !MoveI( current, next, position, number ) ) {
		break;
	}

	// In the advance pass, to lags one hex behind the unit's position; in later passes it is the
	// hex just entered.
	to.Set( _march_pass == MarchPass.XAdvanceMarch ? current : next );
	current.Set( next );
	idx++;

	// The check runs after the step, so the interrupted hex is kept in path and the march stops
	// there.
	if( IsInterruptedInt( position, number, next ) ) {
		break;
	}
}

// Removes the unwalked tail so path lists only the hexes entered, starting with from.
while( idx < path.Count ) {
	path.RemoveAt( idx );
}

UpdateSpottedHex( current );

// Reaching an exit objective removes the units from the map; number becomes 0 in CheckExit.
if( CheckExit( current, position, ref number ) ) {
	return true;
}

// A travel-mode switch alone counts as an action even without movement. Counters are marked moved
// unless the inherited Interdicted flag is set.
if( to_travel || current != from ) {
	if( !Interdicted ) {
		MarkMoved( position, number, current );
	}

	return true;
}

path.Clear();
return false;
}

/// <summary>
/// Each selected counter not carrying XDemolitionHex is disrupted unless it carries XRubbleHex and
/// CanRoad allows the step from from to to. One disrupted counter stops the whole group.
/// </summary>
private bool NightDisruptMove( HexCoor from, HexCoor to, int[] position, int number ) {
int pos_not = TotalNonSelected( from, position, number );

for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( from )[position[idx]];

	if( counter.HasFlag( XDemolitionHex ) ) {
		continue;
	}

	if( !counter.HasFlag( XRubbleHex ) || !CanRoad( counter, from, to, number, pos_not ) ) {
		return true;
	}
}

return false;
}

/// <summary>
/// Accepts a partial route only for forced orders: with from 6 hexes from to, a route ending 4 away
/// is accepted and one ending 6 away is refused. An empty route is always refused.
/// </summary>
private bool ForcePath( HexCoor from, HexCoor to, List <HexCoor> path, bool force ) {
if( !force || path.Count == 0 ) {
	return false;
}

HexCoor last = path[path.Count - 1];
return HexCoor.Range( last, to ) < HexCoor.Range( from, to );
}

/// <summary>
/// Units on an exit objective that were not interrupted this move are removed through RemoveI.
/// number is then set to 0 because none of the selected counters remain on the map.
/// </summary>
private bool CheckExit( HexCoor hex, int[] position, ref int number ) {
if( !HasInterrupted( position, number, hex ) && IsExitObjective( hex, SideValue.XNoSide ) &&
 RemoveI( hex, position, number ) ) {
	number = 0;
	return true;
}

return false;
}

/// <summary>
/// On an objective that does not belong to the moving side and has positive value, the first
/// controlled flying counter that TravelModeI accepts acts in place, with path holding only this
/// hex.
/// </summary>
private bool ObjectiveLand( HexCoor hex, List <HexCoor> path, int[] position,
 ref int number ) {
Objective objec = GetObjective( hex );

if( objec.Value <= 0 || objec.Side() == Now.CurrentSide() ) {
	return false;
}

SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
Item org = order.Org();

for( int idx = 0; idx < Counters( hex ).Count; idx++ ) {
	Counter counter = Counters( hex )[idx];
	position[0] = idx;
	number = 1;
	UnitItem unit = counter.Unit;

	if( org.Controls( unit ) && IsFlying( counter ) && TravelModeI( hex, position, 1 ) ) {
		IsInterrupted( position, 1, hex );
		path.Add( hex );
		return true;
	}
}

return false;
}

/// <summary>
/// On hexes whose Danger is at most LowSafety, the first controlled helicopter with non-zero
/// strength that does not carry XRubbleHex gets TravelModeI in place. Higher-Danger hexes are
/// skipped outright.
/// </summary>
private bool DangerTakeoff( HexCoor hex, List <HexCoor> path, int[] position,
 ref int number ) {
if( Danger( hex ) > _ai_data.LowSafety ) {
	return false;
}

SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
Item org = order.Org();

for( int idx = 0; idx < Counters( hex ).Count; idx++ ) {
	Counter counter = Counters( hex )[idx];
	UnitItem unit = counter.Unit;
	position[0] = idx;
	number = 1;

	if( org.Controls( unit ) && unit.Class == ClassValue.XHelicopterClass &&
	 unit.StrengthOf() != 0 && !counter.HasFlag( XRubbleHex ) &&
	 TravelModeI( hex, position, 1 ) ) {
		IsInterrupted( position, 1, hex );
		path.Add( hex );
		return true;
	}
}

return false;
}

/// <summary>
/// Applied to the counters that just arrived at to. At Danger 1 or less, every counter with
/// XRubbleHex that ShouldDeTruck allows gets TravelModeI. At 2 or less only anti-tank and heavy
/// anti-air types do. At RailDanger or less, counters with XDemolitionHex get RailModeI. Each
/// counter is handled on its own, so one refusal does not block the rest.
/// </summary>
private void CheckDeTruck( HexCoor to, int[] position, int number ) {
if( Danger( to ) <= 1 ) {
	for( int idx = 0; idx < number; idx++ ) {
		Counter counter = Counters( to )[position[idx]];

		if( counter.HasFlag( XRubbleHex ) && ShouldDeTruck( counter, to ) ) {
			// The one-element _position array carries the single counter, so the caller's position
			// array is left as it was.
			_position[0] = position[idx];
			TravelModeI( to, _position, 1 );
		}
	}
}

if( Danger( to ) <= 2 ) {
	for( int idx = 0; idx < number; idx++ ) {
		Counter counter = Counters( to )[position[idx]];
		UnitItem unit = counter.Unit;

		if( counter.HasFlag( XRubbleHex ) && ShouldDeTruck( counter, to ) &&
		 ( unit.Type == TypeValue.XAntiTankType || unit.Type == TypeValue.XHvyAntiAirType ) ) {
			_position[0] = position[idx];
			TravelModeI( to, _position, 1 );
		}
	}
}

if( Danger( to ) <= _ai_data.RailDanger ) {
	for( int idx = 0; idx < number; idx++ ) {
		Counter counter = Counters( to )[position[idx]];

		if( counter.HasFlag( XDemolitionHex ) ) {
			_position[0] = position[idx];
			RailModeI( to, _position, 1 );
		}
	}
}
}

/// <summary>
/// Counters with XWiredBridgeHex and helicopters with non-zero strength are never passed to
/// TravelModeI by the DeTruck paths.
/// </summary>
private bool ShouldDeTruck( Counter counter, HexCoor hex ) {
UnitItem unit = counter.Unit;

if( counter.HasFlag( XWiredBridgeHex ) ) {
	return false;
}

if( unit.Class == ClassValue.XHelicopterClass && unit.StrengthOf() != 0 ) {
	return false;
}

return true;
}

/// <summary>
/// True when any selected counter carries XRubbleHex without XDemolitionHex and its unit has no
/// MustTravel requirement.
/// </summary>
private bool HasTravel( int[] position, int number, HexCoor hex ) {
for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( hex )[position[idx]];
	UnitItem unit = counter.Unit;

	if( counter.HasFlag( XRubbleHex ) && !counter.HasFlag( XDemolitionHex ) &&
	 !unit.MustTravel() ) {
		return true;
	}
}

return false;
}

/// <summary>
/// For each selected counter with a non-zero allowance, rail units without XDemolitionHex get
/// RailModeI, counters without XRubbleHex get TravelModeI, and counters with XClearedHex get
/// BridgeBuildI with NoDir. Returns true if any call succeeded. _is_atguns starts true and is
/// cleared by any successful switch that is not a travel AT gun; IsInterrupted then skips the
/// trip-wire check only while it stays true.
/// </summary>
private bool ToTravel( int[] position, int number, HexCoor hex ) {
_is_atguns = true;
bool result = false;

for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( hex )[position[idx]];
	UnitItem unit = counter.Unit;
	_position[0] = position[idx];

	if( Allowance( counter ) == 0 ) {
		continue;
	}

	if( unit.Class == ClassValue.XRailClass && !counter.HasFlag( XDemolitionHex ) &&
	 RailModeI( hex, _position, 1 ) ) {
		result = true;
		_is_atguns = false;
	}

	if( !counter.HasFlag( XRubbleHex ) && TravelModeI( hex, _position, 1 ) ) {
		result = true;

		if( !IsTravelATGun( counter ) ) {
			_is_atguns = false;
		}
	}

	if( counter.HasFlag( XClearedHex ) &&
	 BridgeBuildI( hex, _position, 1, DirectionValue.NoDir ) ) {
		result = true;
		_is_atguns = false;
	}
}

return result;
}

/// <summary>
/// Prepares the selected counters before Deploy walks its path. Counters with XRubbleHex that need
/// not travel and pass ShouldDeTruck get TravelModeI, and a refusal sets should_stop. MustTravel
/// units without XRubbleHex get TravelModeI, and rail units get RailModeI. XDemolitionHex counters
/// are left alone. _is_atguns follows the same rule as in ToTravel.
/// </summary>
private bool FromTravel( int[] position, int number, HexCoor hex, ref bool should_stop ) {
_is_atguns = true;
bool result = false;

for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( hex )[position[idx]];
	UnitItem unit = counter.Unit;
	_position[0] = position[idx];

	if( !counter.HasFlag( XDemolitionHex ) ) {
		if( counter.HasFlag( XRubbleHex ) ) {
			if( !unit.MustTravel() && ShouldDeTruck( counter, hex ) ) {
				if( TravelModeI( hex, _position, 1 ) ) {
					result = true;
					_is_atguns = false;
				} else {
					should_stop = true;
				}
			}
		} else if( unit.MustTravel() && TravelModeI( hex, _position, 1 ) ) {
			result = true;

			if( !IsTravelATGun( counter ) ) {
				_is_atguns = false;
			}
		} else if( unit.Class == ClassValue.XRailClass && RailModeI( hex, _position, 1 ) ) {
			result = true;
			_is_atguns = false;
		}
	}

	// Any counter with no allowance left stops the move: with Allowance 6 and Movement 6,
	// remaining is 0 and should_stop is set.
	int remaining = Allowance( counter ) - counter.Movement;
	if( remaining <= 0 ) {
		should_stop = true;
	}
}

return result;
}

/// <summary>
/// Assigns each unit type to exactly one march pass, so every eligible unit is marched in one pass
/// only; types not listed go in the support pass.
/// </summary>
private bool IsMarchType( UnitItem unit ) {
switch( unit.Type ) {
	case TypeValue.XReconType:
		return _march_pass == MarchPass.XAdvanceMarch;
	case TypeValue.XInfantryType:
	case TypeValue.XArmorType:
	case TypeValue.XParatroopType:
	case TypeValue.XCommandoType:
		return _march_pass == MarchPass.XMainMarch;
	case TypeValue.XArtilleryType:
		return _march_pass == MarchPass.XArtilleryMarch;
	case TypeValue.XHvyArtilleryType:
	case TypeValue.XSiegeGunType:
		return _march_pass == MarchPass.XHvyArtilleryMarch;
	default:
		return _march_pass == MarchPass.XSupportMarch;
}
}

/// <summary>
/// Skipped on older rules at night. On the first call for an order, moved marks inside its box are
/// cleared so units already handled by MarchOrg can deploy. The attack or defend mode is then
/// chosen, the defence line is laid out when defending, and the scan restarts. _deploy_mode keeps
/// its value until the order changes.
/// </summary>
private bool DeployOrg( List <HexCoor> path, int[] position, ref int number ) {
if( Misc.IsOlder() && !IsDaytime() ) {
	return false;
}

if( _deploy_mode == DeployMode.XNoDeploy ) {
	ResetMoved();
	DetermineDeploy();

	if( _deploy_mode == DeployMode.XDefendDeploy ) {
		LayoutDefense();
	}

	FirstMoveScan();
}

if( _deploy_mode != DeployMode.XAttackDeploy ) {
	return DefendDeploy( path, position, ref number );
}

return AttackDeploy( path, position, ref number );
}

/// <summary>
/// Builds _front_line, a chain of hexes from flank_0 through dest to flank_1, sized to the order's
/// front-line units. Flanks are swapped when not in scan order, so the line follows the scan. If
/// the flanks are farther apart than 2*total-1, combined sub-units are counted as well and
/// _use_combined is set. For example, 7 units with flanks 15 apart exceed 13.
/// </summary>
private void LayoutDefense() {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();
List <ClassValue> classes = new List <ClassValue>();

_front_line.Clear();

HexCoor flank_0 = order.Flank( 0 );
HexCoor flank_1 = order.Flank( 1 );

if( !InScanOrder( flank_0, flank_1, order.ScanDir() ) ) {
	HexCoor swap = new HexCoor( -1, -1 );
	swap.Set( flank_0 );
	flank_0.Set( flank_1 );
	flank_1.Set( swap );
}

_use_combined = false;
_use_multiple = 1;
_committed = 0;

// Counting also fills classes with the front-line units' classes, which NextFlankHex uses to test
// passability.
int total = TotalFrontLine( classes, false );

if( HexCoor.Range( flank_0, flank_1 ) > 2 * total - 1 ) {
	total = TotalFrontLine( classes, true );
	_use_combined = true;
}

HexCoor left = new HexCoor( dest );
// Half the units (rounded down) are assigned to hexes left of dest, and the rest go to dest and
// the right.
int left_count = total / 2;
int left_idx = 0;

for( ; left_idx < left_count && left != flank_0; left_idx++ ) {
	HexCoor next = NextFlankHex( left, flank_0, left_count - left_idx, classes );

	if( !next.IsValid() ) {
		break;
	}

	// Inserting at the front keeps the list in order from the flank_0 side, through dest, to the
	// flank_1 side.
	_front_line.Insert( 0, new HexCoor( next ) );
	left.Set( next );
}

_front_line.Add( new HexCoor( dest ) );

HexCoor right = new HexCoor( dest );
// Uses the number of left hexes actually placed, so left slots that could not be found are moved
// to the right side. With total 10 and only 3 left hexes, right_count is 6.
int right_count = total - left_idx - 1;

for( int right_idx = 0; right_idx < right_count && right != flank_1; right_idx++ ) {
	HexCoor next = NextFlankHex( right, flank_1, right_count - right_idx, classes );

	if( !next.IsValid() ) {
		break;
	}

	_front_line.Add( new HexCoor( next ) );
	right.Set( next );
}

_front_idx = 0;
// Units per line hex, by integer division: 10 units on 4 hexes gives 2. The line always contains
// dest, so the divisor is never 0, and a result of 0 is raised to 1.
_use_multiple = total / _front_line.Count;

if( _use_multiple == 0 ) {
	_use_multiple = 1;
}

HexCoor front = _front_line[_front_idx];
// Front-line units already standing on the first slot count as committed to it before any unit is
// sent.
_committed = TotalFrontLine( front, new List <ClassValue>(), false );
}

/// <summary>
/// Looks two hexes ahead toward the flank and weighs their defence values. weight =
/// 2*(range-remaining)/range, clamped to 0..1, so when few hexes are left over relative to the
/// units still to place, the nearer hex wins. Example: range 8, remaining 6 gives 0.5; with first
/// worth 20 and second 10, the scores are 10 and 5, so first is chosen. With remaining 2, weight
/// clamps to 1 and second wins unless its value is 0.
/// </summary>
private HexCoor NextFlankHex( HexCoor from, HexCoor to, int remaining,
 List <ClassValue> classes ) {
double range = HexCoor.Range( from, to );
double weight = 2.0 * ( range - remaining ) / range;

if( weight < 0.0 ) {
	weight = 0.0;
}

if( weight > 1.0 ) {
	weight = 1.0;
}

HexCoor first = GetFlankHex( from, to, classes );

if( !first.IsValid() ) {
	return new HexCoor( -1, -1 );
}

HexCoor second = GetFlankHex( first, to, classes );

if( !second.IsValid() ) {
	return first;
}

double second_value = weight * DefValue( second );
double first_value = ( 1.0 - weight ) * DefValue( first );

// Equal scores go to the farther hex only when weight exceeds 0.5.
if( second_value > first_value || ( second_value == first_value && weight > 0.5 ) ) {
	return second;
}

return first;
}

/// <summary>
/// Returns to when from already equals it. When both directions from FromTo coincide, that
/// direction becomes the middle candidate and its two neighbours the side candidates; otherwise
/// only the two directions are tried. If none is usable, it takes route[1], the entry after the
/// first in a FastPath route, or (-1,-1) when FastPath fails.
/// </summary>
private HexCoor GetFlankHex( HexCoor from, HexCoor to, List <ClassValue> classes ) {
DirectionValue dir = Direction.FromTo( from, to );

if( dir == DirectionValue.NoDir ) {
	return to;
}

DirectionValue ldir;
DirectionValue rdir;
Direction.FromTo( from, to, out ldir, out rdir );

dir = DirectionValue.NoDir;

if( ldir == rdir ) {
	dir = ldir;
	ldir = Direction.Counterclock( ldir );
	rdir = Direction.Clockwise( rdir );
}

HexCoor best = BestDefHex( from, ldir, dir, rdir, classes );

if( best.IsValid() ) {
	return best;
}

List <HexCoor> route = new List <HexCoor>();

if( FastPath( from, to, null, 0, route, false, true ) == 0 ) {
	return route[1];
}

return new HexCoor( -1, -1 );
}

/// <summary>
/// Scores the neighbours in ldir, dir and rdir that the classes can enter; unusable ones become
/// (-1,-1) and score -1. The middle hex wins if it is valid and at least ties both sides, otherwise
/// the higher side wins. Equal sides are settled by a Random seeded with from.X+from.Y, so repeated
/// calls from the same hex choose the same side.
/// </summary>
private HexCoor BestDefHex( HexCoor from, DirectionValue ldir, DirectionValue dir,
 DirectionValue rdir, List <ClassValue> classes ) {
if( IsHex( ldir, from, ref _thex0 ) && !CanMove( from, _thex0, classes ) ) {
	_thex0.Set( -1, -1 );
}

if( dir == DirectionValue.NoDir ) {
	_thex.Set( -1, -1 );
}

if( dir != DirectionValue.NoDir && IsHex( dir, from, ref _thex ) &&
 !CanMove( from, _thex, classes ) ) {
	_thex.Set( -1, -1 );
}

if( IsHex( rdir, from, ref _thex1 ) && !CanMove( from, _thex1, classes ) ) {
	_thex1.Set( -1, -1 );
}

int left_value = DefValue( _thex0 );
int value = DefValue( _thex );
int right_value = DefValue( _thex1 );

// All three candidates unusable means no defensive step exists from here.
if( value == -1 && left_value == -1 && right_value == -1 ) {
	return new HexCoor( -1, -1 );
}

if( _thex.IsValid() && value >= left_value && value >= right_value ) {
	return new HexCoor( _thex );
}

if( left_value > right_value ) {
	return new HexCoor( _thex0 );
}

if( right_value > left_value ) {
	return new HexCoor( _thex1 );
}

Random random = new Random( from.X + from.Y );

if( random.NextDouble() < 0.5 ) {
	return new HexCoor( _thex0 );
}

return new HexCoor( _thex1 );
}

/// <summary>
/// Blocks a move across a river hexside or into land mines before checking terrain cost.
/// </summary>
private bool CanMove( HexCoor from, HexCoor to, List <ClassValue> classes ) {
if( HasRiver( from, to ) ) {
	return false;
}

if( HasHexFlag( to, XLandMineFlags ) ) {
	return false;
}

return CanMove( to, classes );
}

/// <summary>
/// Any class with move cost 0 on the target terrain blocks the move; an empty class list allows it.
/// </summary>
private bool CanMove( HexCoor to, List <ClassValue> classes ) {
Terrain ground = Ground( to );

foreach( ClassValue class_id in classes ) {
	if( _pdata.MoveCost( ground, class_id ) == 0 ) {
		return false;
	}
}

return true;
}

/// <summary>
/// Ranks a hex for defence. Unusable, off-limits, enemy-held or mined hexes score -1.
/// Fortifications score 100, and a river toward a lower-Danger neighbour scores 80. A negative
/// terrain modifier counts as its magnitude and is returned when 40 or more. Below that, a lower,
/// lower-Danger neighbour gives 20, any cover 10, else 0. Example: modifier -25 gives 25, under 40,
/// so 10 without a downhill neighbour.
/// </summary>
private int DefValue( HexCoor hex ) {
if( !hex.IsValid() ) {
	return -1;
}

if( OffLimits( hex ) ) {
	return -1;
}

if( TopSide( hex ) == Misc.OtherSide( Now.CurrentSide() ) ) {
	return -1;
}

if( HasHexFlag( hex, XLandMineFlags ) ) {
	return -1;
}

if( HasHexFlag( hex, XFortifications ) ) {
	return 100;
}

if( EnemyToRiver( hex ) ) {
	return 80;
}

int value = 0;
Terrain ground = Ground( hex );
int mod = _pdata.TerrainMod( ground );

if( mod < 0 ) {
	value = -mod;
}

if( value >= 40 ) {
	return value;
}

if( EnemyToDown( hex ) ) {
	return 20;
}

if( value > 0 ) {
	return 10;
}

return 0;
}

/// <summary>
/// True when some neighbour across a river hexside has a lower Danger than this hex.
/// </summary>
private bool EnemyToRiver( HexCoor hex ) {
HexCoor next = new HexCoor( -1, -1 );
for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( IsHex( dir, hex, ref next ) && HasRiver( hex, next ) &&
	 Danger( next ) < Danger( hex ) ) {
		return true;
	}
}

return false;
}

/// <summary>
/// True when some neighbour is lower in elevation and also has a lower Danger than this hex.
/// </summary>
private bool EnemyToDown( HexCoor hex ) {
HexCoor next = new HexCoor( -1, -1 );
for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( IsHex( dir, hex, ref next ) && Elevation( next ) < Elevation( hex ) &&
	 Danger( next ) < Danger( hex ) ) {
		return true;
	}
}

return false;
}

/// <summary>
/// Resumes at _move_scan and tries each counter the order controls in that hex. The scan advances
/// only after a hex yields nothing, so its other counters get their turn on later calls. Counters
/// that already acted are marked (Deploy marks in attack mode, DeTruck always), so ShouldDeploy
/// passes over them.
/// </summary>
private bool AttackDeploy( List <HexCoor> path, int[] position, ref int number ) {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
Item org = order.Org();

while( _move_scan.IsValid() ) {
	for( int idx = 0; idx < Counters( _move_scan ).Count; idx++ ) {
		Counter counter = Counters( _move_scan )[idx];
		UnitItem unit = counter.Unit;

		position[0] = idx;
		number = 1;

		if( org.Controls( unit ) && AttackDeploy( position, ref number, _move_scan, path ) ) {
			return true;
		}
	}

	NextMoveScan();
}

return false;
}

/// <summary>
/// Counters with XFortHex fall back to the Fallback safety level. Others must pass ShouldDeploy,
/// then go to the indirect-fire (unit flag 0x00000001), front-line or supporting handler.
/// </summary>
private bool AttackDeploy( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
Counter counter = Counters( hex )[position[0]];
UnitItem unit = counter.Unit;

if( counter.HasFlag( XFortHex ) ) {
	return Fallback( hex, position, ref number, _ai_data.Fallback, path );
}

if( !ShouldDeploy( counter, hex ) ) {
	return false;
}

if( unit.HasFlag( 0x00000001 ) ) {
	return AttackIndirect( position, ref number, hex, path );
}

if( unit.IsFrontLine() ) {
	return AttackFrontLine( position, ref number, hex, path );
}

return AttackSupporting( position, ref number, hex, path );
}

/// <summary>
/// With an exit-objective destination and Danger above HighSafety, the unit heads straight for it.
/// Otherwise it may leave a beach, stays in travel form on a beach that is not quiet, or is handled
/// by DeTruck.
/// </summary>
private bool AttackIndirect( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
Counter counter = Counters( hex )[position[0]];
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();

if( IsExitObjective( dest, SideValue.XNoSide ) && Danger( hex ) > _ai_data.HighSafety &&
 Deploy( hex, dest, position, ref number, path ) ) {
	return true;
}

if( ExitBeach( position, ref number, hex, path ) ) {
	return true;
}

if( StayTravel( counter, hex ) ) {
	return false;
}

return DeTruck( position, number, hex, path );
}

/// <summary>
/// Tries the role-specific actions in order, and the first one that acts ends the call: exit
/// objective, alternate bridging for flag 0x00000010, recon, HQ, ditch work for engineers, mine
/// clearing and rail damage, anti-tank and heavy anti-air placement, guided helicopters, and
/// leaving a beach. Units with none of these are handled by DeTruck.
/// </summary>
private bool AttackSupporting( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
Counter counter = Counters( hex )[position[0]];
UnitItem unit = counter.Unit;
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();

if( IsExitObjective( dest, SideValue.XNoSide ) &&
 Deploy( hex, dest, position, ref number, path ) ) {
	return true;
}

if( unit.HasFlag( 0x00000010 ) && AltBridgeOperations( position, ref number, hex, path ) ) {
	return true;
}

if( unit.Type == TypeValue.XReconType && ReconMovement( position, ref number, hex, path ) ) {
	return true;
}

if( unit.IsHQ() && HQMovement( position, ref number, hex, dest, path ) ) {
	return true;
}

if( unit.Type == TypeValue.XEngineerType &&
 DitchOperations( position, ref number, hex, path ) ) {
	return true;
}

if( CanMineClear( counter ) ) {
	if( MineClearingOps( position, ref number, hex, path ) ) {
		return true;
	}

	if( RailDamageOps( position, number, hex, path ) ) {
		return true;
	}
}

if( unit.Type == TypeValue.XAntiTankType || unit.Type == TypeValue.XHvyAntiAirType ) {
	// Anti-tank or heavy anti-air units with a maximum range above 1 deploy straight to the
	// destination before the armour-seeking logic is tried.
	if( unit.MaxRange() > 1 && Deploy( hex, dest, position, ref number, path ) ) {
		return true;
	}

	if( AntiTankMovement( position, ref number, hex, path ) ) {
		return true;
	}
}

if( unit.Class == ClassValue.XHelicopterClass && unit.Type == TypeValue.XGuidedType &&
 HelicopterMovement( position, ref number, hex, path ) ) {
	return true;
}

if( ExitBeach( position, ref number, hex, path ) ) {
	return true;
}

if( StayTravel( counter, hex ) ) {
	return false;
}

return DeTruck( position, number, hex, path );
}

/// <summary>
/// A front-line unit holding an objective it must not abandon stays put. Otherwise it tries, in
/// order, to occupy a nearby own objective, ObtainFuel, MoveOnFoot, and a deploy to a usable hex at
/// or beside the destination, then falls back to DeTruck.
/// </summary>
private bool AttackFrontLine( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
if( IsAbandoning( hex ) ) {
	return false;
}

if( Occupy( position, ref number, hex, path ) ) {
	return true;
}

if( ObtainFuel( position, ref number, hex, path ) ) {
	return true;
}

if( MoveOnFoot( position, ref number, hex, path ) ) {
	return true;
}

SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = new HexCoor( order.Dest() );

FindAttackDeploy( hex, ref dest );

if( Deploy( hex, dest, position, ref number, path ) ) {
	return true;
}

return DeTruck( position, number, hex, path );
}

/// <summary>
/// Keeps dest if it is already usable. Otherwise it picks the usable neighbour of dest nearest to
/// hex. When a new minimum range is found, select.Reset(2) restarts the tie-break, so Select()
/// decides only among neighbours at that range. dest is unchanged when no neighbour qualifies.
/// </summary>
private void FindAttackDeploy( HexCoor hex, ref HexCoor dest ) {
Clash.Selection select = new Clash.Selection();

if( GoodAttackDeploy( dest, dest ) ) {
	return;
}

int min_range = int.MaxValue;
HexCoor best = new HexCoor( -1, -1 );

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( !IsHex( dir, dest, ref _thex ) || !GoodAttackDeploy( _thex, dest ) ) {
		continue;
	}

	int range = HexCoor.Range( hex, _thex );

	if( range < min_range || ( range == min_range && select.Select() ) ) {
		if( range < min_range ) {
			min_range = range;
			select.Reset( 2 );
		}

		best.Set( _thex );
	}
}

if( best.IsValid() ) {
	dest.Set( best );
}
}

private bool GoodAttackDeploy( HexCoor hex, HexCoor dest ) {
if( TopSide( hex ) == Misc.OtherSide( Now.CurrentSide() ) ) {
	return false;
}

// A hex already holding half the maximum stack or more is refused: with MaxStack 10, a stack total
// of 5 fails.
if( TotalStack( hex, true ) >= _pdata.MaxStack() / 2 ) {
	return false;
}

if( IsProblemGround( hex ) ) {
	return false;
}

// Only the destination itself is refused for an unbridged river or ditch; its neighbours are not
// tested for that.
if( hex == dest && HasUnbridgedRiverDitch( hex, dest ) ) {
	return false;
}

return true;
}

/// <summary>
/// For a counter with XImpassibleHex more than 2 hexes from the order's Location, deploy toward
/// that Location. Closer counters and orders without a valid Location give no action.
/// </summary>
private bool ObtainFuel( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
Counter counter = Counters( hex )[position[0]];

if( !counter.HasFlag( XImpassibleHex ) ) {
	return false;
}

SideValue side = Now.CurrentSide();

if( _order_idx >= OrderList( side ).Count ) {
	return false;
}

Order order = OrderList( side )[_order_idx];
HexCoor location = order.Location();

if( !location.IsValid() ) {
	return false;
}

if( HexCoor.Range( hex, location ) <= 2 ) {
	return false;
}

return Deploy( hex, location, position, ref number, path );
}

/// <summary>
/// A unit already in a mine-flagged hex does nothing here. Otherwise it heads for a hex that
/// NeedToClear accepts in the square box of radius 5 around it, the last one Select() accepts
/// winning.
/// </summary>
private bool MineClearingOps( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
if( HasHexFlag( hex, XMineFlags ) ) {
	return false;
}

Clash.Selection select = new Clash.Selection();
HexCoor best = new HexCoor( -1, -1 );
int range = 5;

int t_min_x;
int t_max_x;
int t_min_y;
int t_max_y;
MakeBox( hex, range, out t_min_x, out t_max_x, out t_min_y, out t_max_y );

HexCoor to = new HexCoor( -1, -1 );

for( int cx = t_min_x; cx <= t_max_x; cx++ ) {
	for( int cy = t_min_y; cy <= t_max_y; cy++ ) {
		to.Set( cx, cy );

		if( NeedToClear( to ) && select.Select() ) {
			best.Set( to );
		}
	}
}

return best.IsValid() && Deploy( hex, best, position, ref number, path );
}

/// <summary>
/// A hex needs clearing when it is mined, clearing is not already under way, and the enemy does not
/// top it. Hexes topped by the moving side always qualify. Unoccupied ones qualify when Danger
/// exceeds 1 or the ground is beach.
/// </summary>
private bool NeedToClear( HexCoor hex ) {
SideValue side = Now.CurrentSide();
SideValue other = Misc.OtherSide( side );

if( !HasHexFlag( hex, XMineFlags ) ) {
	return false;
}

if( HasMineClearing( hex ) ) {
	return false;
}

if( TopSide( hex ) == other ) {
	return false;
}

if( TopSide( hex ) == side ) {
	return true;
}

if( Danger( hex ) > 1 ) {
	return true;
}

if( Ground( hex ) == Terrain.XBeachHex ) {
	return true;
}

return false;
}

/// <summary>
/// Acts only when the moving side has no rail capacity and the other side has some, so rail damage
/// is never done by a side with rail capacity of its own.
/// </summary>
private bool RailDamageOps( int[] position, int number, HexCoor hex,
 List <HexCoor> path ) {
SideValue side = Now.CurrentSide();
SideValue other = Misc.OtherSide( side );

if( _pdata.RailCapacity( side ) == 0 && _pdata.RailCapacity( other ) != 0 &&
 DamageRailI( hex, position, number ) ) {
	path.Add( hex );
	IsInterrupted( position, number, hex );
	return true;
}

return false;
}

/// <summary>
/// Same resumable hex-by-hex scan as the attack version, but each counter goes through the defend
/// rules.
/// </summary>
private bool DefendDeploy( List <HexCoor> path, int[] position, ref int number ) {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
Item org = order.Org();

while( _move_scan.IsValid() ) {
	for( int idx = 0; idx < Counters( _move_scan ).Count; idx++ ) {
		Counter counter = Counters( _move_scan )[idx];
		UnitItem unit = counter.Unit;

		position[0] = idx;
		number = 1;

		if( org.Controls( unit ) && DefendDeploy( position, ref number, _move_scan, path ) ) {
			return true;
		}
	}

	NextMoveScan();
}

return false;
}

/// <summary>
/// Falls back when the counter carries XFortHex, or has flag 0x00000002 and a 100-sided roll is at
/// most DisruptedFallback (for example a roll of 30 or less with the value 30), or SurroundDanger
/// holds. Otherwise front-line units take a slot on the defence line and others get the supporting
/// actions.
/// </summary>
private bool DefendDeploy( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
Counter counter = Counters( hex )[position[0]];
UnitItem unit = counter.Unit;
int disrupted_fallback = _ai_data.DisruptedFallback;

if( counter.HasFlag( XFortHex ) ||
 ( counter.HasFlag( 0x00000002 ) && Misc.DieRoll( 100 ) <= disrupted_fallback ) ||
 SurroundDanger( hex ) ) {
	return Fallback( hex, position, ref number, _ai_data.Fallback, path );
}

if( !ShouldDeploy( counter, hex ) ) {
	return false;
}

if( unit.IsFrontLine() ) {
	return DefendFrontLine( position, ref number, hex, path );
}

return DefendSupporting( position, ref number, hex, path );
}

/// <summary>
/// Uses the same exclusions as ShouldMarch but admits only engaged units or units near the front
/// line, the exact units ShouldMarch turns away. A unit is therefore marched or deployed, never
/// both, under one order.
/// </summary>
private bool ShouldDeploy( Counter counter, HexCoor hex ) {
UnitItem unit = counter.Unit;

if( unit.Class == ClassValue.XRailClass ) {
	return false;
}

if( counter.HasFlag( 0x00280040 ) ) {
	return false;
}

if( counter.HasScratch( 6 ) ) {
	return false;
}

return UnitIsEngaged( counter, hex ) || NearFrontLine( hex );
}

/// <summary>
/// A front-line unit first tries Occupy and MoveOnFoot, then takes the current slot of _front_line.
/// Slots fill to _use_multiple units before _front_idx moves on; for example, with _use_multiple 2
/// and one unit already present, one more unit is sent there. Once every slot is full, remaining
/// units dig in where they are.
/// </summary>
private bool DefendFrontLine( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
if( Occupy( position, ref number, hex, path ) ) {
	return true;
}

if( MoveOnFoot( position, ref number, hex, path ) ) {
	return true;
}

if( _front_idx >= _front_line.Count ) {
	return DeTruck( position, number, hex, path, true );
}

HexCoor front = _front_line[_front_idx];

// Moving to a new slot recounts the front-line units already standing there, so slots that are
// already occupied are skipped without sending anyone.
while( _committed >= _use_multiple ) {
	_front_idx++;

	if( _front_idx >= _front_line.Count ) {
		return DeTruck( position, number, hex, path, true );
	}

	front = _front_line[_front_idx];
	_committed = TotalFrontLine( front, new List <ClassValue>(), false );
}

bool combined = false;

// A unit on an objective it must keep, or on a slot before the current one, is not sent elsewhere;
// it falls through to digging in.
if( !IsAbandoningLine( hex ) ) {
	Counter counter = Counters( hex )[position[0]];

	// Units in fortifications that are not engaged stay and dig in rather than move to the line.
	if( !UnitIsEngaged( counter, hex ) && HasHexFlag( hex, XFortifications ) ) {
		return DeTruck( position, number, hex, path, true );
	}

	// In combined mode, counters with XNonPersistHex in a hex the moving side tops keep combining
	// while CombineI succeeds. Combining counts as an action even if the unit then does not move.
	if( _use_combined ) {
		while( counter.HasFlag( XNonPersistHex ) && TopSide( hex ) == Now.CurrentSide() &&
		 CombineI( hex, position, number ) ) {
			combined = true;
		}
	}

	// The slot's count rises before Deploy is tried, so a failed deploy still uses up one place in
	// that slot.
	_committed++;

	if( Deploy( hex, front, position, ref number, path ) ) {
		return true;
	}
}

if( DeTruck( position, number, hex, path, true ) ) {
	return true;
}

if( combined ) {
	path.Clear();
	path.Add( hex );
	return true;
}

return false;
}

/// <summary>
/// Leaving would abandon the hex when this is its only front-line unit, the hex has a positive
/// objective value, and Danger is below HighSafety, unless Danger is already at LowSafety with
/// other units present. Example: one unit, objective value 5, Danger under LowSafety: abandoning,
/// so the unit stays.
/// </summary>
private bool IsAbandoning( HexCoor hex ) {
if( TotalFrontLine( hex, new List <ClassValue>(), false ) > 1 ) {
	return false;
}

Objective objec = GetObjective( hex );

if( objec.Value <= 0 ) {
	return false;
}

if( Danger( hex ) >= _ai_data.LowSafety && TotalUnits( hex ) > 1 ) {
	return false;
}

if( Danger( hex ) >= _ai_data.HighSafety ) {
	return false;
}

return true;
}

/// <summary>
/// Besides IsAbandoning, a unit standing on a line slot before _front_idx is treated as already in
/// place. The scan stops at _front_idx, so later slots do not count.
/// </summary>
private bool IsAbandoningLine( HexCoor hex ) {
if( IsAbandoning( hex ) ) {
	return true;
}

for( int idx = 0; idx < _front_line.Count; idx++ ) {
	if( idx == _front_idx ) {
		return false;
	}

	HexCoor front = _front_line[idx];

	if( front == hex ) {
		return true;
	}
}

return false;
}

/// <summary>
/// Moves the selected counters from from toward to, one path step at a time. On return, path holds
/// from and the hexes entered. Returns true if they moved, changed travel form or left the map.
/// Attack mode marks the units before any path is found, so a unit that cannot move is not retried
/// on later calls.
/// </summary>
private bool Deploy( HexCoor from, HexCoor to, int[] position, ref int number,
 List <HexCoor> path ) {
bool have_vehicle = HaveVehicle( position, number, from );
bool have_supply = HaveSupply( position, number, from );

// A whole stack does not leave a valuable objective, or a hex carrying 0x0000000C, at low Danger;
// see ShouldLeave.
if( !ShouldLeave( from, have_vehicle, number ) ) {
	return false;
}

if( _deploy_mode == DeployMode.XAttackDeploy ) {
	MarkMoved( position, number, from );
}

if( !DeployPath( from, to, position, number, path ) ) {
	return false;
}

// The first step must be legal for zone of control, stacking and travel state before any mode
// change is made.
if( !CanLeave( from, position, number, path ) ) {
	path.Clear();
	return false;
}

bool travelled = false;
bool should_stop = false;

// Water routes skip FromTravel, so units keep their current form when the first step is onto
// water.
if( !IsWaterPath( path ) ) {
	travelled = FromTravel( position, number, from, ref should_stop );
}

// A counter that cannot continue aborts the move only where Danger is 2 or less; elsewhere the
// move goes ahead.
if( should_stop && Danger( from ) <= 2 ) {
	path.Clear();
	return false;
}

// If the mode switch itself is interrupted, the action ends with path holding only the start hex.
if( travelled && IsInterruptedInt( position, number, from ) ) {
	path.Clear();
	path.Add( new HexCoor( from ) );
	return true;
}

HexCoor current = new HexCoor( from );
int idx = 0;

while( idx < path.Count ) {
	HexCoor next = path[idx];

	if( next == current ) {
		idx++;
		continue;
	}

	// Checked at each hex, so a move also stops on an intermediate objective hex that the stack
	// should not leave.
	if( !ShouldLeave( current, have_vehicle, number ) ) {
		break;
	}

	// A step over a river or onto terrain the class cannot cross switches the counters first, and
	// an interruption from that switch ends the move at the current hex.
	if( NeedToTravel( position, number, current, next ) ) {
		travelled = true;

		if( IsInterruptedInt( position, number, current ) ) {
			break;
		}
	}

	if( !ShouldEnter( position, number, current, next, have_supply ) ||
	 !MoveI( current, next, position, number ) ) {
		break;
	}

	current.Set( next );
	idx++;

	if( IsInterruptedInt( position, number, next ) ) {
		break;
	}
}

// The unwalked tail is removed, so path ends at the hex where the units stopped.
while( idx < path.Count ) {
	path.RemoveAt( idx );
}

UpdateSpottedHex( current );

if( CheckExit( current, position, ref number ) ) {
	return true;
}

// Units that moved, or that changed form without being interrupted, are marked; an interrupted
// mode change in place leaves them available.
if( current != from || ( travelled && !HasInterrupted( position, number, from ) ) ) {
	MarkMoved( position, number, current );
}

if( current != from ) {
	// After arriving, counters leave travel form where Danger is low enough.
	CheckDeTruck( current, position, number );
	return true;
}

if( travelled ) {
	return true;
}

path.Clear();
return false;
}

/// <summary>
/// Fills path from from to to with FastPath. Orders with flag 0x00000004 take whatever FastPath
/// produced. Otherwise a failed search is accepted only through ForcePath for orders with flag
/// 0x00000001. avoid is true except in attack deployment.
/// </summary>
private bool DeployPath( HexCoor from, HexCoor to, int[] position, int number,
 List <HexCoor> path ) {
bool avoid = _deploy_mode != DeployMode.XAttackDeploy;
bool force = false;
bool any_path = false;
SideValue side = Now.CurrentSide();

if( _order_idx < OrderList( side ).Count ) {
	Order order = OrderList( side )[_order_idx];
	force = order.HasFlag( 0x00000001 );
	any_path = order.HasFlag( 0x00000004 );
}

if( any_path ) {
	FastPath( from, to, position, number, path, false, avoid );
} else if( FastPath( from, to, position, number, path, false, avoid ) != 0 &&
 !ForcePath( from, to, path, force ) ) {
	return false;
}

return true;
}

/// <summary>
/// Decides whether the group may take the step from from to to. A supply group never steps from
/// Danger above Visibility() to Danger within it. Most steps are allowed, and the checks below
/// apply only when entering a Danger-1 hex in the moving side's zone of control from a hex with
/// Danger other than 1.
/// </summary>
private bool ShouldEnter( int[] position, int number, HexCoor from, HexCoor to,
 bool have_supply ) {
if( have_supply && Danger( to ) <= Visibility() && Danger( from ) > Visibility() ) {
	return false;
}

if( Danger( to ) != 1 ) {
	return true;
}

if( !InZOC( to, Now.CurrentSide() ) ) {
	return true;
}

if( Danger( from ) == 1 ) {
	return true;
}

for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( from )[position[idx]];
	UnitItem unit = counter.Unit;

	// Anti-tank and heavy anti-air counters carrying XRubbleHex do not make that step.
	if( ( unit.Type == TypeValue.XAntiTankType || unit.Type == TypeValue.XHvyAntiAirType ) &&
	 counter.HasFlag( XRubbleHex ) ) {
		return false;
	}

	// Guided units with HardRange 2 refuse when the target terrain has elevation 0 and
	// Visibility() exceeds 1, or when the counter has flag 0x00000002.
	if( unit.Type == TypeValue.XGuidedType && unit.HardRange == 2 &&
	 ( ( _pdata.Elevation( Ground( to ) ) == 0 && Visibility() > 1 ) ||
	 counter.HasFlag( 0x00000002 ) ) ) {
		return false;
	}
}

if( TopSide( to ) == TopSide( from ) ) {
	return true;
}

Objective objec = GetObjective( to );

if( objec.Value != 0 ) {
	return true;
}

// A vehicle whose movement plus firing cost reaches its allowance and that carries a bit of
// 0x00008082 enters only a quarter of the time. For example Movement 6, FiringCost 2 and Allowance
// 8 give 8 against 8.
for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( from )[position[idx]];

	if( IsVehicle( counter ) &&
	 counter.Movement + FiringCost( counter ) >= Allowance( counter ) &&
	 counter.HasFlag( 0x00008082 ) ) {
		return Misc.random() < 0.25;
	}
}

return true;
}

/// <summary>
/// True if any selected counter is a vehicle; ShouldLeave uses this to let vehicle stacks leave
/// hexes flagged 0x0000000C.
/// </summary>
private bool HaveVehicle( int[] position, int number, HexCoor hex ) {
for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( hex )[position[idx]];

	if( IsVehicle( counter ) ) {
		return true;
	}
}

return false;
}

/// <summary>
/// True if any selected counter is of supply type; ShouldEnter then keeps the group out of hexes
/// with Danger within Visibility().
/// </summary>
private bool HaveSupply( int[] position, int number, HexCoor hex ) {
for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( hex )[position[idx]];
	UnitItem unit = counter.Unit;

	if( unit.Type == TypeValue.XSupplyType ) {
		return true;
	}
}

return false;
}

/// <summary>
/// Switches counters with TravelModeI when the step crosses a river (units without flag 0x00000004
/// and not in XRubbleHex) or enters terrain with zero move cost for a non-rail class. _is_atguns is
/// managed as in ToTravel.
/// </summary>
private bool NeedToTravel( int[] position, int number, HexCoor from, HexCoor to ) {
_is_atguns = true;
bool result = false;

if( HasRiver( from, to ) ) {
	for( int idx = 0; idx < number; idx++ ) {
		Counter counter = Counters( from )[position[idx]];
		UnitItem unit = counter.Unit;
		_position[0] = position[idx];

		if( !unit.HasFlag( 0x00000004 ) && !counter.HasFlag( XRubbleHex ) &&
		 TravelModeI( from, _position, 1 ) ) {
			result = true;

			if( !IsTravelATGun( counter ) ) {
				_is_atguns = false;
			}
		}
	}
}

Terrain ground = Ground( to );

for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( from )[position[idx]];
	UnitItem unit = counter.Unit;
	ClassValue class_id = unit.Class;
	_position[0] = position[idx];

	if( class_id != ClassValue.XRailClass && _pdata.MoveCost( ground, class_id ) == 0 &&
	 !counter.HasFlag( XRubbleHex ) && TravelModeI( from, _position, 1 ) ) {
		result = true;

		if( !IsTravelATGun( counter ) ) {
			_is_atguns = false;
		}
	}
}

return result;
}

/// <summary>
/// Looks only at the first two entries of path: true if a river separates them or either terrain
/// has zero move cost for any selected counter's class.
/// </summary>
private bool CrossesRiverOrBad( HexCoor from, int[] position, int number,
 List <HexCoor> path ) {
HexCoor last = new HexCoor( -1, -1 );

for( int step = 0; step < 2 && step < path.Count; step++ ) {
	HexCoor hex = path[step];

	if( last.IsValid() && HasRiver( last, hex ) ) {
		return true;
	}

	Terrain ground = Ground( hex );

	for( int idx = 0; idx < number; idx++ ) {
		Counter counter = Counters( from )[position[idx]];
		UnitItem unit = counter.Unit;
		ClassValue class_id = unit.Class;

		if( _pdata.MoveCost( ground, class_id ) == 0 ) {
			return true;
		}
	}

	last.Set( hex );
}

return false;
}

/// <summary>
/// Tries the defensive role actions in order, and the first one that acts ends the call: bridging
/// for flag 0x00000010, recon, HQ, ditch work (engineers, only while _acting), rail damage,
/// anti-tank placement, guided helicopters, artillery repositioning for flag 0x00000001, and
/// leaving a beach. Units with none of these are handled by DeTruck.
/// </summary>
private bool DefendSupporting( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
Counter counter = Counters( hex )[position[0]];
UnitItem unit = counter.Unit;
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();

if( unit.HasFlag( 0x00000010 ) ) {
	if( BridgeOperations( position, ref number, hex, path ) ) {
		return true;
	}

	if( AltBridgeOperations( position, ref number, hex, path ) ) {
		return true;
	}
}

if( unit.Type == TypeValue.XReconType && ReconMovement( position, ref number, hex, path ) ) {
	return true;
}

if( unit.IsHQ() && HQMovement( position, ref number, hex, dest, path ) ) {
	return true;
}

if( unit.Type == TypeValue.XEngineerType && _acting &&
 DitchOperations( position, ref number, hex, path ) ) {
	return true;
}

if( CanMineClear( counter ) && RailDamageOps( position, number, hex, path ) ) {
	return true;
}

if( unit.Type == TypeValue.XAntiTankType || unit.Type == TypeValue.XHvyAntiAirType ) {
	if( AntiTankMovement( position, ref number, hex, path ) ) {
		return true;
	}
}

if( unit.Class == ClassValue.XHelicopterClass && unit.Type == TypeValue.XGuidedType &&
 HelicopterMovement( position, ref number, hex, path ) ) {
	return true;
}

if( unit.Type == TypeValue.XArtilleryType || unit.Type == TypeValue.XHvyArtilleryType ||
 unit.Type == TypeValue.XSiegeGunType ) {
	if( unit.HasFlag( 0x00000001 ) && ArtMovement( position, ref number, hex, dest, path ) ) {
		return true;
	}
}

if( ExitBeach( position, ref number, hex, path ) ) {
	return true;
}

if( StayTravel( counter, hex ) ) {
	return false;
}

return DeTruck( position, number, hex, path );
}

/// <summary>
/// Looks within range 3 for an empty objective hex of the moving side's own with positive value and
/// Danger at most HighSafety, and deploys to the last one Select() accepts. The square box from
/// MakeBox is trimmed to true hex range by the range test.
/// </summary>
private bool Occupy( int[] position, ref int number, HexCoor hex, List <HexCoor> path ) {
HexCoor best = new HexCoor( -1, -1 );
SideValue side = Now.CurrentSide();

int t_min_x;
int t_max_x;
int t_min_y;
int t_max_y;
MakeBox( hex, 3, out t_min_x, out t_max_x, out t_min_y, out t_max_y );

Clash.Selection select = new Clash.Selection();
HexCoor to = new HexCoor( -1, -1 );

for( int cx = t_min_x; cx <= t_max_x; cx++ ) {
	for( int cy = t_min_y; cy <= t_max_y; cy++ ) {
		to.Set( cx, cy );
		int range = HexCoor.Range( hex, to );
		Objective objec = GetObjective( to );

		if( objec.Side() == side && objec.Value > 0 && TotalUnits( to ) == 0 &&
		 range <= 3 && Danger( to ) <= _ai_data.HighSafety && select.Select() ) {
			best.Set( to );
		}
	}
}

if( best.IsValid() && Deploy( hex, best, position, ref number, path ) ) {
	return true;
}

return false;
}

/// <summary>
/// In fortifications or at Danger 2 or less the unit only switches out of travel form or digs in.
/// Otherwise it deploys to the nearest friendly hex of its org next to enemy armour.
/// </summary>
private bool AntiTankMovement( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
if( HasHexFlag( hex, XFortifications ) || Danger( hex ) <= 2 ) {
	return DeTruck( position, number, hex, path );
}

HexCoor to = FindEnemyArmorDefend( hex );
return to.IsValid() && Deploy( hex, to, position, ref number, path );
}

private bool HelicopterMovement( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
HexCoor to = FindEnemyArmorAttack( hex );
return to.IsValid() && Deploy( hex, to, position, ref number, path );
}

/// <summary>
/// Searches the order's box for hexes that NearEnemyArmor accepts and keeps the closest one under
/// range 9 from from. The first hex at a given range wins, and (-1,-1) is returned when none
/// qualifies.
/// </summary>
private HexCoor FindEnemyArmorDefend( HexCoor from ) {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
Item org = order.Org();
BoundingBox box = order.Box();

if( box.IsEmpty() ) {
	return new HexCoor( -1, -1 );
}

HexCoor best = new HexCoor( -1, -1 );
int min_range = 9;
HexCoor hex = new HexCoor( -1, -1 );

for( int cx = box.LowerX; cx <= box.UpperX; cx++ ) {
	for( int cy = box.LowerY; cy <= box.UpperY; cy++ ) {
		hex.Set( cx, cy );
		int range = HexCoor.Range( hex, from );

		if( NearEnemyArmor( hex, from, org ) && range < min_range ) {
			best.Set( hex );
			min_range = range;
		}
	}
}

return best;
}

/// <summary>
/// Searches a square box of radius 24 for enemy-topped hexes with tracked units and returns the
/// closest one under range 25, the first at a given range winning.
/// </summary>
private HexCoor FindEnemyArmorAttack( HexCoor from ) {
int t_min_x;
int t_max_x;
int t_min_y;
int t_max_y;
MakeBox( from, 24, out t_min_x, out t_max_x, out t_min_y, out t_max_y );

SideValue other = Misc.OtherSide( Now.CurrentSide() );
HexCoor best = new HexCoor( -1, -1 );
int min_range = 25;
HexCoor hex = new HexCoor( -1, -1 );

for( int cx = t_min_x; cx <= t_max_x; cx++ ) {
	for( int cy = t_min_y; cy <= t_max_y; cy++ ) {
		hex.Set( cx, cy );
		int range = HexCoor.Range( hex, from );

		if( TopSide( hex ) == other && HasArmor( hex ) && range < min_range ) {
			best.Set( hex );
			min_range = range;
		}
	}
}

return best;
}

/// <summary>
/// A hex qualifies when the moving side tops it, the order's org is there, it has no tracked unit,
/// holds no anti-tank unit unless it is from itself, and is adjacent to an enemy-topped hex with a
/// tracked unit.
/// </summary>
private bool NearEnemyArmor( HexCoor hex, HexCoor from, Item org ) {
SideValue side = Now.CurrentSide();
SideValue other = Misc.OtherSide( side );

if( TopSide( hex ) != side ) {
	return false;
}

if( !HasOrg( hex, org ) ) {
	return false;
}

if( HasArmor( hex ) ) {
	return false;
}

if( HasAntiTank( hex ) && hex != from ) {
	return false;
}

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( IsHex( dir, hex, ref _thex ) && TopSide( _thex ) == other && HasArmor( _thex ) ) {
		return true;
	}
}

return false;
}

/// <summary>
/// Checks class only, not side; callers combine it with TopSide to find whose armour it is.
/// </summary>
private bool HasArmor( HexCoor hex ) {
foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;

	if( unit.Class == ClassValue.XTrackedClass ) {
		return true;
	}
}

return false;
}

/// <summary>
/// Checks type only, not side; NearEnemyArmor uses it on hexes the moving side tops.
/// </summary>
private bool HasAntiTank( HexCoor hex ) {
foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;

	if( unit.Type == TypeValue.XAntiTankType ) {
		return true;
	}
}

return false;
}

/// <summary>
/// If nothing tops the destination, the recon unit goes there. If the moving side tops it and the
/// unit is elsewhere or not alone there, and its hex's Danger is below HighSafety, it falls back to
/// Danger(dest)+Fallback: with Danger 3 and Fallback 4 it seeks Danger 7.
/// </summary>
private bool ReconMovement( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();
SideValue top = TopSide( dest );

if( top == SideValue.XNoSide ) {
	return Deploy( hex, dest, position, ref number, path );
}

if( top == Now.CurrentSide() && ( hex != dest || TotalUnits( dest ) > 1 ) &&
 Danger( hex ) < _ai_data.HighSafety ) {
	int safety = Danger( dest ) + _ai_data.Fallback;
	return Fallback( hex, position, ref number, safety, path );
}

return false;
}

/// <summary>
/// An HQ first moves to the destination if that has higher Danger. Once spotted, it tries, in
/// order, cover, joining its org when alone, and falling back when Danger is below the Fallback
/// level.
/// </summary>
private bool HQMovement( int[] position, ref int number, HexCoor hex, HexCoor dest,
 List <HexCoor> path ) {
if( Danger( hex ) < Danger( dest ) && Deploy( hex, dest, position, ref number, path ) ) {
	return true;
}

if( IsSpotted( hex ) != SpottedValue.SpottedNo ) {
	if( SeekCover( position, ref number, hex, path ) ) {
		return true;
	}

	if( TotalUnits( hex ) == 1 && SeekFriendly( position, ref number, hex, path ) ) {
		return true;
	}

	int safety = _ai_data.Fallback;

	if( Danger( hex ) < safety && Fallback( hex, position, ref number, safety, path ) ) {
		return true;
	}
}

return false;
}

/// <summary>
/// Artillery moves to the destination when that has higher Danger, and seeks cover when spotted or
/// when ArtDanger reports its hex.
/// </summary>
private bool ArtMovement( int[] position, ref int number, HexCoor hex, HexCoor dest,
 List <HexCoor> path ) {
if( Danger( hex ) < Danger( dest ) && Deploy( hex, dest, position, ref number, path ) ) {
	return true;
}

if( IsSpotted( hex ) != SpottedValue.SpottedNo &&
 SeekCover( position, ref number, hex, path ) ) {
	return true;
}

if( ArtDanger( hex ) && SeekCover( position, ref number, hex, path ) ) {
	return true;
}

return false;
}

/// <summary>
/// Within range 8, looks for a hex not spotted and not spottable by the other side, enterable by
/// the unit's class, free of land mines and reachable by FastPath, with Danger at least that of the
/// best hex so far. danger is raised to each accepted hex's value, so later picks cannot be worse
/// than earlier ones.
/// </summary>
private bool SeekCover( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
HexCoor best = new HexCoor( -1, -1 );
Clash.Selection select = new Clash.Selection();
SideValue other = Misc.OtherSide( Now.CurrentSide() );
int danger = Danger( hex );
Counter counter = Counters( hex )[position[0]];
UnitItem unit = counter.Unit;
ClassValue class_id = unit.Class;
List <ClassValue> classes = new List <ClassValue>();
classes.Add( class_id );

int t_min_x;
int t_max_x;
int t_min_y;
int t_max_y;
MakeBox( hex, 8, out t_min_x, out t_max_x, out t_min_y, out t_max_y );

HexCoor cover = new HexCoor( -1, -1 );

for( int cx = t_min_x; cx <= t_max_x; cx++ ) {
	for( int cy = t_min_y; cy <= t_max_y; cy++ ) {
		cover.Set( cx, cy );

		if( HexCoor.Range( cover, hex ) <= 8 && Danger( cover ) >= danger &&
		 IsSpotted( cover, other ) == SpottedValue.SpottedNo && cover != hex &&
		 !CanBeSpotted( cover, other ) && CanMove( cover, classes ) &&
		 !HasHexFlag( cover, XLandMineFlags ) && FastPath( hex, cover, unit, path ) == 0 &&
		 select.Select() ) {
			best.Set( cover );
			danger = Danger( cover );
		}
	}
}

return best.IsValid() && Deploy( hex, best, position, ref number, path );
}

/// <summary>
/// Moves the unit to a hex within range 3 that holds its org, has at least its current Danger and
/// is free of land mines, the last one Select() accepts winning.
/// </summary>
private bool SeekFriendly( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
SideValue side = Now.CurrentSide();

if( _order_idx >= OrderList( side ).Count ) {
	return false;
}

Order order = OrderList( side )[_order_idx];
Item org = order.Org();
HexCoor best = new HexCoor( -1, -1 );
Clash.Selection select = new Clash.Selection();
int danger = Danger( hex );

int t_min_x;
int t_max_x;
int t_min_y;
int t_max_y;
MakeBox( hex, 3, out t_min_x, out t_max_x, out t_min_y, out t_max_y );

HexCoor to = new HexCoor( -1, -1 );

for( int cx = t_min_x; cx <= t_max_x; cx++ ) {
	for( int cy = t_min_y; cy <= t_max_y; cy++ ) {
		to.Set( cx, cy );

		if( to != hex && HexCoor.Range( to, hex ) <= 3 && Danger( to ) >= danger &&
		 HasOrg( to, org ) && !HasHexFlag( to, XLandMineFlags ) && select.Select() ) {
			best.Set( to );
		}
	}
}

return best.IsValid() && Deploy( hex, best, position, ref number, path );
}

/// <summary>
/// Moves the group to a hex whose Danger reaches safety. First it tries a point on the deploy route
/// toward the order's Location. Failing that, it walks to higher-Danger neighbours, preferring
/// those no farther from Location. If it cannot leave the start, it takes a sideways step that
/// keeps Danger.
/// </summary>
private bool Fallback( HexCoor hex, int[] position, ref int number, int safety,
 List <HexCoor> path ) {
List <ClassValue> classes = new List <ClassValue>();
MakeClassList( classes, hex, position, number );

HexCoor to = new HexCoor( hex );
HexCoor path_hex = PathFallback( hex, position, number, safety );

if( path_hex.IsValid() && Deploy( hex, path_hex, position, ref number, path ) ) {
	return true;
}

// Each accepted step has strictly higher Danger than the last, so no hex repeats and the walk
// ends.
while( Danger( to ) < safety ) {
	HexCoor next = NearNextFallback( to, classes );

	if( !next.IsValid() ) {
		next = NextFallback( to, classes );
	}

	if( !next.IsValid() ) {
		break;
	}

	to.Set( next );
}

// No step was possible; a parallel move is the last option, and without one the unit stays.
if( to == hex ) {
	HexCoor parallel = ParallelFallback( to, classes );

	if( !parallel.IsValid() ) {
		return false;
	}

	to.Set( parallel );
}

return Deploy( hex, to, position, ref number, path );
}

/// <summary>
/// Follows the deploy route to the order's Location and returns the first hex whose Danger reaches
/// safety. With route Danger values 2, 3 and 5 and safety 4, it returns the third hex. Returns
/// Location when no hex on the route is safe enough, and (-1,-1) without a Location or route.
/// </summary>
private HexCoor PathFallback( HexCoor from, int[] position, int number, int safety ) {
HexCoor result = new HexCoor( -1, -1 );
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor location = order.Location();

if( !location.IsValid() || location == from ) {
	return result;
}

List <HexCoor> route = new List <HexCoor>();

if( !DeployPath( from, location, position, number, route ) ) {
	return result;
}

foreach( HexCoor step in route ) {
	if( Danger( step ) >= safety ) {
		return step;
	}
}

return location;
}

/// <summary>
/// Picks a neighbour with Danger at least the current value and above 1, no farther from Location,
/// and enterable by the classes.
/// </summary>
private HexCoor ParallelFallback( HexCoor from, List <ClassValue> list ) {
HexCoor result = new HexCoor( -1, -1 );
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor location = order.Location();

if( !location.IsValid() || location == from ) {
	return result;
}

int range = HexCoor.Range( location, from );
Clash.Selection select = new Clash.Selection();

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( IsHex( dir, from, ref _thex ) && Danger( _thex ) >= Danger( from ) &&
	 Danger( _thex ) > 1 && HexCoor.Range( location, _thex ) <= range &&
	 CanMove( from, _thex, list ) && select.Select() ) {
		result.Set( _thex );
	}
}

return result;
}

/// <summary>
/// Picks a neighbour with strictly higher Danger that is no farther from the order's Location and
/// enterable by the classes.
/// </summary>
private HexCoor NearNextFallback( HexCoor from, List <ClassValue> list ) {
HexCoor result = new HexCoor( -1, -1 );
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor location = order.Location();

if( !location.IsValid() || location == from ) {
	return result;
}

int range = HexCoor.Range( location, from );
Clash.Selection select = new Clash.Selection();

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( IsHex( dir, from, ref _thex ) && Danger( _thex ) > Danger( from ) &&
	 HexCoor.Range( location, _thex ) <= range && CanMove( from, _thex, list ) &&
	 select.Select() ) {
		result.Set( _thex );
	}
}

return result;
}

/// <summary>
/// Like NearNextFallback but without the Location constraint, so it is used only when that one
/// finds nothing.
/// </summary>
private HexCoor NextFallback( HexCoor from, List <ClassValue> list ) {
Clash.Selection select = new Clash.Selection();
HexCoor result = new HexCoor( -1, -1 );

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( IsHex( dir, from, ref _thex ) && Danger( _thex ) > Danger( from ) &&
	 CanMove( from, _thex, list ) && select.Select() ) {
		result.Set( _thex );
	}
}

return result;
}

/// <summary>
/// Works only when the destination has an unbridged river or ditch. An engineer away from the
/// destination goes there if the moving side tops it and it is not fully spotted. One already there
/// starts a bridge unless it carries a 0x00030000 bit.
/// </summary>
private bool BridgeOperations( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();

if( !HasUnbridgedRiverDitch( dest ) ) {
	return false;
}

Counter counter = Counters( hex )[position[0]];

if( hex != dest && TopSide( dest ) == side && IsSpotted( dest ) != SpottedValue.SpottedYes ) {
	return Deploy( hex, dest, position, ref number, path );
}

if( hex == dest && !counter.HasFlag( 0x00030000 ) ) {
	return InitBridge( position, number, hex, path );
}

return false;
}

/// <summary>
/// Applies only to orders with flag 0x00000001 and only where the unit's own hex has an unbridged
/// river or ditch; it tries the destination first, then bridging in place.
/// </summary>
private bool AltBridgeOperations( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();

if( !order.HasFlag( 0x00000001 ) || !HasUnbridgedRiverDitch( hex ) ) {
	return false;
}

Counter counter = Counters( hex )[position[0]];

if( hex != dest && Deploy( hex, dest, position, ref number, path ) ) {
	return true;
}

if( !counter.HasFlag( 0x00030000 ) ) {
	return InitBridge( position, number, hex, path );
}

return false;
}

/// <summary>
/// Chooses a bridging direction in three passes of falling strictness. The first excludes problem
/// ground and land mines across, the second allows problem ground, the third also allows mines. A
/// hexside next to an existing friendly bridging counter is always excluded.
/// </summary>
private bool InitBridge( int[] position, int number, HexCoor hex, List <HexCoor> path ) {
DirectionValue best = DirectionValue.NoDir;
Clash.Selection select = new Clash.Selection();

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( IsHex( dir, hex, ref _thex ) && HasUnbridgedRiverDitch( hex, _thex ) &&
	 !IsProblemGround( _thex ) && !HasHexFlag( _thex, XLandMineFlags ) &&
	 !IsAdjacentBuilding( hex, _thex ) && select.Select() ) {
		best = dir;
	}
}

if( best == DirectionValue.NoDir ) {
	for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
	 dir = Direction.Next( dir ) ) {
		if( IsHex( dir, hex, ref _thex ) && HasUnbridgedRiverDitch( hex, _thex ) &&
		 !HasHexFlag( _thex, XLandMineFlags ) && !IsAdjacentBuilding( hex, _thex ) &&
		 select.Select() ) {
			best = dir;
		}
	}
}

if( best == DirectionValue.NoDir ) {
	for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
	 dir = Direction.Next( dir ) ) {
		if( IsHex( dir, hex, ref _thex ) && HasUnbridgedRiverDitch( hex, _thex ) &&
		 !IsAdjacentBuilding( hex, _thex ) && select.Select() ) {
			best = dir;
		}
	}
}

if( best != DirectionValue.NoDir && BridgeBuildI( hex, position, number, best ) ) {
	path.Add( hex );
	IsInterrupted( position, number, hex );
	return true;
}

return false;
}

/// <summary>
/// Applies when the destination has a tank ditch: the unit heads there if the moving side tops it,
/// and once on the destination it works on the ditch.
/// </summary>
private bool DitchOperations( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();

if( TankDitch( dest ).IsEmpty() ) {
	return false;
}

if( hex != dest && TopSide( dest ) == side ) {
	return Deploy( hex, dest, position, ref number, path );
}

if( hex == dest ) {
	return DamageDitch( position, number, hex, path );
}

return false;
}

/// <summary>
/// Picks a ditch hexside of hex that is not already damaged and calls DamageI on it. Success
/// reports the direction through _damage. Digging without completion still counts as an action,
/// with path holding only this hex.
/// </summary>
private bool DamageDitch( int[] position, int number, HexCoor hex, List <HexCoor> path ) {
DirectionValue best = DirectionValue.NoDir;
Clash.Selection select = new Clash.Selection();

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( IsHex( dir, hex, ref _thex ) && TankDitch( hex ).Has( dir ) &&
	 !BridgeDamage( hex ).Has( dir ) && select.Select() ) {
		best = dir;
	}
}

bool is_digging = false;

if( best != DirectionValue.NoDir && DamageI( hex, position, number, best, ref is_digging ) ) {
	path.Clear();
	path.Add( hex );
	_damage = best;
	return true;
}

if( is_digging ) {
	path.Clear();
	path.Add( hex );
	return true;
}

return false;
}

/// <summary>
/// Checks the hexes around the crossing from both ends, so a bridging counter working next to
/// either side blocks the choice.
/// </summary>
private bool IsAdjacentBuilding( HexCoor from, HexCoor to ) {
HexCoor far = new HexCoor( to );
return IsBuilding( from, far ) || IsBuilding( far, from );
}

/// <summary>
/// Tests the neighbour toward to and the neighbours on both sides of it for a friendly counter
/// bridging to or from from.
/// </summary>
private bool IsBuilding( HexCoor from, HexCoor to ) {
DirectionValue dir = Direction.FromTo( from, to );

if( IsHex( dir, from, ref _thex ) &&
 ( IsBuildingHex( _thex, from ) || IsBuildingHex( from, _thex ) ) ) {
	return true;
}

DirectionValue cdir = Direction.Clockwise( dir );

if( IsHex( cdir, from, ref _thex ) &&
 ( IsBuildingHex( _thex, from ) || IsBuildingHex( from, _thex ) ) ) {
	return true;
}

DirectionValue ccdir = Direction.Counterclock( dir );

if( IsHex( ccdir, from, ref _thex ) &&
 ( IsBuildingHex( _thex, from ) || IsBuildingHex( from, _thex ) ) ) {
	return true;
}

return false;
}

/// <summary>
/// A hex counts only if the moving side tops it and one of its counters has a 0x00030000 bit while
/// facing toward to.
/// </summary>
private bool IsBuildingHex( HexCoor from, HexCoor to ) {
if( TopSide( from ) != Now.CurrentSide() ) {
	return false;
}

DirectionValue dir = Direction.FromTo( from, to );

foreach( Counter counter in Counters( from ) ) {
	if( counter.HasFlag( 0x00030000 ) && counter.Facing == dir ) {
		return true;
	}
}

return false;
}

/// <summary>
/// Marks the units first, so they count as used this phase even when none of the actions apply.
/// Uses position[0]'s counter flags to choose among rail mode, leaving XRubbleHex through
/// TravelModeI, digging in when asked and ShouldDig agrees, or digging in XBridgeDamageHex counters
/// at Danger up to MinDigging. The chosen action is applied to all number counters.
/// </summary>
private bool DeTruck( int[] position, int number, HexCoor hex, List <HexCoor> path,
 bool is_digging = false ) {
MarkMoved( position, number, hex );
Counter counter = Counters( hex )[position[0]];

if( counter.HasFlag( XDemolitionHex ) && RailModeI( hex, position, number ) ) {
	path.Add( hex );
	return true;
}

if( counter.HasFlag( XRubbleHex ) && ShouldDeTruck( counter, hex ) &&
 TravelModeI( hex, position, number ) ) {
	path.Add( hex );
	return true;
}

if( is_digging && !counter.HasFlag( 0x00002040 ) && ShouldDig( hex ) &&
 DiggingInI( hex, position, number ) ) {
	path.Add( hex );
	return true;
}

if( counter.HasFlag( XBridgeDamageHex ) && Danger( hex ) <= _ai_data.MinDigging &&
 DiggingInI( hex, position, number ) ) {
	path.Add( hex );
	return true;
}

return false;
}

/// <summary>
/// Never digs at or below LowDigging, always at or above HighDigging, and in between with a chance
/// that falls as Danger rises. Example: LowDigging 2, HighDigging 6, Danger 4 gives spread 4, true
/// when a random r satisfies 2 &lt; r*4.
/// </summary>
private bool ShouldDig( HexCoor hex ) {
int danger = Danger( hex );

if( danger <= _ai_data.LowDigging ) {
	return false;
}

if( danger >= _ai_data.HighDigging ) {
	return true;
}

int spread = _ai_data.HighDigging - _ai_data.LowDigging;
return danger - _ai_data.LowDigging < Misc.random() * spread;
}

/// <summary>
/// Attack is chosen when the destination is the moving side's own objective with negative value, an
/// enemy objective with positive value, or when the nearest occupied hex within Trigger of it is
/// enemy-topped. Every other case, including no occupied hex nearby, is defence.
/// </summary>
private void DetermineDeploy() {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();
SideValue other = Misc.OtherSide( side );
Objective objec = GetObjective( dest );

if( objec.Value < 0 && objec.Side() == side ) {
	_deploy_mode = DeployMode.XAttackDeploy;
	return;
}

if( objec.Value > 0 && objec.Side() == other ) {
	_deploy_mode = DeployMode.XAttackDeploy;
	return;
}

if( ClosestSide( dest ) == other ) {
	_deploy_mode = DeployMode.XAttackDeploy;
	return;
}

_deploy_mode = DeployMode.XDefendDeploy;
}

/// <summary>
/// Returns the top side of the occupied hex nearest to dest within the Trigger box, the first in
/// scan order on ties, or XNoSide when the box has no occupied hex.
/// </summary>
private SideValue ClosestSide( HexCoor dest ) {
int min_range = int.MaxValue;
SideValue result = SideValue.XNoSide;

int t_min_x;
int t_max_x;
int t_min_y;
int t_max_y;
int trigger = _ai_data.Trigger;
MakeBox( dest, trigger, out t_min_x, out t_max_x, out t_min_y, out t_max_y );

HexCoor hex = new HexCoor( -1, -1 );

for( int cx = t_min_x; cx <= t_max_x; cx++ ) {
	for( int cy = t_min_y; cy <= t_max_y; cy++ ) {
		hex.Set( cx, cy );
		SideValue top = TopSide( hex );

		if( top != SideValue.XNoSide && HexCoor.Range( hex, dest ) < min_range ) {
			result = top;
			min_range = HexCoor.Range( hex, dest );
		}
	}
}

return result;
}

/// <summary>
/// Sets scratch bit 0x00000002 on each selected counter; ResetMoved clears it only for the current
/// order's units, and ResetAllMoved clears it everywhere.
/// </summary>
private void MarkMoved( int[] position, int number, HexCoor hex ) {
for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( hex )[position[idx]];
	counter.AddScratch( 0x00000002 );
}
}

/// <summary>
/// Clears only bit 0x00000002, and only for units the current order controls inside its box;
/// engineer reservations (0x00000004) are kept.
/// </summary>
private void ResetMoved() {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
Item org = order.Org();
BoundingBox box = order.Box();

if( box.IsEmpty() ) {
	return;
}

HexCoor hex = new HexCoor( -1, -1 );

for( int cx = box.LowerX; cx <= box.UpperX; cx++ ) {
	for( int cy = box.LowerY; cy <= box.UpperY; cy++ ) {
		hex.Set( cx, cy );

		foreach( Counter counter in Counters( hex ) ) {
			UnitItem unit = counter.Unit;

			if( org.Controls( unit ) ) {
				counter.DelScratch( 0x00000002 );
			}
		}
	}
}
}

/// <summary>
/// Clears both scratch bits (mask 6) on every counter of the map.
/// </summary>
private void ResetAllMoved() {
HexCoor hex = new HexCoor( -1, -1 );

for( int cx = 0; cx < Width; cx++ ) {
	for( int cy = 0; cy < Height; cy++ ) {
		hex.Set( cx, cy );

		foreach( Counter counter in Counters( hex ) ) {
			counter.DelScratch( 6 );
		}
	}
}
}

/// <summary>
/// On road hexes, sums the stack value of counters already marked and carrying XRubbleHex. Example:
/// with MaxRoad 4, three such counters of value 2 total 6 and block further entry.
/// </summary>
private bool MovingUnits( HexCoor hex ) {
if( !HasRoad( hex ) ) {
	return false;
}

int total = 0;

foreach( Counter counter in Counters( hex ) ) {
	if( counter.HasScratch( 0x00000002 ) && counter.HasFlag( XRubbleHex ) ) {
		total += StackValue( counter );
	}
}

return total > _pdata.MaxRoad();
}

/// <summary>
/// Only orders for the side now moving restart the scan; the one-shot scans keep their state
/// because FirstMoveScan, not FirstMoveScanAll, is used.
/// </summary>
private void AddNewOrder( Order order, bool replace ) {
base.AddNewOrder( order, replace );

Item org = order.Org();
SideValue org_side = org.Side();

if( org_side != Now.CurrentSide() ) {
	return;
}

_order_idx = 0;
_march_pass = MarchPass.XAdvanceMarch;
_deploy_mode = DeployMode.XNoDeploy;
FirstMoveScan();
}

/// <summary>
/// A counter counts as engaged when its hex's Danger is at most 3, or at most SoftRange for units
/// with flag 0x00000001: SoftRange 6 with Danger 5 is engaged. Counters with XFortHex never count.
/// </summary>
private bool UnitIsEngaged( Counter counter, HexCoor hex ) {
UnitItem unit = counter.Unit;

if( counter.HasFlag( XFortHex ) ) {
	return false;
}

int danger = Danger( hex );
int range = 3;

if( unit.HasFlag( 0x00000001 ) ) {
	range = unit.SoftRange;
}

if( danger <= range ) {
	return true;
}

return false;
}

/// <summary>
/// Only steps toward lower Danger are checked; any counter that UnitIsTooClose rejects stops the
/// group.
/// </summary>
private bool TooClose( int[] position, int number, HexCoor from, HexCoor to ) {
if( Danger( to ) >= Danger( from ) ) {
	return false;
}

for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( from )[position[idx]];

	if( UnitIsTooClose( counter, from ) ) {
		return true;
	}
}

return false;
}

/// <summary>
/// Builds a threshold and reports the counter too close when Danger is at most it. It starts at
/// LowSafety, is raised to half the SoftRange rounded up for flag 0x00000001 units (SoftRange 7
/// gives 4), is set to 2 for recon, to DeceptionRange for XVacatedHex units, and to HighSafety for
/// HQs without a parent or under a battalion-or-below org. Later rules override earlier ones.
/// </summary>
private bool UnitIsTooClose( Counter counter, HexCoor hex ) {
UnitItem unit = counter.Unit;

int danger = Danger( hex );
int safe = _ai_data.LowSafety;
if( unit.HasFlag( 0x00000001 ) ) {
	int range = unit.SoftRange / 2 + unit.SoftRange % 2;

	if( range > safe ) {
		safe = range;
	}
}

if( unit.Type == TypeValue.XReconType ) {
	// move away from front to safety
	safe = 2;
}

if( unit.HasFlag( XVacatedHex ) ) {
	safe = _pdata.DeceptionRange( unit.Side() );
}

Item org = unit.Up;

if( unit.IsHQ() ) {
	if( org == null || org.Category <= CategoryValue.XBattalionValue ) {
		safe = _ai_data.HighSafety;
	}
}

if( danger > safe ) { 
	return false;
}

return true;
}

/// <summary>
/// All three checks are evaluated before combining, so each runs even when an earlier one already
/// reports an interruption. TripWire is skipped while _is_atguns is set.
/// </summary>
private bool IsInterrupted( int[] position, int number, HexCoor hex ) {
bool mine = IsMineAttack( position, number, hex );
bool trip = !_is_atguns && TripWire( hex, true );
bool wired = IsWired( hex );

if( mine || trip ) {
	return true;
}

return wired;
}

/// <summary>
/// Also evaluates interdiction and deception, all three before combining, on top of IsInterrupted.
/// </summary>
private bool IsInterruptedInt( int[] position, int number, HexCoor hex ) {
bool is_interrupted = IsInterrupted( position, number, hex );
bool interdicted = IsInterdiction( hex );
bool deceived = IsDeception( position, number, hex );

if( is_interrupted || interdicted ) {
	return true;
}

return deceived;
}

/// <summary>
/// Unlike the Int version this only reads results already recorded (TrippedFire, Interdicted,
/// Deceived) besides the mine check.
/// </summary>
private bool HasInterrupted( int[] position, int number, HexCoor hex ) {
return IsMineAttack( position, number, hex ) || TrippedFire() ||
 Interdicted || Deceived;
}

/// <summary>
/// Sums the per-hex counts over the order's box, filling classes along the way; an empty box gives
/// 0.
/// </summary>
private int TotalFrontLine( List <ClassValue> classes, bool use_combined ) {
int result = 0;
SideValue side = Now.CurrentSide();

Order order = OrderList( side )[_order_idx];
BoundingBox box = order.Box();

if( box.IsEmpty() ) {
	return 0;
}

HexCoor hex = new HexCoor( -1, -1 );

for( int cx = box.LowerX; cx <= box.UpperX; cx++ ) {
	for( int cy = box.LowerY; cy <= box.UpperY; cy++ ) {
		hex.Set( cx, cy );
		result += TotalFrontLine( hex, classes, use_combined );
	}
}

return result;
}

/// <summary>
/// Counts front-line counters the order controls, skipping any with a bit of 0x00280000. With
/// use_combined, the sub-units of XNonPersistHex counters add to the count. One class per counted
/// counter is appended.
/// </summary>
private int TotalFrontLine( HexCoor hex,
 List <ClassValue> classes, bool use_combined = false ) {
int result = 0;
SideValue side = Now.CurrentSide();

Order order = OrderList( side )[_order_idx];
Item org = order.Org();

foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;

	if( !org.Controls( unit ) || !unit.IsFrontLine() ||
	 counter.HasFlag( 0x00280000 ) ) {
		continue;
	}

	result++;

	if( use_combined && counter.HasFlag( XNonPersistHex ) ) {
		result += counter.SubUnits.Count;
	}

	classes.Add( unit.Class );
}

return result;
}

/// <summary>
/// Only for AI sides: per-hex small actions come first, then the once-per-reset engineer pull.
/// </summary>
private bool SmallMove( List <HexCoor> path, int[] position, ref int number ) {
if( !IsAI( SideValue.XNoSide ) ) {
	return false;
}

if( ScanSmall( path, position, ref number ) ) {
	return true;
}

if( PullEngineer( path, position, ref number ) ) {
	return true;
}

return false;
}

/// <summary>
/// Walks the whole box of the current order on every call and tries, per hex in this order:
/// auto-combining, naval and water repositioning, supply, rail units, jumps, filling an adjacent
/// empty objective or supply hex, travel switches, flying-unit landing and helicopter takeoff. The
/// first success ends the call.
/// </summary>
private bool ScanSmall( List <HexCoor> path, int[] position, ref int number ) {
SideValue side = Now.CurrentSide();

Order order = OrderList( side )[_order_idx];
BoundingBox box = order.Box();

if( box.IsEmpty() ) {
	return false;
}

HexCoor hex = new HexCoor( -1, -1 );

for( int cx = box.LowerX; cx <= box.UpperX; cx++ ) {
	for( int cy = box.LowerY; cy <= box.UpperY; cy++ ) {
		hex.Set( cx, cy );

		if( AutoCombine( hex, path, position, ref number ) ) {
			return true;
		}

		if( RepositionNaval( path, position, ref number, hex ) ) {
			return true;
		}

		if( RepositionWater( path, position, ref number, hex ) ) {
			return true;
		}

		if( SupplyTactical( path, position, ref number, hex ) ) {
			return true;
		}

		if( MoveRailUnits( path, position, ref number, hex ) ) {
			return true;
		}

		if( JumpMove( path, position, ref number, hex ) ) {
			return true;
		}

		for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
		 dir = Direction.Next( dir ) ) {
			if( IsHex( dir, hex, ref _thex ) && NeedsMove( _thex ) &&
			 SmallMove( hex, _thex, path, position, ref number ) ) {
				return true;
			}
		}

		if( SmallTravel( hex, path, position, ref number ) ) {
			return true;
		}

		if( ObjectiveLand( hex, path, position, ref number ) ) {
			return true;
		}

		if( DangerTakeoff( hex, path, position, ref number ) ) {
			return true;
		}
	}
}

return false;
}

/// <summary>
/// From a hex the moving side tops that is surrounded by the enemy, all flying counters jump two
/// hexes straight out to a hex not topped by the enemy. position must have room for every flying
/// counter in the hex. path gets the start, the hex passed over and the landing hex.
/// </summary>
private bool JumpMove( List <HexCoor> path, int[] position,
 ref int number, HexCoor hex ) {
if( !IsSurrounded( hex ) ) {
	return false;
}

int idx = 0;

number = 0;
foreach( Counter counter in Counters( hex ) ) {
	if( IsFlying( counter ) ) {
		position[number++] = idx;
	}

	idx++;
}

if( number == 0 ) {
	return false;
}

SideValue side = TopSide( hex );
SideValue other = Misc.OtherSide( side );

HexCoor to = new HexCoor( -1, -1 );
HexCoor askew = new HexCoor( -1, -1 );
Clash.Selection select = new Clash.Selection();

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {

	if( !IsHex( dir, hex, ref _thex0 ) || !IsHex( dir, _thex0, ref _thex1 ) ||
	 TopSide( _thex1 ) == other || !select.Select() ) {
		continue;
	}

	askew.Set( _thex0 );
	to.Set( _thex1 );
}

if( to.IsValid() && MoveI( hex, to, position, number ) ) {
	IsInterruptedInt( position, number, to );
	UpdateSpottedHex( to );
	path.Add( hex );
	path.Add( askew );
	path.Add( to );
	return true;
}

// number and path are reset so a failed jump leaves no partial selection for the caller.
number = 0;
path.Clear();
return false;
}

/// <summary>
/// Requires every neighbour on the map to be enemy-topped; neighbours off the map do not count
/// against it.
/// </summary>
private bool IsSurrounded( HexCoor hex ) {
if( TopSide( hex ) != Now.CurrentSide() ) {
	return false;
}

SideValue other = Misc.OtherSide( TopSide( hex ) );

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
 dir = Direction.Next( dir ) ) {
	if( IsHex( dir, hex, ref _thex ) && TopSide( _thex ) != other ) {
		return false;
	}
}

return true;
}

/// <summary>
/// Tries each counter of the hex alone; idx follows the foreach order, which must match
/// Counters(hex) indexing.
/// </summary>
private bool SupplyTactical( List <HexCoor> path, int[] position,
 ref int number, HexCoor hex ) {
int idx = 0;

foreach( Counter counter in Counters( hex ) ) {
	position[0] = idx;
	number = 1;

	if( SupplyTactical( position, ref number, path, hex ) ) {
		return true;
	}

	idx++;
}

return false;
}

/// <summary>
/// Only moving supply units of the side now moving act. If some needing hex has this unit as its
/// closest supply, it switches form in place when within SoftRange, else heads there. Without such
/// a hex, a spotted unit seeks cover.
/// </summary>
private bool SupplyTactical( int[] position, ref int number,
 List <HexCoor> path, HexCoor hex ) {
Counter counter = Counters( hex )[position[0]];
UnitItem unit = counter.Unit;

if( unit.Type != TypeValue.XSupplyType || unit.Speed == 0 ||
 unit.Side() != Now.CurrentSide() ) {
	return false;
}

HexCoor dest;

if( FindNeed( hex, out dest ) && dest.IsValid() ) {
	int range = HexCoor.Range( hex, dest );

	if( range <= unit.SoftRange ) {
		return DeTruck( position, number, hex, path );
	}

	if( Deploy( hex, dest, position, ref number, path ) ) {
		return true;
	}
} else if( IsSpotted( hex ) != SpottedValue.SpottedNo &&
 SeekCover( position, ref number, hex, path ) ) {
	return true;
}

return false;
}

/// <summary>
/// Only counters with flag 0x80000000 act, and only when FastPath reports a non-zero result for the
/// route to the destination.
/// </summary>
private bool MoveOnFoot( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
Counter counter = Counters( hex )[position[0]];

if( !counter.HasFlag( 0x80000000 ) ) {
	return false;
}

SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();

if( dest.IsValid() && FastPath( hex, dest, position, number, path, false, true ) != 0 ) {
	return Deploy( hex, dest, position, ref number, path );
}

return false;
}

/// <summary>
/// Returns the first hex in scan order that the moving side tops, that needs supply and for which
/// hex is the closest supply; to is left on the last hex checked when none qualifies.
/// </summary>
private bool FindNeed( HexCoor hex, out HexCoor to ) {
to = new HexCoor( -1, -1 );
for( int cx = 0; cx < Width; cx++ ) {
	for( int cy = 0; cy < Height; cy++ ) {
		to.Set( cx, cy );

		if( TopSide( to ) != Now.CurrentSide() || !NeedsSupply( to ) ) {
			continue;
		}

		if( IsClosestSup( hex, to ) ) {
			return true;
		}
	}
}

return false;
}

/// <summary>
/// False as soon as another friendly-topped hex with supply lies strictly closer to to; equal
/// distance keeps hex as closest. The search box radius is the distance itself.
/// </summary>
private bool IsClosestSup( HexCoor hex, HexCoor to ) {
int range = HexCoor.Range( hex, to );

int t_min_x;
int t_max_x;
int t_min_y;
int t_max_y;
MakeBox( to, range, out t_min_x, out t_max_x, out t_min_y, out t_max_y );

HexCoor from = new HexCoor( -1, -1 );
for( int cx = t_min_x; cx <= t_max_x; cx++ ) {
	for( int cy = t_min_y; cy <= t_max_y; cy++ ) {
		from.Set( cx, cy );

		if( TopSide( from ) != Now.CurrentSide() || !HasSupply( from ) ) {
			continue;
		}

		if( HexCoor.Range( from, to ) < range ) {
			return false;
		}
	}
}

return true;
}

/// <summary>
/// Naval counters in water hexes whose Danger is at least their maximum range look for a
/// lower-Danger water position and move there.
/// </summary>
private bool RepositionNaval( List <HexCoor> path, int[] position,
 ref int number, HexCoor hex ) {
if( Ground( hex ) != Terrain.XWaterHex ) {
	return false;
}

int idx = 0;

foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;
	ClassValue class_id = unit.Class;
	int max_range;

	if( class_id != ClassValue.XNavalClass ) {
		idx++;
		continue;
	}

	max_range = unit.MaxRange();
	position[0] = idx;
	number = 1;
	HexCoor to;

	if( Danger( hex ) < max_range || !FindNavalPos( max_range, hex, out to ) ||
	 !Deploy( hex, to, position, ref number, path ) ) {
		idx++;
		continue;
	}

	return true;
}

return false;
}

/// <summary>
/// Land units stranded on water without a bridge, and not naval, 0x80000000, 0x00000004 or
/// ferriable, step onto the first adjacent non-water hex that MoveI accepts.
/// </summary>
private bool RepositionWater( List <HexCoor> path, int[] position,
 ref int number, HexCoor hex ) {
if( Ground( hex ) != Terrain.XWaterHex || HasPontoonBridge( hex ) || HasBigBridge( hex ) ) {
	return false;
}

int idx = 0;

foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;
	ClassValue class_id = unit.Class;

	if( class_id == ClassValue.XNavalClass || 
	 counter.HasFlag( 0x80000000 ) ||
	 unit.HasFlag( 0x00000004 ) || unit.CanBeFerried() ) {
		idx++;
		continue;
	}

	position[0] = idx;
	number = 1;

	for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
	 dir = Direction.Next( dir ) ) {
		if( IsHex( dir, hex, ref _thex ) && Ground( _thex ) != Terrain.XWaterHex &&
		 MoveI( hex, _thex, position, 1 ) ) {
			UpdateSpottedHex( _thex );
			path.Add( hex );
			path.Add( _thex );

			return true;
		}
	}

	idx++;
}

return false;
}

/// <summary>
/// Walks to neighbours until Danger falls below max_range, preferring strictly lower Danger and
/// otherwise equal Danger. The 100-step cap ends walks among equal-Danger hexes. Succeeds only if
/// the end hex has lower Danger than the start.
/// </summary>
private bool FindNavalPos( int max_range, HexCoor from, out HexCoor to )  {
to = new HexCoor( -1, -1 );
to.Set( from );

int cycles = 0;

while( Danger( to ) >= max_range && cycles++ < 100 ) {
	HexCoor next_hex = NextNavalPos( to, true );

	if( !next_hex.IsValid() ) {
		next_hex = NextNavalPos( to, false );
	}

	if( !next_hex.IsValid() ) {
		break;
	}

	to.Set( next_hex );
}

if( Danger( to ) < Danger( from ) ) {
	return true;
}

return false;
}

/// <summary>
/// With decrease true only strictly lower Danger is accepted, otherwise lower or equal. Shore,
/// enemy-topped and overstacked hexes are refused.
/// </summary>
private HexCoor NextNavalPos( HexCoor hex, bool decrease ) {
SideValue other = Misc.OtherSide( Now.CurrentSide() );
HexCoor to = new HexCoor( -1, -1 );
Clash.Selection select = new Clash.Selection();

for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
	 dir = Direction.Next( dir ) ) {
 
	if( !IsHex( dir, hex, ref _thex ) || 
	 ( Danger( _thex ) >= Danger( hex ) && 
	 ( decrease || Danger( _thex ) != Danger( hex ) ) ) ||
	 IsShoreHex( _thex ) || TopSide( _thex ) == other || 
	 IsOverstacked( 1, 0, _thex, true, false ) || !select.Select() ) {
		continue;
	}
	
	to.Set( _thex );
}

return to;
}

/// <summary>
/// Controlled rail units or XDemolitionHex counters aim for a Danger band of about MaxRange, times
/// 10 for units without flag 0x00000001 that are not HQs, and at least RailDanger. Example:
/// MaxRange 2 becomes 20. If no position is found, DeTruck is tried.
/// </summary>
private bool MoveRailUnits( List <HexCoor> path, int[] position,
 ref int number, HexCoor hex ) {
SideValue side = Now.CurrentSide();

Order order = OrderList( side )[_order_idx];
Item org = order.Org();
int idx = 0;

foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;

	if( !org.Controls( unit ) ||
	 ( unit.Class != ClassValue.XRailClass && 
	 !counter.HasFlag( XDemolitionHex ) ) ) {
		idx++;
		continue;
	}

	int max_range = unit.MaxRange();
	if( !unit.HasFlag( 0x00000001 ) && !unit.IsHQ() ) {
		max_range *= 10;
	}

	if( max_range < _ai_data.RailDanger ) {
		max_range = _ai_data.RailDanger;
	}

	position[0] = idx;
	number = 1;
	HexCoor to;

	if( FindRailPos( max_range, idx, hex, out to ) &&
	 Deploy( hex, to, position, ref number, path ) ) {
		return true;
	}

	if( DeTruck( position, number, hex, path ) ) {
		return true;
	}

	idx++;
}

return false;
}

/// <summary>
/// Starting from from, it walks down in Danger until at most 3/4 of min_danger when above
/// min_danger, or up until at least 3/4 when below half. With min_danger 20: Danger 30 walks to 15
/// or less, Danger 8 walks to 15 or more, and Danger 12 stays put and gives false.
/// </summary>
private bool FindRailPos( int min_danger, int pos, HexCoor from, out HexCoor to )  {
to = new HexCoor( -1, -1 );
to.Set( from );

// if hex is to dangerous, take it to safety
if( Danger( to ) > min_danger ) {
	while( Danger( to ) > ( 3 * min_danger ) / 4 ) {
		HexCoor next_hex = new HexCoor( -1, -1 );
		Clash.Selection select = new Clash.Selection();

		for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
			 dir = Direction.Next( dir ) ) {
		 
			if( !IsHex( dir, to, ref _thex ) ||
			 Danger( _thex ) >= Danger( to ) ||	!select.Select() ) {
				continue;
			}
			
			next_hex.Set( _thex );
		}

		if( !next_hex.IsValid() ) {
			break;
		}

		to.Set( next_hex );
	}
}

// if hex is too safe, take it to danger
if( Danger( to ) < min_danger / 2 ) {
	while( Danger( to ) < ( 3 * min_danger ) / 4 ) {
		HexCoor next_hex = new HexCoor( -1, -1 );
		Clash.Selection select = new Clash.Selection();
			
		for( DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; 
			 dir = Direction.Next( dir ) ) {
		 
			if( !IsHex( dir, to, ref _thex ) ||
			 Danger( _thex ) <= Danger( to ) || !select.Select() ) {
				continue;
			}
			
			next_hex.Set( _thex );
		}

		if( !next_hex.IsValid() ) {
			break;
		}

		to.Set( next_hex );
	}
}

// Only the first step of the foot path is kept as the target, and it counts only if it differs from
// 'from'.
if( to != from ) {
	List <HexCoor> foot = new List <HexCoor>();
	_position[0] = pos;
	FastPath( from, to, _position, 1, foot, false, true );

	if( foot.Count > 1 ) {
		to.Set( foot[1] );

		if( to != from ) {
			return true;
		}
	}
}

return false;
}

/// <summary>
/// Runs once per reset. When the destination has an unbridged river or ditch, the moving side tops
/// it, it has no engineer bridge and the order has no engineer of its own, the nearest building
/// engineer of the superior org is brought. That engineer is reserved with scratch bit 0x00000004.
/// </summary>
private bool PullEngineer( List <HexCoor> path, int[] position, ref int number ) {
if( !_check_eng ) {
	return false;
}

_check_eng = false;
SideValue side = Now.CurrentSide();

Order order = OrderList( side )[_order_idx];
HexCoor dest = new HexCoor( order.Dest() );

if( !dest.IsValid() ) {
	return false;
}

int pos;
HexCoor loc;

if( !HasUnbridgedRiverDitch( dest ) || TopSide( dest ) != side || HasEngBridge( dest ) ||
 HasOrgEngineer() || !FindSupEngineer( dest, out pos, out loc ) ) {
	return false;
}

Counter counter = Counters( loc )[pos];
counter.AddScratch( 0x00000004 );

position[0] = pos;
number = 1;

// A distant engineer marches only while the destination is not fully spotted; on site it leaves
// XRubbleHex, then starts a bridge.
if( loc != dest && IsSpotted( dest ) != SpottedValue.SpottedYes ) {
	return March( loc, ref dest, position, ref number, path );
}

if( loc == dest && counter.HasFlag( XRubbleHex ) ) {
	return DeTruck( position, number, loc, path );
}

if( loc == dest && !counter.HasFlag( 0x00030000 ) ) {
	return InitBridge( position, number, loc, path );
}

return false;
}

/// <summary>
/// Searches among units of the parent of the current order's org.
/// </summary>
private bool FindSupEngineer( HexCoor dest, out int position, out HexCoor location ) {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
Item org = order.Org();
Item sup = org.Up;

return FindSupEngineer( sup, dest, out position, out location );
}

/// <summary>
/// Scans a square box of radius 50 around dest. A hex not strictly closer than the best is skipped,
/// so the first hex at a given range wins, while within one hex the last good counter wins. A null
/// sup accepts engineers of any org.
/// </summary>
private bool FindSupEngineer( Item sup, HexCoor dest, out int position, out HexCoor location,
 bool builds = true ) {
position = -1;
location = new HexCoor( -1, -1 );
int min_range = int.MaxValue;

int t_min_x;
int t_max_x;
int t_min_y;
int t_max_y;
MakeBox( dest, 50, out t_min_x, out t_max_x, 
 out t_min_y, out t_max_y );

HexCoor hex = new HexCoor( -1, -1 );

for( int cx = t_min_x; cx <= t_max_x; cx++ ) {
	for( int cy = t_min_y; cy <= t_max_y; cy++ ) {
		hex.Set( cx, cy );

		int range = HexCoor.Range( hex, dest );
		if( range >= min_range ) {
			continue;
		}

		int idx = 0;
		foreach( Counter counter in Counters( hex ) ) {
			// moves is true for engineers not already on dest, which excludes counters with flag
			// 0x00000040 from having to travel.
			if( IsGoodEngineer( sup, counter, hex, builds, range > 0 ) ) {
				min_range = range;
				location.Set( hex );
				position = idx;
			}

			idx++;
		}

	}
}

return position != -1;
}

/// <summary>
/// Rejects units outside sup, non-builders when builds is set, non-engineers, counters reserved
/// with scratch 0x00000004, XClearedHex counters away from big bridges, and counters with a bit of
/// 0x00220000.
/// </summary>
private bool IsGoodEngineer( Item sup, Counter counter, HexCoor hex,
 bool builds, bool moves ) {
UnitItem unit = counter.Unit;

if( sup != null && !sup.Controls( unit ) ) {
	return false;
}

if( builds && !unit.HasFlag( 0x00000010 ) ) {
	return false;
}

if( unit.Type != TypeValue.XEngineerType ) {
	return false;
}

if( counter.HasScratch( 4 ) ) {
	return false;
}

if( counter.HasFlag( XClearedHex ) && !HasBigBridge( hex ) ) {
	return false;
}

if( counter.HasFlag( 0x00000040 ) && moves ) {
	return false;
}

return !counter.HasFlag( 0x00220000 );
}

/// <summary>
/// True when the destination already has a working engineer, or the order's box holds a controlled
/// builder without a 0x00030000 bit.
/// </summary>
private bool HasOrgEngineer() {
SideValue side = Now.CurrentSide();

Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();

if( HasWorkingEng( dest ) ) {
	return true;
}

Item org = order.Org(); 
BoundingBox box = order.Box();

if( box.IsEmpty() ) {
	return false;
}

HexCoor hex = new HexCoor( -1, -1 );

for( int cx = box.LowerX; cx <= box.UpperX; cx++ ) {
	for( int cy = box.LowerY; cy <= box.UpperY; cy++ ) {
		hex.Set( cx, cy );
			
		foreach( Counter counter in Counters( hex ) ) {
			UnitItem unit = counter.Unit;

			if( !org.Controls( unit ) || !unit.HasFlag( 0x00000010 ) ||
			 counter.HasFlag( 0x00030000 ) ) {
				continue;
			}

			return true;
		}
	}
}

return false;
}

/// <summary>
/// True when some counter in the hex has unit flag 0x00000010 and a 0x00030000 bit.
/// </summary>
private bool HasWorkingEng( HexCoor hex ) {
foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;

	if( !unit.HasFlag( 0x00000010 ) ||
	 !counter.HasFlag( 0x00030000 ) ) {
		continue;
	}

	return true;
}

return false;
}

/// <summary>
/// Not done in mined or beach hexes or while the defence line uses combined units. The first
/// controlled counter that can combine with at least one matching partner is combined, and path
/// holds only this hex.
/// </summary>
private bool AutoCombine( HexCoor hex, List <HexCoor> path, int[] position,
 ref int number ) {
int idx = 0;
int pos;

if( HasHexFlag( hex, XLandMineFlags ) || _use_combined ) {
	return false;
}

if( Ground( hex ) == Terrain.XBeachHex ) {
	return false;
}

SideValue side = Now.CurrentSide();

Order order = OrderList( side )[_order_idx];
Item org = order.Org();

foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;

	pos = idx;
	if( org.Controls( unit ) && ShouldCombine( counter ) && 
	 AutoCombine( ref pos, hex ) ) {
		path.Add( hex );

		position[0] = pos;
		number = 1;

		return true;
	}

	idx++;
}

return false;
}

/// <summary>
/// Excludes counters with a bit of 0x11020000 or 0x00000040 and naval units, then defers to the
/// unit's own CanCombine.
/// </summary>
private bool ShouldCombine( Counter counter ) {
UnitItem unit = counter.Unit;

if( counter.HasFlag( 0x11020000 ) ) {
	return false;
}

if( counter.HasFlag( 0x00000040 ) ) {
	return false;
}

if( unit.Class == ClassValue.XNavalClass ) {
	return false;
}

return unit.CanCombine();
}

/// <summary>
/// Collects every counter matching the first one, itself included when it matches itself, and
/// combines only when at least two match. pos is updated to the first collected index.
/// </summary>
private bool AutoCombine( ref int pos, HexCoor hex ) {
Counter first_counter = Counters( hex )[pos];

int[] positions = new int[Counters( hex ).Count];
int number = 0;
int idx = 0;

foreach( Counter counter in Counters( hex ) ) {
	if( ShouldCombine( first_counter, counter ) ) {
		positions[number++] = idx;
	}

	idx++;
}

if( number > 1 && CombineI( hex, positions, number ) ) {
	pos = positions[0];
	return true;
}

return false;
}

/// <summary>
/// Partners must be combinable with the first unit and agree on flags 0x00000002, 0x00000080,
/// XImpassibleHex and on fatigue level.
/// </summary>
private bool ShouldCombine( Counter first_counter, Counter counter ) {
UnitItem first_unit = first_counter.Unit;
UnitItem unit = counter.Unit;

if( !unit.CanCombine( first_unit ) ) {
	return false;
}

return counter.HasFlag( 0x00000002 ) == first_counter.HasFlag( 0x00000002 ) &&
 counter.HasFlag( 0x00000080 ) == first_counter.HasFlag( 0x00000080 ) &&
 counter.HasFlag( XImpassibleHex ) == first_counter.HasFlag( XImpassibleHex ) &&
 FatigueLevel( counter ) == FatigueLevel( first_counter );
}

/// <summary>
/// In unmined hexes with Danger at most 1, the first controlled counter with a bit of 0x00080100
/// that DeTruck can act on is used.
/// </summary>
private bool SmallTravel( HexCoor hex, List <HexCoor> path, int[] position,
 ref int number ) {
if( HasHexFlag( hex, XLandMineFlags ) ) {
	return false;
}

if( Danger( hex ) > 1 ) {
	return false;
}

SideValue side = Now.CurrentSide();

Order order = OrderList( side )[_order_idx];
Item org = order.Org();
int idx = 0;

foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;

	position[0] = idx;
	number = 1;

	if( org.Controls( unit ) && counter.HasFlag( 0x00080100 ) &&
	 DeTruck( position, number, hex, path ) ) {
		return true;
	}

	idx++;
}

return false;
}

/// <summary>
/// An empty hex needs filling when it has a positive objective value or a non-zero supply source.
/// </summary>
private bool NeedsMove( HexCoor to )  {
if( TotalUnits( to ) != 0 ) {
	return false;
}

Objective objec = GetObjective( to );
if( objec.Value > 0 ) {
	return true;
}

SupplySource source = Source( to );
if( source.Value != 0 ) {
	return true;
}

return false;
}

/// <summary>
/// Sends the first controlled counter in from without scratch bit 0x00000002 or XFortHex that can
/// deploy into to.
/// </summary>
private bool SmallMove( HexCoor from, HexCoor to, List <HexCoor> path,
 int[] position, ref int number )  {
SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
Item org = order.Org();
int idx = 0;

foreach( Counter counter in Counters( from ) ) {
	UnitItem unit = counter.Unit;

	position[0] = idx;
	number = 1;
	if( org.Controls( unit ) && !counter.HasScratch( 2 ) &&
	 !counter.HasFlag( XFortHex ) &&
	 Deploy( from, to, position, ref number, path ) ) {
		return true;
	}

	idx++;
}

return false;
}

/// <summary>
/// A stack leaving entirely stays when its hex is a positive objective with Danger at most
/// LowSafety, or when the hex has a 0x0000000C flag, no vehicle and no XVacatedHex at that Danger.
/// Partial stacks may always leave.
/// </summary>
private bool ShouldLeave( HexCoor from, bool have_vehicle, int number ) {
Objective objec = GetObjective( from );

if( objec.Value > 0 && number == Counters( from ).Count &&
 Danger( from ) <= _ai_data.LowSafety ) {
	return false;
}

if( HasHexFlag( from, 0x0000000C ) &&
 !have_vehicle && !HasHexFlag( from, XVacatedHex ) &&
 number == Counters( from ).Count && Danger( from ) <= _ai_data.LowSafety ) {
	return false;
}

return true;
}

/// <summary>
/// Checks the first path hex that differs from from: it must not be enemy-topped, every counter
/// must pass ZOCMovement, the group must not overstack it, and MustTravel counters outside
/// XRubbleHex may not step from Danger 2 to Danger 1. A path with no such hex passes.
/// </summary>
private bool CanLeave( HexCoor from, int[] position, int number,
 List <HexCoor> path ) {
HexCoor to = new HexCoor( -1, -1 );
foreach( HexCoor hex in path ) {
	to.Set( hex );

	if( to != from ) {
		break;
	}
}

if( !to.IsValid() ) {
	return true;
}

SideValue side = Now.CurrentSide();
if( TopSide( to ) == Misc.OtherSide( side ) ) {
	return false;
}

int pos_not = TotalNonSelected( from, position, number );
for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( from )[position[idx]];
	UnitItem unit = counter.Unit;
	int max_stack = 1;

	ZOCMovement( counter, from, to, ref max_stack, pos_not );
	if( max_stack == 0 ) {
		return false;
	}
}

int pos_sel = TotalSelected( from, position, number );
bool all_flying = AllFlyingHelicopters( from, position, number );

if( IsOverstacked( number, pos_sel, to, false, all_flying ) ) {
	return false;
}

for( int idx = 0; idx < number; idx++ ) {
	Counter counter = Counters( from )[position[idx]];
	UnitItem unit = counter.Unit;

	if( counter.HasFlag( XRubbleHex ) || !unit.MustTravel() ||
	 Danger( to ) != 1 || Danger( from ) != 2 ) {
		continue;
	}

	return false;
}

return true;
}

/// <summary>
/// On a beach with Danger above 1, the unit heads to the destination unless its unit has flag
/// 0x00000002 while the hex is mined.
/// </summary>
private bool ExitBeach( int[] position, ref int number, HexCoor hex,
 List <HexCoor> path ) {
if( Ground( hex ) != Terrain.XBeachHex ) {
	return false;
}

if( Danger( hex ) <= 1 ) {
	return false;
}

Counter counter = Counters( hex )[position[0]];
UnitItem unit = counter.Unit;
if( unit.HasFlag( 0x00000002 ) &&
 HasHexFlag( hex, XMineFlags ) ) {
	return false;
}

SideValue side = Now.CurrentSide();
Order order = OrderList( side )[_order_idx];
HexCoor dest = order.Dest();

return Deploy( hex, dest, position, ref number, path );
}

/// <summary>
/// True only for counters with XRubbleHex on a beach whose Danger is above 1; callers then take no
/// action for the unit.
/// </summary>
private bool StayTravel( Counter counter, HexCoor hex ) {
if( Ground( hex ) != Terrain.XBeachHex ) {
	return false;
}

if( !counter.HasFlag( XRubbleHex ) ) {
	return false;
}

if( Danger( hex ) <= 1 ) {
	return false;
}

return true;
}

/// <summary>
/// A command is superseded by any later list entry whose Turn is greater and already reached and
/// which works the same hexside from the neighbouring hex. Example: a command at turn 5 is skipped
/// from turn 8 on if an entry for the facing side has Turn 8.
/// </summary>
private bool IsSuperceeded( int idx ) {
AIBridgeCommand ai_bridge = AIBridge[idx];

while( idx + 1 < AIBridge.Count ) {
	idx++;

	AIBridgeCommand next = AIBridge[idx];

	if( ai_bridge.Turn >= next.Turn || next.Turn > Now.CurrentTurn() ) {
		continue;
	}
	
	if( IsAdjoining( next.Hex, next.Dir, ai_bridge.Hex, ai_bridge.Dir ) ) {
		return true;
	}
}

return false;
}

/// <summary>
/// True when hex2 lies in direction dir1 from hex1 and dir2 points back toward hex1.
/// </summary>
private bool IsAdjoining( HexCoor hex1, DirectionValue dir1,
 HexCoor hex2, DirectionValue dir2 ) {
DirectionValue dir = Direction.FromTo( hex1, hex2 );

return dir == dir1 && dir2 == Direction.Other( dir );
}

/// <summary>
/// Removing an order restarts at the first order, because the current index may no longer refer to
/// the same order.
/// </summary>
protected void DelOrder( Item org ) {
base.DelOrder( org );
SideValue side = Now.CurrentSide();

_order_idx = 0;
_march_pass = MarchPass.XAdvanceMarch;
_deploy_mode = DeployMode.XNoDeploy;
FirstMoveScan();
}

/// <summary>
/// Does nothing outside the move phase or without orders; otherwise it performs the full reset
/// including the one-shot scans.
/// </summary>
protected void InitMove() {
SideValue side = Now.CurrentSide();
PhaseValue phase = Now.CurrentPhase();

if( OrderList( side ).Count == 0 || phase != PhaseValue.XMovePhase ) {
	return;
}

_order_idx = 0;
_march_pass = MarchPass.XAdvanceMarch;
_deploy_mode = DeployMode.XNoDeploy;
FirstMoveScanAll();
}

/// <summary>
/// Runs only for AI sides with a non-zero deception range, and only until one full map pass finds
/// nothing; then _check_deploy stays false until a reset.
/// </summary>
private bool AIDeployMove( List <HexCoor> path ) {
if( !IsAI( SideValue.XNoSide ) ) {
	return false;
}

SideValue side = Now.CurrentSide();
if( _pdata.DeceptionRange( side ) == 0 ) {
	return false;
}

if( _check_deploy ) {
	HexCoor hex = new HexCoor( -1, -1 );

	for( int cx = 0; cx < Width; cx++ ) {
		for( int cy = 0; cy < Height; cy++ ) {
			hex.Set( cx, cy );

			if( DeployMove( hex ) ) {
				path.Add( hex );
				return true;
			}

			if( RedeployMove( hex ) ) {
				path.Add( hex );
				return true;
			}
		}
	}

	_check_deploy = false;
}

return false;
}

/// <summary>
/// Tries the side's units with XVacatedHex in the hex, in counter order.
/// </summary>
private bool DeployMove( HexCoor hex ) {
int idx = 0;

foreach( Counter counter in Counters( hex ) ) {
	UnitItem unit = counter.Unit;

	if( unit.Side() == Now.CurrentSide() && unit.HasFlag( XVacatedHex ) &&
	 DeployMove( idx, hex, false ) ) {
		return true;
	}

	idx++;
}

return false;
}

/// <summary>
/// The condition parses as (not own side) or (near enemy and not near own forces) or (deploy
/// fails), so a deception counter close to the enemy with no own forces nearby is left in place.
/// </summary>
private bool RedeployMove( HexCoor hex ) {
if( !CanDeception() ) {
	return false;
}

SideValue side = Now.CurrentSide();
SideValue other = Misc.OtherSide( side );
int range = _pdata.DeceptionRange( side );
int idx = 0;

foreach( Counter counter in Deception( hex ) ) {
	UnitItem unit = counter.Unit;

	if( unit.Side() != side || NearForces( hex, range, other ) &&
	 !NearForces( hex, range, side ) || !DeployMove( idx, hex, true ) ) {
		idx++;
		continue;
	}

	return true;
}

return false;
}

/// <summary>
/// The first try refuses hexes with own forces within the full deception range, and the second only
/// within half of it. With range 6, those are 6 and then 3.
/// </summary>
private bool DeployMove( int idx, HexCoor from, bool redeploy ) {
HexCoor to = PickDeceptionHex( idx, from, redeploy, 1 );
if( !to.IsValid() ) {
	to = PickDeceptionHex( idx, from, redeploy, 2 );
}
	
if( to.IsValid() && DeceptionDeployI( idx, from, to, redeploy ) ) {
	return true;
}

return false;
}

/// <summary>
/// Among the AIDeploy hexes, it takes ones without the side's deception, near enemy forces, without
/// own forces within range/factor, and where CanDeploy allows the counter. The last one Select()
/// accepts is returned.
/// </summary>
private HexCoor PickDeceptionHex( int idx, HexCoor from, bool redeploy, int factor ) {
SideValue side = Now.CurrentSide();
SideValue other = Misc.OtherSide( side );
Counter counter = redeploy ? Deception( from )[idx] : Counters( from )[idx];

int range = _pdata.DeceptionRange( side );
Clash.Selection select = new Clash.Selection();
HexCoor to = new HexCoor( -1, -1 );
foreach( HexCoor hex in AIDeploy ) {
	if( HasDeception( hex, side ) || !NearForces( hex, range, other ) ||
	 NearForces( hex, range / factor, side ) ||
	 !CanDeploy( counter, from, hex, redeploy ) || !select.Select() ) {
	  continue;
	}

	to.Set( hex );
}

return to;
}

/// <summary>
/// The first path entry that differs from the first hex decides: true when that hex is water. A
/// path that never leaves its start gives false.
/// </summary>
private bool IsWaterPath( List <HexCoor> path ) {
HexCoor from = new HexCoor( -1, -1 );

foreach( HexCoor to in path ) {
	if( !from.IsValid() ) {
		from.Set( to );
		continue;
	}

	if( to == from ) {
		continue;
	}

	return Ground( to ) == Terrain.XWaterHex;
}

return false;
}

/// <summary>
/// XNoDeploy until DeployOrg chooses attack or defence for the current order.
/// </summary>
private DeployMode _deploy_mode;
/// <summary>
/// Index of the line slot now being filled in _front_line.
/// </summary>
private int _front_idx;
/// <summary>
/// Current hex of the resumable attack or defend scan; invalid means the scan has finished.
/// </summary>
private HexCoor _move_scan = new HexCoor( -1, -1 );
/// <summary>
/// March target shared across units of a pass; MarchOrg may replace it with the order's destination
/// or a backed-off neighbour.
/// </summary>
private HexCoor _dest = new HexCoor( -1, -1 );
/// <summary>
/// Used to act on one counter without disturbing the caller's position array.
/// </summary>
private int[] _position = new int[1]; // temporary
/// <summary>
/// Neighbour buffer filled by IsHex and shared by many methods; its value holds only until the next
/// call that writes it.
/// </summary>
private HexCoor _thex = new HexCoor( -1, -1 );
private HexCoor _thex0 = new HexCoor( -1, -1 );
private HexCoor _thex1 = new HexCoor( -1, -1 );
/// <summary>
/// Ordered from the flank_0 side through the destination to the flank_1 side.
/// </summary>
private List <HexCoor> _front_line = new List <HexCoor>();
/// <summary>
/// Direction damaged by the last bridge or ditch action; NoDir otherwise.
/// </summary>
DirectionValue _damage;
/// <summary>
/// Next AIBridge command to try; advances past every command attempted.
/// </summary>
int _ai_bridge_idx;
bool _check_deploy;
bool _check_bridge;
/// <summary>
/// True while every travel switch made so far was a travel AT gun; IsInterrupted then skips
/// TripWire.
/// </summary>
bool _is_atguns;
/// <summary>
/// Set when the line needed combined sub-units to cover the flank span; it also disables
/// AutoCombine.
/// </summary>
bool _use_combined;
/// <summary>
/// Units per line slot, at least 1.
/// </summary>
int _use_multiple;
/// <summary>
/// Front-line units counted or sent to the current slot.
/// </summary>
int _committed;
int _order_idx;
/// <summary>
/// Current march pass; MarchOrg advances it up to XDoneMarch.
/// </summary>
MarchPass _march_pass;
bool _check_reinf;
bool _check_obj;
bool _check_eng;
}

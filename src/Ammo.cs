/*
 * Runs the current side's supply phase and returns its report text. Restore first builds the list
 * of the side's HQs and marks each on-map HQ in or out of supply, working from army group down to
 * company. Later checks read that list and those flags. It then resupplies direct-fire units, then
 * indirect-fire units, then tries to rally disrupted units, stockpile artillery, set units up and
 * handle fuel. Each step scans the hexes whose top side is the side to move. Every report step
 * reuses one StringBuilder, and the _path matrix, sized to the map, is scratch space for the
 * supply-path search.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Clash;

public class Ammo: Isolation
{
	/// <summary>
	/// Singular and plural message tails. Each report appends a count first and picks the form by
	/// whether that count is 1, so 3 and MsgLowOnAmmos give "3 units low on ammo".
	/// </summary>
	private const string MsgOutOfAmmo	= " artillery unit unavailable\n";
	private const string MsgOutOfAmmos	= " artillery units unavailable\n";
	private const string MsgLowOnAmmo	= " unit low on ammo\n";
	private const string MsgLowOnAmmos  = " units low on ammo\n"; 
	private const string MsgLowOnFuel	= " unit low on fuel\n";
	private const string MsgLowOnFuels  = " units low on fuel\n";
	private const string MsgUnitDis		= " unit undisrupted or unbroken\n";
	private const string MsgUnitsDis	= " units undisrupted or unbroken\n";
	private const string MsgUnitStock	= " unit stockpiled\n";
	private const string MsgUnitsStock	= " units stockpiled\n";
	private const string MsgUnitSetUp	= " unit set up\n";
	private const string MsgUnitsSetUp	= " units set up\n";
	/// <summary>
	/// These two have no newline, because the callers add ':' and '\n' after them.
	/// </summary>
	private const string MsgUnitChk		= " unit checked";
	private const string MsgUnitsChk	= " units checked";
	private const string MsgOutOf		= "out of ";
	private const string MsgHQAmmo		= " HQ out of command\n";
	private const string MsgHQAmmos		= " HQs out of command\n";

	/// <summary>
	/// Counter flag masks, tested and changed through HasFlag, AddFlag and DelFlag.
	/// </summary>
	private const uint LowOnFuel	= 0x00000001u;
	private const uint Disrupted	= 0x00000002u;
	private const uint Engaged		= 0x00000020u;
	private const uint OutOfSupply	= 0x00000080u;
	private const uint Ignored		= 0x00080100u;
	private const uint Broken		= 0x00200000u;
	private const uint Stockpiled	= 0x04000000u;
	private const uint NotSetUp		= 0x10000000u;
	

	/// <summary>
	/// Sizes the path matrix as soon as the object is built. ReadModuleData sizes it again after
	/// loading.
	/// </summary>
	public Ammo(FileOpener file_open) : base(file_open)
	{
		AllocateAll(); 
	}

	private void AllocateAll()
	{
		// _path is indexed directly by hex coordinates in the path search, so it must cover the
		// whole Width by Height map.
		_path.Size(Width, Height);
	}

	/// <summary>
	/// An HQInfo without an HQ counter has no command radius and yields 0.
	/// </summary>
	public int CommandRadius(HQInfo info)
	{
		Counter counter = info.HQ;
		if (counter == null)
		{
			return 0;
		}

		return CommandRadius(counter);
	}

	/// <summary>
	/// Starts from NominalRadius and reduces it in a fixed order, using integer division. For
	/// example, a nominal 5 that is disrupted becomes 2, and with XRubbleHex it becomes (3*2)/4 =
	/// 1. XFortHex gives 0, and the rubble step keeps it at 0.
	/// </summary>
	public int CommandRadius(Counter counter)
	{
		int range = NominalRadius(counter);

		if (counter.HasFlag(Disrupted))
		{
			range /= 2;
		}
		if (counter.HasFlag(XFortHex))
		{
			range = 0;
		}
		if (counter.HasFlag(XRubbleHex))
		{
			range = (3*range)/4;
		}

		return range;
	}

	/// <summary>
	/// A supply unit's reach is its SoftRange without the quality adjustment that NominalRadius
	/// applies: halved when disrupted and 0 with XFortHex. HasSupplyUnit uses it as the path length
	/// allowed.
	/// </summary>
	public int SupplyRadius(Counter counter)
	{
		UnitItem unit = counter.Unit;
		int range = unit.SoftRange;

		if (counter.HasFlag(Disrupted))
		{
			range /= 2;
		}
		if (counter.HasFlag(XFortHex))
		{
			range = 0;
		}

		return range;
	}

	/// <summary>
	/// Quality 6 adds 2, 5 adds 1, 3 subtracts 1, 2 subtracts 2 and 1 subtracts 3; any other
	/// quality leaves SoftRange as is. The result is clamped at 0, so SoftRange 2 with quality 1
	/// gives 0, not -1.
	/// </summary>
	public int NominalRadius(Counter counter)
	{
		UnitItem unit = counter.Unit;
		int range = unit.SoftRange;

		switch (unit.Quality)
		{
		case 6		:	range += 2; break;
		case 5		:	range += 1; break;
		case 3		:	range -= 1; break;
		case 2		:	range -= 2; break;
		case 1		:	range -= 3; break;
		}

		if (range < 0)
		{
			range = 0;
		}

		return range;
	}

	/// <summary>
	/// Returns a percent chance that SupplyTest rolls against. With a side supply of 60, a naval
	/// unit gets 30 and a stockpiled unit (3*60)/4 = 45. Other non-HQ units get 80 under explicit
	/// supply, otherwise the hex's local supply. An HQ that is neither naval nor stockpiled keeps
	/// the full side value.
	/// </summary>
	public int UnitSupply(Counter counter, HexCoor hex)
	{
		UnitItem unit = counter.Unit;
		SideValue side = counter.Side();
		int supply = Supply(side);
		int local = LocalSupply(hex);

		// Partisans always return 100. The side and local lookups above still run first.
		if (unit.Type == TypeValue.XPartisanType)
		{
			return 100;
		}

		if (unit.Class == ClassValue.XNavalClass)
		{
			supply /= 2;
		}
		else if (counter.HasFlag(Stockpiled))
		{
			supply = (3*supply)/4;
		}
		else if (!unit.IsHQ())
		{
			supply = HasOption(XOptExplicitSup) ? 80 : local;
		}

		return supply;
	}

	/// <summary>
	/// _path cells hold -1 for hexes not yet reached, otherwise the number of steps from the search
	/// origin.
	/// </summary>
	private int _PathValue(HexCoor hex)
	{
		return _path[hex.X, hex.Y];
	}

	private bool _EmptyPath(HexCoor hex)
	{
		return _path[hex.X, hex.Y] == -1;
	}

	/// <summary>
	/// Widens the box by one hex on each side where the map allows. Neighbours that NearPath reads
	/// just outside the box then hold -1 rather than values left by an earlier search. The origin
	/// is then seeded with 0 so that pass 1 can grow from it.
	/// </summary>
	private void _ClearPath(HexCoor hex, int xlow, int xhigh, int ylow, int  yhigh)
	{
		if (xlow > 0)
		{
			xlow--;
		}
		if (xhigh+1 < this.Width)
		{
			xhigh++;
		}
		if (ylow > 0)
		{
			ylow--;
		}
		if (yhigh+1 < this.Height)
		{
			yhigh++;
		}

		for (int x = xlow; x <= xhigh; x++)
		{
			for (int y = ylow; y <= yhigh; y++)
			{
				_path[x, y] = -1;
			}
		}
		_path[hex.X, hex.Y]	= 0;
	}

	private void _SetPathValue(HexCoor hex, int value)
	{
		_path[hex.X, hex.Y] = value;
	}

	/// <summary>
	/// RestoreHQ must come first: RangeTest, used later by resupply, rally and fuel, reads the _hq
	/// list and the HQs' OutOfSupply flags that it sets. Each step returns an empty string when it
	/// has nothing to report, so the parts simply concatenate.
	/// </summary>
	protected string Restore()
	{
		String data = RestoreHQ();
		
		data += RestoreAmmo();
		data += Recover();
		data += Stockpile();
		data += SettingUp();
		if (!HasOption(XOptNoLowFuel))
		{
			data += RestoreFuel();
		}

		return data;
	}

	/// <summary>
	/// _supply_units is cleared here, once per phase, and TakeSupply adds each hex it draws from.
	/// Direct-fire failures are reported as low on ammo; indirect-fire failures as units
	/// unavailable.
	/// </summary>
	private string RestoreAmmo()
	{
		_builder.Clear();
		_supply_units.Clear();

		int no_ammo		= 0;
		int low_on_ammo = 0;

		// Direct-fire units are processed over the whole map before any indirect unit, so under
		// explicit supply they draw on supply units first.
		RestoreDirect(ref low_on_ammo);
		RestoreIndirect(ref no_ammo);

		if (no_ammo == 1)
		{
			_builder.Append(no_ammo);
			_builder.Append(MsgOutOfAmmo);
		}
		else if(no_ammo != 0)
		{
			_builder.Append(no_ammo);
			_builder.Append(MsgOutOfAmmos);
		}
												
		if (low_on_ammo == 1)
		{
			_builder.Append(low_on_ammo);
			_builder.Append(MsgLowOnAmmo);
		}
		else if(low_on_ammo != 0)
		{
			_builder.Append(low_on_ammo);
			_builder.Append(MsgLowOnAmmos);
		}

		return _builder.ToString();
	}

	private void RestoreDirect(ref int total)
	{
		HexCoor hex = new HexCoor();
	
		for (int x=0; x<Width; x++)
		{
			for (int y=0; y<Height; y++)
			{
				hex.Set(x, y);
	
				if (TopSide(hex) == Now.CurrentSide())
				{
					_RestoreDirect(hex, ref total);
				}
			}
		}
	}

	private void RestoreIndirect(ref int total)
	{
		HexCoor hex = new HexCoor();
	
		for (int x=0; x<Width; x++)
		{
			for (int y=0; y<Height; y++)
			{
				hex.Set(x, y);
	
				if (TopSide(hex) == Now.CurrentSide())
				{
					RestoreIndirect(hex, ref total);
				}
			}
		}
	}

	/// <summary>
	/// Handles only non-HQ, non-supply, non-big-gun counters; a counter with neither OutOfSupply
	/// nor XDesertedHex is left alone. An out-of-supply counter regains supply only through
	/// Resupply. An XDesertedHex counter is tested afresh and becomes out of supply only when both
	/// SupplyTest and Resupply fail. total counts counters still out of supply, or newly so, after
	/// this call.
	/// </summary>
	private bool _RestoreDirect(HexCoor hex, ref int total)
	{
		bool changed = false;

		SideValue side	= TopSide(hex);
		
		foreach (Counter counter in Counters(hex))
		{ // do direct fire first
			UnitItem unit = counter.Unit;
			if (unit.IsHQ()) continue;

			if (unit.Type == TypeValue.XSupplyType) continue;
			if (BigGun(counter))					continue;
	
			if (counter.HasFlag(OutOfSupply))
			{
				// XDesertedHex is cleared whatever the resupply result.
				if (counter.HasFlag(XDesertedHex))
				{
					counter.DelFlag(XDesertedHex);
				}
	
				if (Resupply(counter, hex))
				{
					counter.DelFlag(OutOfSupply);
					changed = true;
				}
				else
				{
					total++;
				}
			}
			else if (counter.HasFlag(XDesertedHex))
			{
				counter.DelFlag(XDesertedHex);
				if (!SupplyTest(counter, hex) && !Resupply(counter, hex))
				{
					counter.AddFlag(OutOfSupply);
					changed = true;
					total++;
				}
			}
		}

		return changed;
	}

	/// <summary>
	/// Helicopters with XRubbleHex always fail. Under explicit supply the counter must draw from a
	/// supply unit. Otherwise XVacatedHex fails, and the rest fall back to the HQ range test, which
	/// becomes a plain distance check when fuel is true.
	/// </summary>
	private bool Resupply(Counter counter, HexCoor hex, bool fuel=false)
	{
		UnitItem unit = counter.Unit;

		if(unit.Class == ClassValue.XHelicopterClass &&	counter.HasFlag(XRubbleHex))
		{
			return false;
		}
		else if (HasOption(XOptExplicitSup))
		{
			return TakeSupply(counter, hex);
		}
		else if (counter.HasFlag(XVacatedHex))
		{
			return false;
		}
		else
		{
			return RangeTest(counter, hex, fuel);
		}
	}

	/// <summary>
	/// Handles only big guns that are not HQs or supply units. When a counter flagged XDesertedHex
	/// has XVacatedHex or fails SupplyTest, a stockpiled gun spends its stockpile instead of going
	/// out of supply, and only the latter case is counted. A gun already out of supply gets one
	/// retry through RestoreIndirect(counter, hex).
	/// </summary>
	private bool RestoreIndirect(HexCoor hex, ref int total)
	{
		bool changed = false;
	
		SideValue side = TopSide(hex);
		
		foreach (Counter counter in Counters(hex))
		{
			UnitItem unit = counter.Unit;
			if (unit.IsHQ()) continue;

			if(unit.Type == TypeValue.XSupplyType)	continue;
			if(!BigGun(counter)) continue; // direct fire units handled in RestoreDirect
	
			if (counter.HasFlag(XDesertedHex))
			{
				counter.DelFlag(XDesertedHex);
				if (counter.HasFlag(XVacatedHex) || !SupplyTest(counter, hex))
				{
					if(counter.HasFlag(Stockpiled))
					{
						counter.DelFlag(Stockpiled);
					}
					else
					{
						counter.AddFlag(OutOfSupply);
						total++;
					}

					changed = true;
				}
			}
			else if (counter.HasFlag(OutOfSupply))
			{
				if (RestoreIndirect(counter, hex))
				{
					counter.DelFlag(OutOfSupply);
					changed = true;
				}
				else
				{
					total++;
				}
			}

		}

		return changed;
	}

	/// <summary>
	/// Naval guns rely only on the supply roll, and under explicit supply a gun must reach a supply
	/// unit. Otherwise XVacatedHex fails, and the rest also use the supply roll. Unlike direct
	/// fire, there is no HQ range fallback here.
	/// </summary>
	private bool RestoreIndirect(Counter counter, HexCoor hex)
	{
		UnitItem unit = counter.Unit;

		if (unit.Class == ClassValue.XNavalClass)
		{
			return SupplyTest(counter, hex);
		}
		else if(HasOption(XOptExplicitSup))
		{
			return Resupply(counter, hex);
		}
		else if (counter.HasFlag(XVacatedHex))
		{
			return false;
		}
		else
		{
			return SupplyTest(counter, hex);
		}
	}

	/// <summary>
	/// Rebuilds _hq from scratch for the side to move: HQs on the map, in reinforcements, in the
	/// schedule and among the dead. HQs that are not on the map carry the location (-1, -1) instead
	/// of a hex.
	/// </summary>
	private void MakeHQList()
	{
		_hq.Clear();
	
		MakeMapHQList();
		MakeReinfHQList();
		MakeSchedHQList();
		MakeDeadHQList();
	}

	private void MakeMapHQList()
	{
		HexCoor hex = new HexCoor();

		for (int x=0; x<Width; x++)
		{
			for (int y=0; y<Height; y++)
			{
				hex.Set(x, y);

				if (TopSide(hex) == Now.CurrentSide())
				{
					MakeHQList(Counters(hex), hex);
				}
			}
		}
	}

	private void MakeReinfHQList()
	{
		SideValue side = Now.CurrentSide(); 

		foreach(Reinforce info in Reinforcements(side))
		{
			MakeHQList(info.UnitList, new HexCoor(-1, -1));
		}
	}

	private void MakeSchedHQList()
	{
		foreach(Scheduled info in Schedule)
		{
			MakeHQList(info.UnitList, new HexCoor(-1, -1));
		}
	}

	private void MakeDeadHQList()
	{
		MakeHQList(Dead, new HexCoor(-1, -1));
	}

	/// <summary>
	/// Keeps a counter only if it is an HQ whose unit belongs to the current side.
	/// </summary>
	private void MakeHQList(List<Counter> counters, HexCoor hex)
	{
		SideValue side = Now.CurrentSide();

		foreach(Counter counter in counters)
		{
			UnitItem unit = counter.Unit;
			if (unit.IsHQ() && unit.Side() == side)
			{
				_hq.Add(new HQInfo(counter, hex));
			}
		}
	}

	/// <summary>
	/// Goes from army group down to company, and each level is followed by the special groups whose
	/// parent is at that level. An HQ's RangeTest reads its superior HQ's OutOfSupply flag, so this
	/// top-down order lets each HQ see its superiors' status already updated.
	/// </summary>
	private void MarkHQAmmo()
	{
		MarkHQAmmo(CategoryValue.XArmyGroupValue);
		MarkKGAmmo(CategoryValue.XArmyGroupValue);
		MarkHQAmmo(CategoryValue.XArmyValue);
		MarkKGAmmo(CategoryValue.XArmyValue);
		MarkHQAmmo(CategoryValue.XCorpsValue);
		MarkKGAmmo(CategoryValue.XCorpsValue);
		MarkHQAmmo(CategoryValue.XDivisionValue);
		MarkKGAmmo(CategoryValue.XDivisionValue);
		MarkHQAmmo(CategoryValue.XBrigadeValue);
		MarkKGAmmo(CategoryValue.XBrigadeValue);
		MarkHQAmmo(CategoryValue.XRegimentValue);
		MarkKGAmmo(CategoryValue.XRegimentValue);
		MarkHQAmmo(CategoryValue.XBattalionValue);
		MarkKGAmmo(CategoryValue.XBattalionValue);
		MarkHQAmmo(CategoryValue.XCompanyValue);
		MarkKGAmmo(CategoryValue.XCompanyValue);
	}

	private void MarkHQAmmo(CategoryValue orgvalue)
	{
		foreach (HQInfo info in _hq)
		{
			Counter counter	= info.HQ;
			Item	unit	= counter.Org();

			if (unit != null && unit.Category == orgvalue)
			{
				MarkHQAmmo(info);
			}
		}
	}

	/// <summary>
	/// Picks HQs whose own org category is special (Item.IsSpecial) by the category of their parent
	/// org rather than their own.
	/// </summary>
	private void MarkKGAmmo(CategoryValue orgvalue)
	{
		foreach (HQInfo info in _hq)
		{
			Counter counter	= info.HQ;
			Item	unit	= counter.Org();

			if (unit != null && Item.IsSpecial(unit.Category))
			{
				Item parent = unit.Up;
				if (parent != null && parent.Category == orgvalue)
				{
					MarkHQAmmo(info);
				}
			}
		}
	}

	/// <summary>
	/// HQs without a valid location, and Ignored HQs when Misc.IsOlder holds, are skipped and keep
	/// their flag. An out-of-supply HQ recovers if either test passes. An HQ in supply loses supply
	/// only when both tests fail.
	/// </summary>
	private void MarkHQAmmo(HQInfo info)
	{
		Counter		counter	= info.HQ;
		Item		unit	= counter.Org();
		SideValue	side	= unit.Side();
		HexCoor		hex		= info.Location;
		
		if (!hex.IsValid())	return;

		if (Misc.IsOlder() && counter.HasFlag(Ignored))
		{
			return;
		}

		if (counter.HasFlag(OutOfSupply))
		{
			if (SupplyTest(counter, hex) || RangeTest(counter, hex))
			{
				counter.DelFlag(OutOfSupply);
			}
		}
		else
		{
			if (!SupplyTest(counter, hex) && !RangeTest(counter, hex))
			{
				counter.AddFlag(OutOfSupply);
			}
		}
	}

	/// <summary>
	/// An HQ is measured against its parent org's HQ, and an HQ with no parent org always passes.
	/// The test fails when there is no superior HQ, when an exited HQ lies between the two, when
	/// that HQ is out of supply, when its command radius is 0, or when it has no valid hex.
	/// Otherwise the chance of passing is radius/(radius+range): radius 4 at range 4 gives 0.5, and
	/// range 0 gives 1.
	/// </summary>
	private bool RangeTest(Counter counter, HexCoor hex, bool fuel=false)
	{
		UnitItem	unit	= counter.Unit;
		Item		org		= counter.Org();
		if (org == null)
		{
			return false;
		}

		if (unit.IsHQ())
		{
			org = org.Up;
		}
		if (org == null)
		{ // HQ under Whole OOB
			return true;
		}

		HQInfo hq_info = SupOrg(org);
		if (hq_info == null)
		{
			return false;
		}
		Counter hq_counter	= hq_info.HQ;

		if (HasExitHQ(org, hq_counter.Org()))
		{
			return false;
		}

		if (hq_counter.HasFlag(OutOfSupply))
		{
			return false;
		}

		int radius = CommandRadius(hq_counter);
		if (radius == 0)
		{
			return false;
		}

		HexCoor hq_hex		= hq_info.Location;
		if (!hq_hex.IsValid())
		{
			return false;
		}

		int range = HexCoor.Range(hex, hq_hex);

		if (fuel)
		{
			return range <= radius;
		}

		// With fuel false the result is random, so repeated calls on the same counter can differ.
		double roll = (double)radius/(radius+(double)range);

		return Misc.random() < roll;
	}

	/// <summary>
	/// Looks through the Exit counters for an HQ whose org sits, by IsAbove, between the unit's org
	/// and the supplying HQ's org. Such an HQ breaks the chain of command.
	/// </summary>
	private bool HasExitHQ(Item unit_org, Item hq_org)
	{
		foreach (Counter counter in Exit)
		{
			UnitItem	unit	= counter.Unit;
			Item		org		= counter.Org();
			if (unit.IsHQ() && org != null)
			{	
				if (org.IsAbove(unit_org) && hq_org != null && hq_org.IsAbove(org))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// A deterministic in-command check that Recover uses to set or clear XSpottedHex. Naval,
	/// partisan and commando units always pass. Otherwise it compares the distance with the
	/// superior HQ's NominalRadius and ignores that HQ's supply state and damage reductions. When
	/// no superior HQ is found, only HQs pass.
	/// </summary>
	private bool InRange(Counter counter, HexCoor hex)
	{
		UnitItem unit = counter.Unit;
		if (unit.Class == ClassValue.XNavalClass)
		{ // naval doesn't need HQ
			return true;
		}
		if (unit.Type == TypeValue.XPartisanType)
		{ // partisans is on their own
			return true;
		}
		if (unit.Type == TypeValue.XCommandoType)
		{
			return true;
		}

		Item org = counter.Org();
		if (org == null)
		{
			return false;
		}
		if (unit.IsHQ())
		{
			org = org.Up;
		}

		HQInfo hq_info = SupOrg(org);
		if (hq_info == null)
		{
			return unit.IsHQ();
		}
		Counter hq_counter = hq_info.HQ;

		if (HasExitHQ(org, hq_counter.Org()))
		{
			return false;
		}

		int radius = NominalRadius(hq_counter);

		HexCoor hq_hex = hq_info.Location;
		if (!hq_hex.IsValid())
		{
			return false;
		}
		int range = HexCoor.Range(hex, hq_hex);

		return range <= radius;
	}

	/// <summary>
	/// Returns the closest superior: among HQs whose org IsAbove the given org, a later candidate
	/// replaces the current best when the best's org is above it. If both a corps and a division HQ
	/// qualify, the division ends up chosen, whatever the list order.
	/// </summary>
	private HQInfo SupOrg(Item org)
	{
		HQInfo best = null;
		foreach (HQInfo info in _hq)
		{
			Counter	counter	= info.HQ;
			Item	item	= counter.Org();

			if (item == null)
			{
				continue;
			}

			if (item.IsAbove(org))
			{ // if not 'best' it maybe of greater value
				if (best == null)
				{
					best = info;
				}
				else
				{
					Item	ait   = best.HQ.Org();

					if (ait != null && ait.IsAbove(item) && item != ait)
					{
						best = info;
					}
				}
			}
		}

		return best;
	}

	/// <summary>
	/// Converts the percent from UnitSupply into a probability, so 75 passes when the roll is below
	/// 0.75.
	/// </summary>
	private bool SupplyTest(Counter counter, HexCoor hex)
	{ // is unit in supply
		int		supply = UnitSupply(counter, hex);
		double	roll   = supply/100.0;

		return Misc.random() < roll;
	}

	/// <summary>
	/// Only HQs on the map are counted, both as failures and as the total, giving text such as "2
	/// out of 5 HQs out of command". It returns an empty string when none is out of supply.
	/// </summary>
	private string ReportHQ()
	{
		_builder.Clear();

		int no_ammo		= 0;
		int ammo		= 0;
		foreach (HQInfo info in _hq)
		{
			if (OnMap(info.Location))
			{
				Counter counter = info.HQ;

				if (counter.HasFlag(OutOfSupply))
				{
					no_ammo++;
				}
				ammo++;
			}
		}

		if (no_ammo == 0)
		{
			return "";
		}

		_builder.Append(no_ammo);
		_builder.Append(' ');
		_builder.Append(MsgOutOf);
		_builder.Append(ammo);
		_builder.Append((ammo == 1) ? MsgHQAmmo : MsgHQAmmos);

		return _builder.ToString();
	}

	/// <summary>
	/// Every counter on the hex first has XSpottedHex set or cleared by InRange, whether or not it
	/// is damaged. Only disrupted or broken counters are added to total and given a rally attempt,
	/// and successes are listed with an indent.
	/// </summary>
	private bool Recover(HexCoor hex, ref string recovered, ref int total, ref int count)
	{
		bool changed = false;

		foreach(Counter counter in Counters(hex))
		{ // try to recover some suppression
			if (InRange(counter, hex))
			{
				counter.DelFlag(XSpottedHex);
			}
			else
			{
				counter.AddFlag(XSpottedHex);
			}

			if (counter.HasFlag(Disrupted|Broken))
			{
				total++;
				if (RecoverUnit(counter, hex))
				{
					changed = true;
					UnitItem unit = counter.Unit;
					recovered += "    " + CounterName(counter) + WhereHex(hex) + "\n";
					count++;
				}
			}

		}

		return changed;
	}

	/// <summary>
	/// A counter with XFortHex and Fatigue exactly 300 cannot recover. When RangeTest fails, the
	/// counter gives up half the time before the rally roll, so a counter out of command still
	/// reaches RallyPass in about half the cases.
	/// </summary>
	private bool RecoverUnit(Counter counter, HexCoor hex)
	{
		if (counter.HasFlag(XFortHex))
		{
			if (counter.Fatigue == 300)
			{
				return false;
			}
		}

		if (!RangeTest(counter, hex) && Misc.random() < 0.5)	
		{
			return false;
		}

		if (RallyPass(counter, hex))
		{
			FromDisrupted(counter);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Runs only in daytime and only when the side's stockpile rate is non-zero. Water hexes are
	/// skipped.
	/// </summary>
	private string Stockpile()
	{
		SideValue side = Now.CurrentSide();

		if (!IsDaytime())
		{
			return "";
		}

		if (_pdata.Stockpile(side) == 0)
		{
			return "";
		}

		int total = 0;
		int count = 0;

		_builder.Clear();
		string stockpile = "";
		HexCoor hex = new HexCoor();

		for (int x=0; x<Width; x++)
		{
			for (int y=0; y<Height; y++)
			{
				hex.Set(x, y);

				if (TopSide(hex) == Now.CurrentSide() && Ground(hex) != Terrain.XWaterHex)
				{
					Stockpile(hex, ref stockpile, ref total, ref count);
				}
			}
		}
	
		if (total != 0)
		{
			_builder.Append(count);
			_builder.Append((count == 1) ? MsgUnitStock : MsgUnitsStock);
			_builder.Append(MsgOutOf);
			_builder.Append(total);
			_builder.Append((total == 1) ? MsgUnitChk : MsgUnitsChk);
			if (count != 0)
			{
				_builder.Append(":");
			}
			_builder.Append('\n');
			_builder.Append(stockpile);
		}

		return _builder.ToString();
	}

	/// <summary>
	/// Only big guns that are not already stockpiled or waiting to set up, not damaged, not out of
	/// supply and not engaged are counted. The side's rate is a percent: with rate 30, random()*100
	/// &lt; 30 succeeds about 30% of the time.
	/// </summary>
	private bool Stockpile(HexCoor hex, ref string stockpile, ref int total, ref int count)
	{
		bool changed = false;

		foreach(Counter counter in Counters(hex))
		{
			UnitItem unit = counter.Unit;

			if (!BigGun(counter)) continue;
			if(counter.HasFlag(Stockpiled|NotSetUp) ||
				counter.HasFlag(Disrupted|Broken) ||
				counter.HasFlag(OutOfSupply) ||
				counter.HasFlag(Engaged))
			{
				continue;
			}

			total++;
			SideValue side = counter.Side();

			if (Misc.random()*100 < _pdata.Stockpile(side))
			{
				counter.AddFlag(Stockpiled);
				changed = true;
				stockpile += "    " + CounterName(counter) + WhereHex(hex) + "\n";
				count++;
			}
		}

		return changed;
	}

	/// <summary>
	/// Works like Stockpile but has no daytime or zero-rate early exit, so it always scans the map.
	/// </summary>
	private string SettingUp()
	{
		int total = 0;
		int count = 0;

		_builder.Clear();
		string setting_up = "";
		HexCoor hex = new HexCoor();

		for (int x=0; x<Width; x++)
		{
			for (int y=0; y<Height; y++)
			{
				hex.Set(x, y);

				if (TopSide(hex) == Now.CurrentSide() && Ground(hex) != Terrain.XWaterHex)
				{
					SettingUp(hex, ref setting_up, ref total, ref count);
				}
			}
		}
	
		if (total != 0)
		{
			_builder.Append(count);
			_builder.Append((count == 1) ? MsgUnitSetUp : MsgUnitsSetUp);
			_builder.Append(MsgOutOf);
			_builder.Append(total);
			_builder.Append((total == 1) ? MsgUnitChk : MsgUnitsChk);
			if (count != 0)
			{
				_builder.Append(":");
			}
			_builder.Append('\n');
			_builder.Append(setting_up);
		}

		return _builder.ToString();
	}

	private bool SettingUp(HexCoor hex, ref string setting_up, ref int total, ref int count)
	{
		bool changed = false;

		foreach(Counter counter in Counters(hex))
		{
			UnitItem unit = counter.Unit;

			if (!CanSetup(counter))
			{
				continue;
			}

			total++;
			SideValue side = counter.Side();

			// Siege guns get half the side's rate and non-big-gun units twice it. With rate 40
			// that is 20 and 80, while other big guns keep 40.
			double prob = _pdata.SettingUp(side);
			if (unit.Type == TypeValue.XSiegeGunType)
			{
				prob /= 2;
			}
			else if (!BigGun(counter))
			{
				prob *= 2;
			}

			if (Misc.random()*100 < prob)
			{
				counter.DelFlag(NotSetUp);
				changed = true;
				setting_up += "    " + CounterName(counter) + WhereHex(hex) + "\n";
				count++;
			}
		}

		return changed;
	}

	/// <summary>
	/// Returns an empty string when no counter ends up flagged XImpassibleHex or stays flagged.
	/// </summary>
	private string RestoreFuel()
	{
		_builder.Clear();

		int low_on_fuel = 0;
		RestoreFuel(ref low_on_fuel);

		if (low_on_fuel != 0)
		{
			_builder.Append(low_on_fuel);
			_builder.Append((low_on_fuel == 1) ? MsgLowOnFuel : MsgLowOnFuels);
		}
			
		return _builder.ToString();
	}

	private void RestoreFuel(ref int total)
	{
		HexCoor hex = new HexCoor();
	
		for (int x=0; x<Width; x++)
		{
			for (int y=0; y<Height; y++)
			{
				hex.Set(x, y);

				if (TopSide(hex) == Now.CurrentSide())
				{
					RestoreFuel(hex, ref total);
				}
			}
		}
	}

	/// <summary>
	/// Fuel is handled in two stages. At the midnight check, LowOnFuel is cleared, and a fuel-using
	/// counter without XDemolitionHex that fails both the supply roll and the fuel resupply gets
	/// XImpassibleHex. A counter with XImpassibleHex tries Refuel on every call, and success clears
	/// both flags. total counts the counters left with XImpassibleHex.
	/// </summary>
	private bool RestoreFuel(HexCoor hex, ref int total)
	{
		bool changed = false;
	
		SideValue side = TopSide(hex);
		
		foreach (Counter counter in Counters(hex))
		{ // for units on fuel
			UnitItem unit = counter.Unit;
	
			if (counter.HasFlag(XImpassibleHex))
			{
				if (Refuel(counter, hex))
				{
					counter.DelFlag(XImpassibleHex);
					counter.DelFlag(LowOnFuel);
					changed = true;
				}
				else
				{
					total++;
				}
			}
			else if (counter.HasFlag(LowOnFuel))
			{
				if (!TestForFuel())
				{
					continue;
				}

				counter.DelFlag(LowOnFuel);
				if (unit.NeedsFuel() && !counter.HasFlag(XDemolitionHex) &&
					!SupplyTest(counter, hex) && !Resupply(counter, hex, true))
				{
					counter.AddFlag(XImpassibleHex);
					changed = true;
					total++;
				}
			}
		}

		return changed;
	}

	/// <summary>
	/// A refuel is only attempted at midnight, on a roll against the side's refuel percent, or
	/// under explicit supply. The attempt uses the fuel form of Resupply, so the HQ check is a
	/// plain distance check.
	/// </summary>
	private bool Refuel(Counter counter, HexCoor hex)
	{
		if (TestForFuel() || (Misc.random() < _pdata.Refuel()/100.0) || HasOption(XOptExplicitSup))
		{
			return Resupply(counter, hex, true);
		}

		return false;
	}

	private bool TestForFuel()
	{
		return IsMidnight();
	}

	/// <summary>
	/// Each current-side hex holding a reachable supply unit is offered to _pick after Reset(1),
	/// and the last hex it accepts becomes the source. Only the first qualifying counter in each
	/// hex is considered. Each candidate costs a full path search, and only a chosen source has its
	/// strength reduced.
	/// </summary>
	private bool TakeSupply(Counter counter, HexCoor hex)
	{
		_pick.Reset(1);
		int offset = -1;
		HexCoor to = new HexCoor();
		HexCoor test = new HexCoor();
		for (int x = 0; x < this.Width; x++)
		{
			for (int y = 0; y < this.Height; y++)
			{
				test.Set(x, y);
				if (TopSide(test) == Now.CurrentSide())
				{
					int index = HasSupplyUnit(counter, hex, test);
					if (index != -1)
					{
						if (_pick.Select())
						{
							to.Set(test);
							offset = index;
						}
					}
				}
			}
		}

		if (offset != -1)
		{
			TakeSupply(counter, offset, to);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns the index in the `to` hex of the first non-Ignored supply counter of the current
	/// side whose SupplyRadius reaches `hex` along an open path, or -1 if there is none. The
	/// returned index is only valid until that hex's counter list changes.
	/// </summary>
	private int HasSupplyUnit(Counter counter, HexCoor hex, HexCoor to)
	{
		for (int i = 0; i < Counters(to).Count; i++)
		{
			Counter supply = Counters(to)[i];
			UnitItem unit = supply.Unit;
			SideValue side = supply.Side();
			int distance = SupplyRadius(supply);

			if (!supply.HasFlag(Ignored))
			{
				if (unit.Type == TypeValue.XSupplyType && side == Now.CurrentSide())
				{
					if (InSupplyDist(distance, hex, to))
					{
						return i;
					}
				}
			}
		}

		return -1;
	}

	/// <summary>
	/// The amount drawn scales with the counter's strength: per 100 when StrengthOf is 0, otherwise
	/// per 10, with the remainder as the percent chance of one more. Strength 250 per 100 takes 2,
	/// plus 1 on a 50% roll. Strength 37 per 10 takes 3, plus 1 on a 70% roll.
	/// </summary>
	private void TakeSupply(Counter counter, int supply_node, HexCoor to)	
	{
		Counter supply = Counters(to)[supply_node];
		UnitItem unit = counter.Unit;
		int needed = counter.Strength;

		if (unit.StrengthOf() == 0)
		{
			needed /= 100;
			if (Misc.random()*100 < counter.Strength%100)
			{
				needed++;
			}
		}
		else
		{
			needed /= 10;
			if (Misc.random()*10 < counter.Strength%10)
			{
				needed++;
			}
		}

		int have = supply.Strength;
		// The draw is capped at what the supply unit holds, and a unit drained to 0 is removed
		// from its hex by index.
		if (have < needed)
		{
			needed = have;
		}
		supply.Strength = have - needed;
		if (supply.Strength == 0)
		{
			Counters(to).RemoveAt(supply_node);
		}
		_supply_units.Add(to);
	}

	/// <summary>
	/// Checks straight-line range first and accepts the same hex at once. Otherwise it spreads
	/// outward from `from` inside the box from MakeBox, one step per pass, for at most `distance`
	/// passes. It returns true as soon as `to` is reached within that many steps around enemy-held
	/// hexes.
	/// </summary>
	private bool InSupplyDist(int distance, HexCoor from, HexCoor to)												
	{
		if (HexCoor.Range(from, to) > distance)
		{
			return false;
		}
		if (from == to)
		{
			return true;
		}

		SideValue our_side = Now.CurrentSide();
		SideValue their_side = Misc.OtherSide(our_side);

		int xlow = -1;
		int xhigh = -1;
		int ylow = -1;
		int yhigh = -1;

		MakeBox(from, distance, out xlow, out xhigh, out ylow, out yhigh);

		_ClearPath(from, xlow, xhigh, ylow, yhigh);

		HexCoor hex = new HexCoor();

		for (int pass = 1; pass <= distance; pass++)
		{
			for (int x = xlow; x <= xhigh; x++)
			{
				for (int y = ylow; y <= yhigh; y++)
				{
					hex.Set(x, y);

					if (NearPath(hex, pass, their_side))
					{
						if (hex == to)
						{
							return true;
						}
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// A hex can join pass N only if it is unreached and not held by the other side. An empty hex
	/// next to an enemy-held hex is also refused. The hex joins only when some neighbour it can
	/// communicate with was reached in pass N-1. Cells marked in the same pass cannot seed one
	/// another, so a cell's value equals its step count.
	/// </summary>
	private bool NearPath(HexCoor hex, int pass, SideValue other_side)
	{
		if (!_EmptyPath(hex))
		{
			return false;
		}

		if (TopSide(hex) == other_side)
		{
			return false;
		}

		if (TopSide(hex) == SideValue.XNoSide)
		{
			// _thex is shared scratch space that IsHex fills with each neighbour in turn.
			for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
			{
				if (IsHex(dir, hex, ref _thex))
				{
					if (TopSide(_thex) == other_side)
					{
						return false;
					}
				}
			}
		}

		for (DirectionValue dir = DirectionValue.UpDir; dir != DirectionValue.NoDir; dir = Direction.Next(dir))
		{
			if (IsHex(dir, hex, ref _thex))
			{
				if (CanCommunicate(hex, _thex))
				{
					if (_PathValue(_thex) == pass - 1)
					{
						_SetPathValue(hex, pass);
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Loading module data can change the map size, so the path matrix is sized again afterwards.
	/// </summary>
	protected override bool ReadModuleData()
	{
		bool okay = base.ReadModuleData();
		AllocateAll();
	
		return okay;
	}
	
	/// <summary>
	/// The order matters: the list must exist before marking, and the report counts the flags that
	/// marking set.
	/// </summary>
	protected string RestoreHQ()
	{
		MakeHQList();
		MarkHQAmmo();
		return ReportHQ();
	}

	/// <summary>
	/// Returns an empty string when no disrupted or broken counter was found; otherwise it gives a
	/// summary line followed by the indented names of the units that recovered.
	/// </summary>
	protected string Recover()
	{
		int total = 0;
		int count = 0;

		_builder.Clear();
		string recovered = "";
		HexCoor hex = new HexCoor();
	
		for (int x=0; x<Width; x++)
		{
			for (int y=0; y<Height; y++)
			{
				hex.Set(x, y);
	
				if (TopSide(hex) == Now.CurrentSide())
				{
					Recover(hex, ref recovered, ref total, ref count);
				}
			}
		}
	
		if (total != 0)
		{
			_builder.Append(count);
			_builder.Append((count == 1) ? MsgUnitDis : MsgUnitsDis);
			_builder.Append(MsgOutOf);
			_builder.Append(total);
			_builder.Append((total == 1) ? MsgUnitChk : MsgUnitsChk);
			if (count != 0)
			{
				_builder.Append(":");
			}
			_builder.Append('\n');
			_builder.Append(recovered);
		}
	
		return _builder.ToString();
	}
	
	/// <summary>
	/// Rebuilt by each RestoreHQ and read by SupOrg, so RangeTest and InRange give stale answers
	/// until it has run.
	/// </summary>
	private List<HQInfo>	_hq				=  new List<HQInfo>();
	/// <summary>
	/// Hexes drawn from during this phase, with repeats, cleared at the start of RestoreAmmo.
	/// </summary>
	private List<HexCoor>	_supply_units	= new List<HexCoor>();
	private Matrix<int> 	_path			= new Matrix<int>();
	/// <summary>
	/// Shared by every report method, each of which clears it first. The returned string must be
	/// taken before the next report method runs.
	/// </summary>
	private StringBuilder	_builder		= new StringBuilder();
	private Selection		_pick			= new Selection();
	private HexCoor			_thex			= new HexCoor();
}

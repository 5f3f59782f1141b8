/*
 * Holds an order of battle as a list of top-level item trees, each tied to a nation, plus a
 * running next-free index used to number items. Copying, index repair and renaming walk these
 * trees recursively, telling units from compound items with IsUnit. Read rebuilds the list from
 * text and sums a checksum from the version and each nation's side, then checks it against a
 * table; Write emits NewVersion, the max index and each tree. The static version and checksum
 * fields are shared by every instance and reset by Clear.
 */
using System.Collections.Generic;
using System.IO;

public class OB
{
	public OB()
	{
		// A fresh object reports version 1; Clear, and so Read, switches the shared version to
		// NewVersion.
		_version = XVersion = 1;
		_max_index = 0;
	}

	private const int NewVersion = 2;

/*	The Formal TOE version at the time of save */
	public static int XVersion = 1;
	public static int XCheckSum = 0;

	int _version;
	/// <summary>
	/// Next index to hand out; kept above every index in the trees so new numbers never collide.
	/// </summary>
	int _max_index;
	List<Item> _org_list = new List<Item>();

	public int MaxIndex
	{
		get { return _max_index; }
		set { _max_index = value; }
	}

	public List<Item> OrgList
	{
		get { return _org_list; }
	}

	/// <summary>
	/// Searches the top-level trees in order and returns the first match, or null when no item has
	/// that index.
	/// </summary>
	public Item FromIndex(int index)
	{
		foreach (Item it in _org_list)
		{
			Item ret = it.FromIndex(index);
			if (ret != null) return ret;
		}
		return null;
	}

	public void Clear()
	{
		_version = XVersion = NewVersion;
		_max_index = 0;
		XCheckSum = 0;
		_org_list.Clear();
	}

	/// <summary>
	/// Raises the next-free index past the incoming tree's largest first; e.g. incoming max 7 with
	/// _max_index 3 gives 8, so renumbered copies start at 8.
	/// </summary>
	public Item CopyIn(Item item)
	{
		int max = item.MaxIndex();
		if (_max_index <= max) _max_index = max + 1;
		return Copy(item, true);
	}

	public Item CopyOut(Item item)
	{
		return Copy(item, false);
	}

	/// <summary>
	/// Deep copy: with increment, an index already in use here gets the next free index, otherwise
	/// it is kept and the next-free index is bumped past it. Children are re-parented to the new
	/// compound, but the top copy keeps the original parent.
	/// </summary>
	public Item Copy(Item item, bool increment)
	{
		NationValue n = item.Nation;
		CategoryValue c = item.Category;
		Item u = item.Up;
		if (item.IsUnit())
		{/* its a unit */
			UnitItem unit = (UnitItem)item;
			UnitItem new_unit = new UnitItem(unit);
			if (increment && FromIndex(unit.Index) != null)
			{
				new_unit.Index = _max_index++;
			}
			else
			{
				new_unit.Index = unit.Index;
				if (_max_index <= unit.Index) _max_index = unit.Index + 1;
			}
			return new_unit;
		}
		else
		{
			CompoundItem com = (CompoundItem)item;
			CompoundItem new_com = new CompoundItem(n, c, u, com.CanAttach, com.Replacement);
			new_com.SetName(com.Name);
			if (increment && FromIndex(item.Index) != null)
			{
				new_com.Index = _max_index++;
			}
			else
			{
				new_com.Index = item.Index;
				if (_max_index <= item.Index) _max_index = item.Index + 1;
			}
			foreach (Item it in com.OrgList)
			{
				Item C = Copy(it, increment);
				C.Up = new_com;
				new_com.OrgList.Add(C);
			}
			return new_com;
		}
	}

	public bool FixIndexes()
	{
		// Both passes are evaluated before the OR, so the second runs even when the first fixes
		// something.
		bool a = FixMaxIndexes();
		bool b = FixSubIndexes();
		return (a || b);    /** True if one of them fixed anything **/
	}

	public bool FixMaxIndexes()
	{
		bool ret = false;
		foreach (Item it in _org_list)
		{
			if (FixMaxIndexes(it)) ret = true;
		}
		return ret;
	}

	public bool FixSubIndexes()
	{
		bool ret = false;
		foreach (Item it in _org_list)
		{
			if (FixSubIndexes(it)) ret = true;
		}
		return ret;
	}

	public bool FixMaxIndexes(Item item)
	{
		bool ret = false;
		int index = item.Index;
		if (index >= _max_index)
		{
			_max_index = index + 1;
			ret = true;
		}
		if (!item.IsUnit())
		{
			CompoundItem com = (CompoundItem)item;
			foreach (Item it in com.OrgList)
			{
				if (FixMaxIndexes(it)) ret = true;
			}
		}
		return ret;
	}

	/// <summary>
	/// An item whose index first finds a different item is a duplicate and is renumbered from the
	/// next-free index, which FixMaxIndexes must already have raised.
	/// </summary>
	public bool FixSubIndexes(Item item)
	{
		bool ret = false;
		int index = item.Index;
		if (FromIndex(index) != item)
		{
			item.Index = _max_index++;
			ret = true;
		}
		if (!item.IsUnit())
		{
			CompoundItem com = (CompoundItem)item;
			foreach (Item it in com.OrgList)
			{
				if (FixSubIndexes(it)) ret = true;
			}
		}
		return ret;
	}

	public void Find(string str, ref List<Item> ret)
	{
		ret.Clear();
		Item.ListFind(str, _org_list, ref ret);
	}

	public void ChangeName(NationValue nation, string old_name, string new_name)
	{
		foreach (Item it in _org_list)
		{
			ChangeName(it, nation, old_name, new_name);
		}
	}

	public void ChangeName(Item item, NationValue nation, string old_name, string new_name)
	{
		if (item.IsUnit())
		{/* its a unit */
			UnitItem u = (UnitItem)item;
			if (u.Nation == nation && u.Component == old_name) u.SetComponent(new_name);
		}
		else
		{
			CompoundItem com = (CompoundItem)item;
			foreach (Item it in com.OrgList)
			{
				ChangeName(it, nation, old_name, new_name);
			}
		}
	}

	public void TrimNames()
	{
		foreach (Item it in _org_list)
		{
			it.TrimName();
		}
	}

	public static int XNumChecksums = 0;
	public static int[] XChecksum;

	/// <summary>
	/// Returns false on an unknown nation, a missing line after the nation, or a failed item read;
	/// a partly read item is still added.
	/// </summary>
	public bool Read(TextReader istr)
	{
		Clear();
		if (Misc.IsDynamic()) Misc.SetSides("", "");
		string temp;
		Clash.StreamIO.Read(istr, out _version);
		Clash.StreamIO.Read(istr, out _max_index);
		XCheckSum += _version;
		XVersion = _version;
		istr.ReadLine();
		while (Clash.StreamIO.Read(istr, out temp))/** Nation one at a time **/
		{
			NationValue nation = Item.ToNation(temp);
			if (nation == NationValue.XNoNation) return false;

			SideValue side = Misc.SideOf(nation);
			XCheckSum += (int)side;
			string side_name = Misc.SideString(side);
			// A blank side name takes the name of the first nation read for that side.
			if (side_name == "") Misc.SetSide(side, Misc.NationString(nation));

			if (!Clash.StreamIO.Read(istr, out temp)) return false;
			Item it = Item.NewItem(nation, temp, null);
			if (it == null) return false;
			if (!it.Read(istr))
			{
				_org_list.Add(it);
				return false;
			}
			_org_list.Add(it);
		}
		if (XNumChecksums != 0)
		{
			for (int i = 0; i < XNumChecksums; i++)
			{
				if (XCheckSum == XChecksum[i]) return true;
			}
			// With a checksum table set, a load matching no entry is discarded entirely.
			Clear();
			return false;
		}
		return true;
	}

	public void Write(TextWriter ostr)
	{
		ostr.WriteLine(OB.NewVersion);
		ostr.WriteLine(_max_index);
		foreach (Item it in _org_list)
		{
			it.Write(ostr, 0);
		}
	}
}

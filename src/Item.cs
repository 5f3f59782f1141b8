/*
 * Builds and serializes a tree of military organization items from an indented text format. Item
 * holds what every node shares: nation, category, index, name and a link to its parent.
 * CompoundItem adds a child list and recurses over it for lookup, search, nation changes, strength
 * totals and the largest index. CompoundItem.Read parses a "Begin ... End" block, uses NewItem to
 * turn each category token into a child and lets that child read itself, while name and token
 * characters are added to OB.XCheckSum. Write emits the same layout, so each item's Read consumes
 * what its Write produced.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Clash;

/// <summary>
/// Base node of the organization tree; most virtual members are no-ops or fixed answers here and
/// are overridden by CompoundItem, which owns children.
/// </summary>
public class Item
{
	protected int _index;               // unique unit id
	protected NationValue _nation;        
	protected CategoryValue _category;
	protected string _name;

	/// <summary>
	/// Parent link, null for a root; the upward walks in IsAbove, Controls and DivisionOrg follow
	/// it until they reach null.
	/// </summary>
	protected Item _up;
	
	/// <summary>
	/// The index starts at -1 and the name starts empty until Index, SetName, NameRead or Read
	/// assign them.
	/// </summary>
	public Item (NationValue nation, CategoryValue category, Item up)
	{
		_nation = nation;
		_category = category;
		_up = up;
		_index = -1;
		_name = "";

	}
	
	public int Index
	{
		get { return _index; }
		set { _index = value;}
	}

	public CategoryValue Category 
	{
	 	get { return _category; }
		set { _category = value; }
	}

	public NationValue Nation
	{
		get {return _nation; }
		set { _nation = value; }
	}

	public string Name
	{
		get { return _name; }
	}

	public Item Up
	{
		get { return _up; }
		set { _up = value; }
	}

	virtual public bool IsDivisional () { return false; }
	virtual public bool IsUnit () { return false; }
	virtual public void SetAllNation (NationValue nation) { _nation = nation; }
	virtual public bool HasHQ () { return false; }
	virtual public int MaxIndex () { return _index; }
	virtual public void SetQuality (int quality) { }
	/// <summary>
	/// Always true here, and the setter discards the value; CompoundItem stores a real flag.
	/// </summary>
	virtual public bool CanAttach { get { return true; } set { } }
	virtual public int Replacement { get { return 0; } set { } }
	virtual public SideValue Side () { return Misc.SideOf (_nation); } 

	/// <summary>
	/// A name that Misc.IsWhiteSpace rejects is stored as XBlankName, so a node never shows an
	/// empty name.
	/// </summary>
	virtual public void SetName (string name)
	{
		_name = Clash.Misc.IsWhiteSpace (name) 
		? XBlankName
		: name;
	}

	/// <summary>
	/// Expects the layout NameWrite produces, a single space and then the rest of the line; every
	/// character of the raw line counts toward the checksum before a blank name becomes XBlankName.
	/// </summary>
	virtual public bool NameRead (TextReader istr)
	{
		istr.Read ();			// discard leading space
		_name
		= istr.ReadLine ();
		for (int index = 0; index < _name.Length; index++)
		{
			OB.XCheckSum += _name [index];
		}
		if (Clash.Misc.IsWhiteSpace (_name))
		{
			_name = XBlankName;
		}
		return true;
	}

	virtual public void NameWrite (TextWriter ostr)
	{
		ostr.Write (' ');
		ostr.WriteLine (_name);
	}

	virtual public bool Read (TextReader istr)
	{
		return true;
	}
	virtual public void Write (TextWriter ostr, int margin)
	{
	}

	virtual public Item FromIndex (int index)
	{
		if (_index != index)
		{
			return (Item) null;
		}
		return this;
	}

	/// <summary>
	/// True when this item is the given item or one of its ancestors; the walk starts at the given
	/// item itself.
	/// </summary>
	virtual public bool IsAbove (Item item)
	{
		for ( ; item != null; item = item._up)
		{
			if (item == this)
			{
				return true;
			}
		}
		return false;
	}
	// to add unit a into item x we need to walk up the organzaiation list to find uniti x
	// if any of units above x are actual hq's then we cant add a becauase it doesn't belong under x
	virtual public bool Controls (Item item)
	{
		for ( ; item != null; item = item._up)
		{
			if (item == this)
			{
				return true;
			}
			if (item.HasHQ ())
			{
				return false;
			}
		}
		return false;
	}

	
	/// <summary>
	/// Uses string.Contains, a case-sensitive ordinal match, and appends matches to ret without
	/// clearing it.
	/// </summary>
	virtual public void Find (string str, ref List <Item> ret)
	{
		if (_name.Contains (str))
		{
			ret.Add (this);
		}
	}

	/// <summary>
	/// Cuts the name at the first XCommentChar and drops at most one space before it, e.g. "3rd Div
	/// : note" finds ':' at 8, steps back to 7 and keeps "3rd Div".
	/// </summary>
	virtual public void TrimName  ()
	{
		int index
		= _name.IndexOf (Item.XCommentChar);
		if (index != -1)
		{
			if (index != 0 && _name [index - 1] == ' ')
			{
				index--;
			}
			_name
			= _name.Substring (0, index);
		}
	}


	virtual public void TotalStrength (int [] strength, ref int units)
	{
	}
	const string MsgArmyGroup = "Army Group";
	const string MsgArmy = "Army";
	const string MsgCorps = "Corps";
	const string MsgDivision = "Division";
	const string MsgBrigade = "Brigade";
	const string MsgRegiment = "Regiment";
	const string MsgBattalion = "Battalion";
	const string MsgCompany = "Company";
	const string MsgPlatoon = "Platoon";
	const string MsgKampfgruppe = "Kampfgruppe";
	const string MsgCombatCommand = "Combat Command";
	const string MsgTaskForce = "Task Force";
	const string MsgUnknown = "Unknown";
	const string MsgIndependent = "Independent Unit";
	/// <summary>
	/// Marks the start of a trailing remark inside a name, which TrimName removes.
	/// </summary>
	public const char XCommentChar
	= ':';
	public const string XBlankName
	= "<Blank>";
	/// <summary>
	/// Matches the twelve categories named in CategoryString.
	/// </summary>
	public const int NumberCategories
	= 12;

	/// <summary>
	/// The position of each name is the int value of its NationValue, used by FromNation to index
	/// and by ToNation to search.
	/// </summary>
	static string [] StandardName
	= new string [] 
	{
		"German",
		"Italian",
		"Rumanian",
		"Hungarian",
		"Finnish",

		"Russian",
		"Polish",
		"Norwegian",
		"British",
		"French",

		"Netherland",
		"Belgian",
		"French-Vichy",
		"Greecian",
		"Yugoslavian",

		"American",
		"Italian-Allied",
		"Rumanian-Allied",
		"French-Free",
		"German-SS",

		"Russian-Guards",
		"American-AB",
		"British-AB",
		"Canadian",
		"Commonwealth",

		"Egyptian",
		"Israeli",
		"Iraqi",
		"Kuwaiti",
		"Republican-Guard",

		"Syrian",
		"Jordanian",
		"West-German",
		"East-German",
		"South-Korean",

		"North-Korean",
		"Luftwaffe",
		"NATO",
		"Warsaw-Pact",
		"Czechoslovakia",

		"Austria",
		"Denmark",
		"Chinese",
		"Taiwan",
		"Iranian",

		"Iranian-Guard",
		"Austro-Hungarian",
		"Japanese",
		"American-Marine",
		"Slovakian",

		"NKVD",
		"South-Vietnamese",
		"Vietnam-Marines",
		"North-Vietnamese",
	};
	
	/// <summary>
	/// A token ending in '.' makes a leaf UnitItem, a token without one makes a CompoundItem, and
	/// the lowercase forms "a", "k" and "d" make compound items that cannot attach. Any other token
	/// returns null, which CompoundItem.Read treats as a failure.
	/// </summary>
	static public Item NewItem (NationValue nation, string buffer, Item up)
	{		
		if (buffer == "AG.")
			return new UnitItem (nation, CategoryValue.XArmyGroupValue, up);
		if (buffer == "AG")
			return new CompoundItem (nation, CategoryValue.XArmyGroupValue, up);
		if (buffer == "A.")
			return new UnitItem (nation, CategoryValue.XArmyValue, up);
		if (buffer == "A")
			return new CompoundItem (nation, CategoryValue.XArmyValue, up);
		if (buffer == "a")
			return new CompoundItem (nation, CategoryValue.XArmyValue, up, false);
		if (buffer == "K.")
			return new UnitItem (nation, CategoryValue.XCorpsValue, up);
		if (buffer == "K")
			return new CompoundItem (nation, CategoryValue.XCorpsValue, up);
		if (buffer == "k")
			return new CompoundItem (nation, CategoryValue.XCorpsValue, up, false);
		if (buffer == "D.")
			return new UnitItem (nation, CategoryValue.XDivisionValue, up);
		if (buffer == "D")
			return new CompoundItem (nation, CategoryValue.XDivisionValue, up);
		if (buffer == "d")
			return new CompoundItem (nation, CategoryValue.XDivisionValue, up, false);
		if (buffer == "G.")
			return new UnitItem (nation, CategoryValue.XBrigadeValue, up);
		if (buffer == "G")
			return new CompoundItem (nation, CategoryValue.XBrigadeValue, up);
		if (buffer == "R.")
			return new UnitItem (nation, CategoryValue.XRegimentValue, up);
		if (buffer == "R")
			return new CompoundItem (nation, CategoryValue.XRegimentValue, up);
		if (buffer == "B.")
			return new UnitItem (nation, CategoryValue.XBattalionValue, up);
		if (buffer == "B")
			return new CompoundItem (nation, CategoryValue.XBattalionValue, up);
		if (buffer == "C.")
			return new UnitItem (nation, CategoryValue.XCompanyValue, up);
		if (buffer == "C")
			return new CompoundItem (nation, CategoryValue.XCompanyValue, up);
		if (buffer == "P.")
			return new UnitItem (nation, CategoryValue.XPlatoonValue, up);
		if (buffer == "P")
			return new CompoundItem (nation, CategoryValue.XPlatoonValue, up);
		if (buffer == "KG.")
			return new UnitItem (nation, CategoryValue.XKampfgruppe, up);
		if (buffer == "KG")
			return new CompoundItem (nation, CategoryValue.XKampfgruppe, up);
		if (buffer == "CC.")
			return new UnitItem (nation, CategoryValue.XCombatCommand, up);
		if (buffer == "CC")
			return new CompoundItem (nation, CategoryValue.XCombatCommand, up);
		if (buffer == "TF.")
			return new UnitItem (nation, CategoryValue.XTaskForce, up);
		if (buffer == "TF")
			return new CompoundItem (nation, CategoryValue.XTaskForce, up);
		// syntax error
		return null;
	}

	/// <summary>
	/// These three categories may hold children of any category in CompoundItem.Read and always
	/// count as divisional in IsDivisional.
	/// </summary>
	static public bool IsSpecial (CategoryValue category)
	{
		return	category == CategoryValue.XKampfgruppe
		||		category == CategoryValue.XCombatCommand
		||		category == CategoryValue.XTaskForce;
	}

	/// <summary>
	/// XNoNation prints as "X", which is not in StandardName, so ToNation maps it back to
	/// XNoNation.
	/// </summary>
	static public string FromNation (NationValue nation)
	{
		if (nation == NationValue.XNoNation)
		{
			return "X";
		}
		return StandardName [(int) nation];
	}

	/// <summary>
	/// A linear search over StandardName; any unlisted string, including a category code, gives
	/// XNoNation, which is how CompoundItem.Read tells a nation token apart from a category token.
	/// </summary>
	static public NationValue ToNation (string name)
	{
		for (int i = 0; i < StandardName.Length; i++)
		{
			if (name == StandardName [i])
			{
				return (NationValue) i;
			}
		}
		return NationValue.XNoNation;
	}

	/// <summary>
	/// Writes two spaces for each margin level; a margin of zero or less writes nothing.
	/// </summary>
	static public void Indent (TextWriter ostr, int margin)
	{
		while (margin-- > 0)
			ostr.Write ("  ");
	}

	static public void ListFind (string str, List <Item> list, ref List <Item> ret)
	{
		foreach (Item o in list)
		{
			o.Find (str, ref ret);
		}
	}
	
	static public string CategoryString (CategoryValue category)
	{
		switch (category)
		{
			case CategoryValue.XArmyGroupValue:
			{
				return MsgArmyGroup;
			}
			case CategoryValue.XArmyValue:
			{
				return MsgArmy;
			}
			case CategoryValue.XCorpsValue:
			{
				return MsgCorps;
			}
			case CategoryValue.XDivisionValue:
			{
				return MsgDivision;
			}
			case CategoryValue.XBrigadeValue:
			{
				return MsgBrigade;
			}
			case CategoryValue.XRegimentValue:
			{
				return MsgRegiment;
			}
			case CategoryValue.XBattalionValue:
			{
				return MsgBattalion;
			}
			case CategoryValue.XCompanyValue:
			{
				return MsgCompany;
			}
			case CategoryValue.XPlatoonValue:
			{
				return MsgPlatoon;
			}
			case CategoryValue.XKampfgruppe:
			{
				return MsgKampfgruppe;
			}
			case CategoryValue.XCombatCommand:
			{
				return MsgCombatCommand;
			}
			case CategoryValue.XTaskForce:
			{
				return MsgTaskForce;
			}
			default:
			{
				return MsgUnknown;
			}
		}
	}
	
	/// <summary>
	/// Maps quality in reverse order, e.g. 6 gives array[0] "A" and 0 gives array[6] "X"; any value
	/// outside 0 to 6 gives "?".
	/// </summary>
	static public string QualityString (int quality)
	{
		string [] array
		= {"A", "B", "C", "D", "E", "F", "X"};
		if (0 <= quality && quality <= 6)
			return array [6 - quality];
		return "?";
	}

	// walk up through units of tree to find first divisional node that
	// contains an hq. This is where the unit belongs.
	static public Item DivisionOrg (Item unit)
	{
		// The walk starts at the parent, so the unit itself is never returned even if it is
		// divisional and has an HQ.
		for (Item up = unit._up; up != null; up = up._up)
		{
			if (up.IsDivisional () && up.HasHQ ())
			{
				return up;
			}
		}
		return null;
	}
	// same as above except look for hq but return name

	static public string DivisionName (Item unit)
	{
		Item org = DivisionOrg (unit);
		// Items with no such ancestor are reported under MsgIndependent.
		return org != null ? org._name : MsgIndependent;
	}
}
public class CompoundItem : Item
{
	/// <summary>
	/// Direct children in file order; Write and every recursive method visit them in this order.
	/// </summary>
	private List <Item> _org_list
	= new List <Item> ();

	bool _can_attach;
	int _replacement;
		
	/// <summary>
	/// The shorter overloads default can_attach to true and replacement to 0.
	/// </summary>
	public CompoundItem (NationValue nation, CategoryValue category, Item up)
	: base (nation, category, up)
	{
		_can_attach = true;
		_replacement = 0;	
	}
	public CompoundItem (NationValue nation, CategoryValue category, Item up, bool can_attach)
	: base (nation, category, up)
	{
		_can_attach = can_attach;
		_replacement = 0;	
	}
	public CompoundItem (NationValue nation, CategoryValue category, Item up, bool can_attach, int replacement)
	: base (nation, category, up)
	{
		_can_attach = can_attach;
		_replacement = replacement;		
	}
	override public bool CanAttach
	{
	 	get { return _can_attach; }
		set { _can_attach = value; }
	}

	override public int Replacement
	{
		get { return _replacement; }
		set { _replacement = value; }
	}
	public List <Item> OrgList
	{
		get { return _org_list; }
		set { _org_list = value; }
	}
	override public bool Read (TextReader istr)
	{
		// Field order is index, then replacement only when OB.XVersion is 2 or more, then the name
		// line; _replacement is reset first so older files leave it at 0.
		StreamIO.Read (istr, out _index);
		_replacement = 0;
		if (OB.XVersion >= 2)
		{
			StreamIO.Read (istr, out _replacement);
		}
		NameRead (istr);
		string buffer;
		if (!StreamIO.Read (istr, out buffer) || buffer != "Begin")
		{
			return false;
		}
		while
		(	StreamIO.Read (istr, out buffer)
		&&	buffer != "End"
		)
		{
			for (int index = 0; index < buffer.Length; index++)
			{
				OB.XCheckSum += buffer [index];
			}
			// A nation token is followed by the category token; without one, the child inherits
			// this item's nation, which is why Write omits the nation when it equals the parent's.
			NationValue nation
			= Item.ToNation (buffer);
			if (nation == NationValue.XNoNation)
			{
				nation = _nation;
			}
			else
			{
				StreamIO.Read (istr, out buffer);
			}
			Item item
			= Item.NewItem (nation, buffer, this);
			// eg unknown category
			if (item == null)
			{
				return false;
			}
			// A child whose category enum value is lower than the parent's is rejected unless the
			// parent is one of the IsSpecial categories.
			if (((int) item.Category < (int) _category) && !Item.IsSpecial (_category))
			{
				return false;
			}
			// A child that fails to read is still added before returning false, so the partial
			// tree keeps it.
			if (!item.Read (istr))
			{
				// syntax error in the subordinate item
				_org_list.Add (item);
				return false;
			}
			else
			{
				// subordinate item read correctly
				// add it to our list
				_org_list.Add (item);
			}
		}
		return true;
	}

	override public void Write (TextWriter ostr, int margin)
	{
		Item.Indent  (ostr, margin);
		// A root, or a node whose nation differs from its parent's, writes its nation first, so
		// Read can restore the nation without one on every line.
		if (_up == null || _up.Nation != _nation)
		{
			ostr.Write (Item.FromNation (_nation));
			ostr.Write (' ');
		}
		switch (_category)
		{
			case CategoryValue.XArmyGroupValue:
			{
				ostr.Write ("AG");
				break;
			}
			case CategoryValue.XArmyValue:
			{
				// Army, corps and division are the only categories written in lowercase when
				// CanAttach is false, matching the lowercase tokens NewItem accepts.
				if (CanAttach)
				{
					ostr.Write ("A");
				}
				else
				{
					ostr.Write ("a");
				}
				break;
			}
			case CategoryValue.XCorpsValue:
			{
				if (CanAttach)
				{
					ostr.Write ("K");
				}
				else
				{
					ostr.Write ("k");
				}
				break;
			}
			case CategoryValue.XDivisionValue:
			{
				if (CanAttach)
				{
					ostr.Write ("D");
				}
				else
				{
					ostr.Write ("d");
				}
				break;
			}
			case CategoryValue.XBrigadeValue:
			{
				ostr.Write ("G");
				break;
			}	
			case CategoryValue.XRegimentValue:
			{
				ostr.Write ("R");
				break;
			}
			case CategoryValue.XBattalionValue:
			{
				ostr.Write ("B");
				break;
			}
			case CategoryValue.XCompanyValue:
			{
				ostr.Write ("C");
				break;
			}
			case CategoryValue.XPlatoonValue:
			{
				ostr.Write ("P");
				break;
			}
			case CategoryValue.XKampfgruppe:
			{
				ostr.Write ("KG");
				break;
			}
			case CategoryValue.XCombatCommand:
			{
				ostr.Write ("CC");
				break;
			}
			case CategoryValue.XTaskForce:
			{
				ostr.Write ("TF");
				break;
			}
			default:
			{
				ostr.Write ("X");
				break;
			}
		}
		// Replacement is always written, which is the layout Read expects when OB.XVersion is at
		// least 2; children are written one margin level deeper than this line.
		ostr.Write (' ');
		ostr.Write (_index);
		ostr.Write (' ');
		ostr.Write (_replacement);
		NameWrite (ostr);
		Item.Indent (ostr, margin + 1);
		ostr.Write ("Begin\n");
		foreach (Item o in _org_list)
		{
			o.Write (ostr, margin + 1);
		}
		Item.Indent (ostr, margin + 1);
		ostr.Write ("End\n");
	}

	/// <summary>
	/// Only leaf items contribute; a compound item just forwards the same array and counter to each
	/// child in turn.
	/// </summary>
	override public void TotalStrength (int [] strength, ref int units)
	{
		foreach (Item o in _org_list)
		{
			o.TotalStrength (strength, ref units);
		}
	}

	/// <summary>
	/// Depth-first and pre-order: this item wins over its children, and the first child subtree
	/// holding the index wins over later ones.
	/// </summary>
	override public Item FromIndex (int index)
	{
		//	first we check if this is the item of the right index
		if (base.FromIndex (index) != null)
		{
			return this;
		}
		//	if not then we search our subordinates
		foreach (Item o in _org_list)
		{
			Item item
			= o.FromIndex (index);
			if (item != null)
			{
				return item;
			}
		}
		//	if never found that index, fail
		return (Item) null;
	}
	/// <summary>
	/// Pre-order: a matching parent is appended before any matching descendants.
	/// </summary>
	override public void Find (string str, ref List <Item> ret)
	{
		if (_name.Contains (str))
		{
			ret.Add (this);
		}
		Item.ListFind (str, _org_list, ref ret);
	}
	/// <summary>
	/// Overwrites the nation across the whole subtree, including children that had their own
	/// nation.
	/// </summary>
	override public void SetAllNation (NationValue nation)
	{
		_nation = nation;
		foreach (Item o in _org_list)
		{
			o.SetAllNation (nation);
		}	
	}
	override public bool IsDivisional ()
	{
		// Divisional when the category is special, when this is a root, or when the parent's
		// category enum value is below 3.
		return Item.IsSpecial (_category) || _up == null || (int) _up.Category < 3;
	}
	/// <summary>
	/// Only direct children are checked; an HQ deeper in the tree does not count.
	/// </summary>
	override public bool HasHQ ()
	{
		foreach (Item item in _org_list) 
		{
			if (item.IsUnit ()) 
			{
				UnitItem u = (UnitItem) item;
				if (u.IsHQ ()) 
				{
					return true;
				}
			}
		}
		return false;
	}
	/// <summary>
	/// The largest index in the subtree, e.g. this item at 4 with children at 7 and 2 gives 7; an
	/// empty subtree gives this item's own index.
	/// </summary>
	override public int MaxIndex ()
	{
		int max_index
		= _index;
		foreach (Item o in _org_list)
		{
			int temp_index
			= o.MaxIndex ();
			if (temp_index > max_index)
			{
				max_index = temp_index;
			}
		}
		return max_index;
	}

	/// <summary>
	/// Compound items hold no quality of their own; the value is passed to every child.
	/// </summary>
	override public void SetQuality (int quality)
	{
		foreach (Item o in _org_list)
		{
			o.SetQuality (quality);
		}
	}

	/// <summary>
	/// Trims this item's name and calls TrimName on each direct child, so grandchildren are not
	/// trimmed.
	/// </summary>
	public void rimName ()
	{
		TrimName ();
		foreach (Item o in _org_list)
		{
			o.TrimName ();
		}
	}
}

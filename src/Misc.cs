/*
 * Holds game-wide static settings and lookup helpers shared by the rest of the program. The
 * settings are the two side names, which side Russian-aligned nations join, era flags, a dynamic
 * flag and the fanatical nations. The helpers turn nations, sides and conditions into display
 * strings and sort nations into sides. They also roll dice from one shared Random that SetSeed can
 * replace, work out distances from a start and end value, and convert month and year strings to
 * numbers and back. All state is static, so a setter affects every later caller.
 */
using System;

public class Misc {
  public const int NumberNations = 54;
  public const int NumberConditions = 5;

  /* Public data */

  public static SideValue XRussianSide = SideValue.XAlliedSide;
  /// <summary>
  /// XIsModern, XIsOlder and XIsDynamic all start false and change only through their setters;
  /// SetSides can also set XIsDynamic.
  /// </summary>
  public static bool      XIsModern = false;
  public static bool      XIsOlder = false;
  public static bool      XIsDynamic = false;

  /* Static functions */

  public static bool IsDynamic() { return XIsDynamic; }

  /// <summary>
  /// Any side other than Allied or Axis, such as XNoSide, maps to XNoSide.
  /// </summary>
  public static SideValue OtherSide(SideValue side) {
    switch(side) {
    case SideValue.XAlliedSide :
      return SideValue.XAxisSide;
    case SideValue.XAxisSide :
      return SideValue.XAlliedSide;
    default :
      return SideValue.XNoSide;
    }
  }

  /// <summary>
  /// Stores the two names in slots 0 and 1. If either name is empty or starts with '\0', XIsDynamic
  /// becomes true. Nothing here sets it back to false.
  /// </summary>
  public static void SetSides(string side0, string side1) {
    Sides[0] = side0;
    Sides[1] = side1;

    if (side0.Length==0 || side1.Length==0 ||
        side0[0]=='\0' || side1[0]=='\0') XIsDynamic = true;
  }

  public static void SetSide(SideValue side, string side_string) {
    // Uses the enum's numeric value as the slot index, while SideString reads slot 0 for Allied
    // and slot 1 for Axis.
    Sides[(int) side] = side_string;
  }

  public static void SetRussianSide(SideValue russian_side) {
    XRussianSide = russian_side;
  }

  public static void SetIsModern(bool is_modern) {
    XIsModern = is_modern;
  }

  public static bool IsModern() { return XIsModern; }

  public static void SetIsOlder(bool is_older) {
    XIsOlder = is_older;
  }

  public static bool IsOlder() { return XIsOlder; }

  /// <summary>
  /// Any side other than Allied or Axis gives "Unknown".
  /// </summary>
  public static string SideString(SideValue side) {
    switch(side) {
    case SideValue.XAlliedSide:
      return Sides[0];
    case SideValue.XAxisSide:
      return Sides[1];
    default:
      return MsgUnknown;
    }
  }

  /// <summary>
  /// Nations without a case, XNoNation among them, give "Unknown".
  /// </summary>
  public static string NationString(NationValue nation) {
    switch(nation) {
    case NationValue.XRussiaNation:
      return MsgRussian;
    case NationValue.XGermanyNation:
      return MsgGerman;
    case NationValue.XItalyNation:
      return MsgItalian;
    case NationValue.XRumaniaNation:
      return MsgRumanian;
    case NationValue.XHungaryNation:
      return MsgHungarian;
    case NationValue.XFinlandNation:
      return MsgFinnish;
    case NationValue.XPolandNation:
      return MsgPolish;
    case NationValue.XFranceNation:
      return MsgFrench;
    case NationValue.XBritainNation:
      return MsgBritish;
    case NationValue.XUSNation:
      return MsgAmerican;
    case NationValue.XNetherlandsNation:
      return MsgNetherland;
    case NationValue.XBelgiumNation:
      return MsgBelgian;
    case NationValue.XYugoslaviaNation:
      return MsgYugoslavian;
    case NationValue.XNorwayNation:
      return MsgNorwegian;
    case NationValue.XGreeceNation:
      return MsgGreecian;
    case NationValue.XFrenchVichyNation:
      return MsgFrenchVichy;
    case NationValue.XRumaniaAlliedNation:
      return MsgRumanianAllied;
    case NationValue.XItalyAlliedNation:
      return MsgItalianAllied;
    case NationValue.XFrenchFreeNation:
      return MsgFrenchFree;
    case NationValue.XGermanySSNation:
      return MsgGermanSS;
    case NationValue.XRussianGuardsNation:
      return MsgRussianGuards;
    case NationValue.XUSABNation:
      return MsgAmericanAB;
    case NationValue.XBritainABNation:
      return MsgBritishAB;
    case NationValue.XCanadaNation:
      return MsgCanadian;
    case NationValue.XCommonwealthNation:
      return MsgCommonwealth;
    case NationValue.XEgyptNation:
      return MsgEgyptian;
    case NationValue.XIsraelNation:
      return MsgIsraeli;
    case NationValue.XIraqNation:
      return MsgIraqi;
    case NationValue.XKuwaitNation:
      return MsgKuwaiti;
    case NationValue.XRepGuardNation:
      return MsgRepGuard;
    case NationValue.XSyriaNation:
      return MsgSyrian;
    case NationValue.XJordanNation:
      return MsgJordanian;
    case NationValue.XWestGerNation :
      return MsgWestGerman;
    case NationValue.XEastGerNation :
      return MsgEastGerman;
    case NationValue.XSouthKorNation :
      return MsgSouthKorean;
    case NationValue.XNorthKorNation :
      return MsgNorthKorean;
    case NationValue.XLuftwaffeNation :
      return MsgLuftwaffe;
    case NationValue.XNATONation :
      return MsgNATO;
    case NationValue.XWarsawPactNation :
      return MsgWarsawPact;
    case NationValue.XCzechoslovakiaNation :
      return MsgCzechoslovakia;
    case NationValue.XAustriaNation :
      return MsgAustria;
    case NationValue.XDenmarkNation :
      return MsgDenmark;
    case NationValue.XChinaNation :
      return MsgChina;
    case NationValue.XTaiwanNation :
      return MsgTaiwan;
    case NationValue.XIranNation :
      return MsgIranian;
    case NationValue.XIranGuardNation :
      return MsgIranianGuards;
    case NationValue.XAustroHungarianNation :
      return MsgAustroHungarian;
    case NationValue.XJapanNation :
      return MsgJapanese;
    case NationValue.XUSMarineNation :
      return MsgAmericanMarine;
    case NationValue.XSlovakiaNation :
      return MsgSlovakian;
    case NationValue.XNKVDNation:
      return MsgNKVD;
    case NationValue.XSouthVietnameseNation :
      return MsgSouthVietnamese;
    case NationValue.XVietnamMarinesNation :
      return MsgVietnamMarines;
    case NationValue.XNorthVietnameseNation :
      return MsgNorthVietnamese;
    default:
      return MsgUnknown;
    }
  }

  /// <summary>
  /// seedd only records the last value given to SetSeed. It stays 0 until SetSeed is called, even
  /// though randd starts with its own default seed.
  /// </summary>
  public static int seedd = 0;

  /// <summary>
  /// random() is in [0, 1), so the result after truncation runs from 1 to radix. For example, with
  /// radix 6 a draw of 0.5 gives (int)(3 + 1) = 4.
  /// </summary>
  public static int DieRoll(int radix) {
    int result = (int)(random()*radix + 1);

    return result;
  }

  public static void SetSeed(int seed) {
    // Replacing the shared generator makes every later DieRoll and random call repeat for the same
    // seed.
    randd = new Random(seed);
    seedd = seed;
  }

  public static int GetSeed() {
    return seedd;
  }

  public static double random() {
    return randd.NextDouble();
  }

  public static Random Randd {
    get {
      return randd;
    }
  }

  public static int UpDelta(int xfrom, int xto) {
    // delta is the absolute difference. The extra half of delta rounds down or up depending on
    // whether xfrom is even. For example, xfrom 2 and xto 5 give delta 3 and 3 + 3/2 = 4, while
    // odd xfrom 3 and xto 0 give 3 + 4/2 = 5.
    int delta = (xfrom>xto)? xfrom - xto : xto - xfrom;

    return (xfrom % 2==0)?
      delta + delta/2 :
      delta + (delta+1)/2;    
  }

  public static int DownDelta(int xfrom, int xto) {
    // The mirror of UpDelta: even xfrom rounds the half up. For example, xfrom 2 and xto 5 give 3
    // + 4/2 = 5, and xfrom 3 and xto 0 give 3 + 3/2 = 4.
    int delta = (xfrom>xto)? xfrom - xto : xto - xfrom;

    return (xfrom % 2==0)?
      delta + (delta+1)/2 :
      delta + delta/2;
  }

  public static int MonthToInt(string str) {
    // The match is exact and case-sensitive. "March" gives 3, and any name not in Months falls
    // back to 1.
    for (int i=0; i < 12; i++) {
      if (Months[i]==str) {
	return i + 1;
      }
    }

    return 1;
  }

  public static int YearToInt(string str) {
    // The match is exact on "1939" to "1945", giving 39 to 45. Anything else falls back to 39.
    for (int i=0; i < 7; i++) {
      if (Years[i]==str) {
	return i + 39;
      }
    }

    return 39;
  }

  public static string IntToMonth(int month) {
    // Takes 1 to 12. Any other value is outside Months and throws IndexOutOfRangeException.
    return Months[month - 1];
  }

  public static string IntToYear(int year) {
    // Takes 39 to 45; other values index outside Years and throw.
    return Years[year - 39];
  }

  /* Static determination of nationality */

  public static SideValue SideOf(NationValue nation) {
    // Russian-aligned nations follow XRussianSide, which defaults to Allied and is set by
    // SetRussianSide. The listed western and allied nations are always Allied. XNoNation has no
    // side, and every other nation, including any added later without a case, falls to Axis.
    switch(nation) {
    case NationValue.XNoNation :
      return SideValue.XNoSide;
    case NationValue.XRussiaNation :
    case NationValue.XPolandNation :
    case NationValue.XRussianGuardsNation :
    case NationValue.XWarsawPactNation :
    case NationValue.XCzechoslovakiaNation :
    case NationValue.XNKVDNation:
      return XRussianSide;
    case NationValue.XNorwayNation :
    case NationValue.XBritainNation :
    case NationValue.XFranceNation :
    case NationValue.XNetherlandsNation :
    case NationValue.XBelgiumNation :
    case NationValue.XGreeceNation :
    case NationValue.XYugoslaviaNation :
    case NationValue.XUSNation :
    case NationValue.XItalyAlliedNation :
    case NationValue.XRumaniaAlliedNation :
    case NationValue.XFrenchFreeNation :
    case NationValue.XUSABNation :
    case NationValue.XBritainABNation :
    case NationValue.XCommonwealthNation :
    case NationValue.XCanadaNation :
    case NationValue.XIsraelNation :
    case NationValue.XKuwaitNation :
    case NationValue.XWestGerNation :
    case NationValue.XSouthKorNation :
    case NationValue.XNATONation :
    case NationValue.XAustriaNation :
    case NationValue.XDenmarkNation :
    case NationValue.XTaiwanNation :
    case NationValue.XUSMarineNation :
    case NationValue.XSouthVietnameseNation :
    case NationValue.XVietnamMarinesNation :
      return SideValue.XAlliedSide;
    default:
      return SideValue.XAxisSide;
    }
  }

  /* Static test for ConditionValue */

  public static string ConditionDesc(ConditionValue condition) {
    // A condition with no case falls through the switch to the "Normal" text.
    switch(condition) {
    case ConditionValue.XNormalCond :
      return MsgNormalCond;
    case ConditionValue.XSoftCond :
      return MsgSoftCond;
    case ConditionValue.XMudCond :
      return MsgMudCond;
    case ConditionValue.XSnowCond :
      return MsgSnowCond;
    case ConditionValue.XFrozenCond :
      return MsgFrozenCond;
    }

    return MsgNormalCond;
  }

  public static string UnknownStrength(int strength) {
    // The count of X's equals the number of decimal digits, capped at four: 250 gives "XXX" and
    // 5000 gives "XXXX". Zero and negative values give "X".
    if (strength < 10) return "X";
    else if (strength < 100) return "XX";
    else if (strength < 1000) return "XXX";
    else return "XXXX";
  }

  public static void SetFanatical(NationValue[] fanatical_nation, 
				  int fanatical_number) {
    // Keeps the caller's array reference rather than a copy. fanatical_number must not exceed its
    // length, since IsFanatical reads that many entries.
    XFanaticalNation = fanatical_nation;
    XFanaticalNumber = fanatical_number;
  }
  
  public static bool IsFanatical(NationValue nation) {
    // Only the first XFanaticalNumber entries are checked, so before SetFanatical is called
    // (number 0) every nation is not fanatical.
    for (int i=0; i<XFanaticalNumber; i++) {
      if (nation==XFanaticalNation[i]) {
	return true;
      }
    }

    return false;
  }

  /* Magic numbers for internal use */

  public const int MaxStack = 128;

  /* Private names for internal use */

  static string[] Months = { "January", "February", "March", "April", "May",
			     "June", "July", "August", "September", 
			     "October", "November", "December"};

  static string[] Years = { "1939", "1940", "1941", "1942", "1943", 
			    "1944", "1945"};

  static string[] Sides = {MsgAllied, MsgAxis};

  /// <summary>
  /// The one generator behind DieRoll and random. It starts unseeded, so rolls differ between runs
  /// until SetSeed is called.
  /// </summary>
  public static System.Random randd = new Random();

  public static NationValue[] XFanaticalNation = null;
  public static int XFanaticalNumber = 0;

  private const string MsgAllied = "Allied";
  private const string MsgAxis = "Axis";
  private const string MsgUnknown = "Unknown";
  private const string MsgRussian = "Russian";
  private const string MsgGerman = "German";
  private const string MsgItalian = "Italian";
  private const string MsgRumanian = "Rumanian";
  private const string MsgHungarian = "Hungarian";
  private const string MsgFinnish = "Finnish";
  private const string MsgPolish = "Polish";
  private const string MsgFrench = "French";
  private const string MsgBritish = "British";
  private const string MsgAmerican = "American";
  private const string MsgNetherland = "Netherland";
  private const string MsgBelgian = "Belgian";
  private const string MsgYugoslavian = "Yugoslavian";
  private const string MsgNorwegian = "Norwegian";
  private const string MsgGreecian = "Greecian";
  private const string MsgFrenchVichy = "French-Vichy";
  private const string MsgRumanianAllied = "Rumanian-Allied";
  private const string MsgItalianAllied = "Italian-Allied";
  private const string MsgFrenchFree = "French-Free";
  private const string MsgGermanSS = "German-SS";
  private const string MsgRussianGuards = "Russian-Guards";
  private const string MsgAmericanAB = "American-Airborne";
  private const string MsgBritishAB = "British-Airborne";
  private const string MsgCanadian = "Canadian";
  private const string MsgCommonwealth = "Commonwealth";
  private const string MsgEgyptian = "Egyptian";
  private const string MsgIsraeli = "Israeli";
  private const string MsgIraqi = "Iraqi";
  private const string MsgKuwaiti = "Kuwaiti";
  private const string MsgRepGuard = "Republican-Guard";
  private const string MsgSyrian = "Syrian";
  private const string MsgJordanian = "Jordanian";
  private const string MsgWestGerman = "West-German";
  private const string MsgEastGerman = "East-German";
  private const string MsgSouthKorean = "South-Korean";
  private const string MsgNorthKorean = "North-Korean";
  private const string MsgLuftwaffe = "Luftwaffe";
  private const string MsgNATO = "NATO";
  private const string MsgWarsawPact = "Warsaw-Pact";
  private const string MsgCzechoslovakia = "Czechoslovakia";
  private const string MsgAustria = "Austria";
  private const string MsgDenmark = "Denmark";
  private const string MsgChina = "Chinese";
  private const string MsgTaiwan = "Taiwan";
  private const string MsgIranian = "Iranian";
  private const string MsgIranianGuards = "Iranian Guards";
  private const string MsgAustroHungarian = "Austro-Hungarian";
  private const string MsgJapanese = "Japanese";
  private const string MsgAmericanMarine = "American-Marine";
  private const string MsgSlovakian = "Slovakian";
  private const string MsgNKVD = "NKVD";
  private const string MsgSouthVietnamese = "South-Vietnamese";
  private const string MsgVietnamMarines = "Vietnam-Marines";
  private const string MsgNorthVietnamese = "North Vietnamese";
  private const string MsgJanuary = "January";
  private const string MsgFebruary = "February";
  private const string MsgMarch = "March";
  private const string MsgApril = "April";
  private const string MsgMay = "May";
  private const string MsgJune = "June";
  private const string MsgJuly = "July";
  private const string MsgAugust = "August";
  private const string MsgSeptember = "September";
  private const string MsgOctober = "October";
  private const string MsgNovember = "November";
  private const string MsgDecember = "December";
  private const string MsgNormalCond = "Normal";
  private const string MsgSoftCond = "Soft";
  private const string MsgMudCond = "Mud";
  private const string MsgSnowCond = "Snow";
  private const string MsgFrozenCond = "Frozen";
}

/*
 * Draws an information panel for one map hex. It shows a terrain box with terrain, elevation,
 * visibility, supply, objective and fortification details, then one counter image for each unit
 * stacked in that hex. The counters run left to right in portrait mode and top to bottom in
 * landscape mode. OnDraw runs the background, terrain and unit steps in that order, and each step
 * advances the shared _x_coor/_y_coor cursor so the next piece lands right after the previous one.
 * While a long press is held, alt mode replaces the terrain text with a hex outline and side
 * labels, and replaces counter details with a name chain and combat values. Taps beyond the
 * terrain box toggle per-counter flags in _selected and raise OnSelChange. Bitmaps and picture
 * tables are static, so they are decoded once and shared by every instance.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;


/// <summary>
/// Builds on a scrollable, scalable base view; the panel's content extent is pushed to it through
/// SetWidth and SetHeight, so it can scroll along whichever axis the stack grows on.
/// </summary>
public class HexInfo : LorbeVel.TScrollView
{
    // Special values 

    private const string MsgElevation = "Elevation";
    private const string MsgObjective = "Objective";
    /// <summary>
    /// Upper-case hazard labels are shown for an intact hazard; the mixed-case P variants are
    /// chosen when the hex also has the penetrated flag.
    /// </summary>
    private const string MsgCongestion = "CONGESTION";
    private const string MsgObstacles = "OBSTACLES";
    private const string MsgObstaclesP = "Obstacles";
    private const string MsgMines1 = "MINES x 1";
    private const string MsgMines1P = "Mines x 1";
    private const string MsgMines2 = "MINES x 2";
    private const string MsgMines2P = "Mines x 2";
    private const string MsgMines3 = "MINES x 3";
    private const string MsgMines3P = "Mines x 3";
    private const string MsgPersistent = "PERSISTENT";
    private const string MsgNonPersist = "NON-PERSISTENT";
    private const string MsgRadiation = "RADIATION";
    /// <summary>
    /// Upper-case fortification names are shown for a held position, and the V variants when the
    /// hex has the vacated flag.
    /// </summary>
    private const string MsgImproved = "IMPROVED";
    private const string MsgTrench = "TRENCH";
    private const string MsgBunker = "BUNKER";
    private const string MsgPillbox = "PILLBOX";
    private const string MsgRedoubt = "REDOUBT";
    private const string MsgFort = "FORT";
    private const string MsgImprovedV = "Improved";
    private const string MsgTrenchV = "Trench";
    private const string MsgBunkerV = "Bunker";
    private const string MsgPillboxV = "Pillbox";
    private const string MsgRedoubtV = "Redoubt";
    private const string MsgFortV = "Fort";
    private const string MsgVisibility = "Visibility";
    private const string MsgSrc = "Src";
    private const string MsgSource = "Source";
    private const string MsgLocalSupply = "Local Supply";
    private const string MsgSupply = "Supply";
    private const string MsgRange = "Range";
    private const string MsgUnknown = "Unknown";
    private const string MsgPts = "pts";
    private const string MsgMorale = "Morale";
    private const string MsgMovement = "Movement";
    private const string MsgFatigue = "Fatigue";
    private const string MsgMaxFatigue = "Max Fatigue";
    private const string MsgHasFired = "Has Fired";
    private const string MsgNoFire = "Cannot Fire";
    private const string MsgHasMoved = "Has Moved";
    private const string MsgHasNotFired = "Not Fired";
    private const string MsgHasAssaulted = "Has Assaulted";
    private const string MsgNoAssault = "Cannot Assault";
    private const string MsgHasNotAssaulted = "Not Assaulted";
    /// <summary>
    /// Space-padded status labels are drawn centred, with an outline, by the string overload of
    /// PutStatus, one per status row under the counter.
    /// </summary>
    private const string MsgDisrupted = " DISRUPTED ";
    private const string MsgDeploying = " Deploying ";
    private const string MsgPatrolling = " Patrolling ";
    private const string MsgHasPersistent = " Has Chemical Weapon ";
    private const string MsgHasNonPersist = " Has NP Chemical Weapon ";
    private const string MsgHasNuclear = " Has Nuclear Weapon ";
    private const string MsgBroken = " BROKEN ";
    private const string MsgIsolated = " ISOLATED ";
    private const string MsgFixed = " FIXED ";
    private const string MsgLowAmmo = " LOW AMMO ";
    private const string MsgLowFuel = " LOW FUEL ";
    private const string MsgLowAmmoFuel = " LOW AMMO/FUEL ";
    private const string MsgUnavailable = " UNAVAILABLE ";
    private const string MsgOutOfCommand = " OUT OF COMMAND ";
    private const string MsgStockpiled = " Stockpiled ";
    private const string MsgSettingUp = " Setup Required ";
    private const string MsgHasBoats = " Has Boats ";
    private const string MsgBridgeOps = " Bridge Ops ";
    private const string MsgPlotted = " Plotted ";
    private const string MsgHasBridge = " Has Bridge ";
    private const string MsgNoBridge = " NO BRIDGE ";
    private const string MsgDiggingIn = " Digging-In ";
    private const string MsgClearingMines = " Clearing Mines ";
    private const string MsgClearingObstacles = " Clearing Obstacles ";
    private const string MsgClearingRubble = " Clearing Rubble ";
    private const string MsgLayingMines = " Laying Mines ";
    /// <summary>
    /// Appended straight after the movement number by PutMovement, giving text such as "Movement
    /// 4R".
    /// </summary>
    private const string MsgT = "T";
    private const string MsgR = "R";
    private const string MsgHQ = "HQ";
    private const string MsgHard = "Hard";
    private const string MsgSoft = "Soft";
    private const string MsgMineClearing = "Mine Clear";
    private const string MsgDemolition = "Demolition";
    private const string MsgBridgeEng = "Bridge Eng";
    private const string MsgMineBridge = "Mine/Bridge";
    private const string MsgAmphibious = "Amphibious";
    private const string MsgAmphRecon = "Amph/Recon";
    private const string MsgIndirectFire = "Indirect Fire";
    private const string MsgIndirectWMD = "IF/WMD";
    private const string MsgCanWMD = "WMD";
    private const string MsgReconCavUnit = "Recon/Cav";
    private const string MsgReconUnit = "Recon Unit";
    private const string MsgCavUnit = "Cavalry Unit";
    private const string MsgUAV = "UAV";
    private const string MsgDECEPTION = "DECEPTION";
    private const string MsgTowedGuns = "Towed Guns";
    private const string MsgSiegeGuns = "Siege Guns";
    private const string MsgSiegeRail = "Siege Guns (Rail)";
    private const string MsgRailUnit = "Rail Unit";
    private const string MsgAssault = "Assault";
    private const string MsgAntiAir = "AA";
    private const string MsgDefense = "Defense";
    private const string MsgSpeed = "Speed";
    private const string MsgHardTarget = "Hard Target";
    private const string MsgNoMorale = "No Morale";
    private const string MsgAttacking = "Attacking";
    private const string MsgRailOut = "RAIL OUT";
    private const string MsgRubble = "RUBBLE";
    private const string MsgRubbleC = "Rubble";
    private const string MsgImpassible = "IMPASSIBLE";
    private const string MsgFiring = "Fire Ability";
    private const string MsgOthers = "\nand others...";
    private const string MsgFacing = "Facing";
    private const string MsgSingleUse = "Single Use";
    private const string MsgDitch = "Ditch";
    private const string MsgWall = "Wall";
    private const string MsgCaptured = " CAPTURED ";
    private const string MsgOnFoot = " On Foot ";
    private const string MsgDamaged = "Damaged";
    private const string MsgEngBridge = "Eng Bridge";
    private const string MsgPontoon = "Pontoon";
    private const string MsgGuided = "Guided";
    private const string MsgTIS = "Thermal IS";
    private const string MsgGuidedTIS = "Guided/TIS";
    private const string MsgDeployed = "Deployed";
    private const string MsgBridge = "Bridge";
    private const string MsgDamage = "DAMAGED";
    private const string MsgWired = "WIRED";
    private const string MsgLtWired = "Lt Wired";
    private const string MsgMedWired = "Med Wired";
    private const string MsgHvyWired = "Hvy Wired";
    private const string MsgFERRY = "FERRY";
    private const string MsgFerry = "Ferry";
    private const string MsgCavalry = "Cavalry";

    // Dimensions

    private const int TextMargin = 9;
    /// <summary>
    /// Baselines, measured from a counter's top edge, of the strength/morale row and of the
    /// movement/fatigue row.
    /// </summary>
    private const int TextRow1   = 91;
    private const int TextRow2   = 108;
    /// <summary>
    /// Offset from a counter's top edge to the top of its name plate, used by UnitNameRect for
    /// normal and unknown counters alike.
    /// </summary>
    private const int UnitNameY  = 60;

    /// <summary>
    /// Number of plate images stacked in alt mode, and the cap on text lines: the component line
    /// plus up to six items from the Up chain.
    /// </summary>
    private const int MaxName = 7;

    /// <summary>
    /// Picture sheets are grids of 200x80 cells with 5 cells per row; picture index 7 maps to
    /// column 2, row 1, giving source rect (400,80)-(600,160).
    /// </summary>
    private const int PictureWidth = 200;
    private const int PictureHeight = 80;
    private const int PictureRow = 5;

    // Variables 

    private Context _context;
    private Scenario _scenario;
    private ForcesDraw _gr;

    /// <summary>
    /// Only stored and exposed through properties within this class; Initialize turns the master
    /// switch on, and the other two keep the bool default of false.
    /// </summary>
    private bool _sound_on;              // Sound on switches
    private bool _movement_snds;
    private bool _combat_snds;

    /// <summary>
    /// Sizes of the horizontal (portrait) and vertical (landscape) blank boxes, taken from their
    /// bitmaps; they set the fixed axis and the minimum length of the panel.
    /// </summary>
    private int _h_width;               // Blank width
    private int _h_height;              // Blank height
    private int _v_width;               // Blank width
    private int _v_height;              // Blank height

    /// <summary>
    /// Window rects start at the origin and match the bitmap sizes, so the same rect serves as both
    /// source and destination and the bitmap is drawn unscaled at the panel's top-left.
    /// </summary>
    private Rect _h_window;             // Blank full window
    private Rect _v_window;             // Blank full window
    private Rect _th_window;            // Terrain window
    /// <summary>
    /// The vertical terrain box keeps separate source and destination rects; both currently equal
    /// the full bitmap.
    /// </summary>
    private Rect _tv_window_src;        // Terrain window
    private Rect _tv_window_dest;       // Terrain window
    private Rect _u_window;             // Window for unit display 

    /// <summary>
    /// True means the stack runs horizontally after the horizontal terrain box; false means it runs
    /// vertically below the vertical terrain box.
    /// </summary>
    private bool _portrait;              // Portrait mode true

    /// <summary>
    /// Drawing cursor: DrawBackground resets it to zero, DrawTerrain advances it past the terrain
    /// box, and each drawn counter advances it by one counter size.
    /// </summary>
    private int _x_coor;                // Calculating X coor
    private int _y_coor;                // Calculating Y coor

    /// <summary>
    /// Width is half the nation's back bitmap, because that bitmap holds the plain and highlighted
    /// frames side by side; LoadUnit sets both from the last nation loaded.
    /// </summary>
    private int _unit_width;            // Total width of unit
    private int _unit_height;           // Total height of unit

    Paint _units_font;                  // For unit names
    Paint _small_font;                  // For terrain description
    /// <summary>
    /// Set and cleared by the long-press handlers on the UI thread; DrawTerrain and DrawUnit read
    /// it to choose between normal and alt layouts.
    /// </summary>
    private bool _alt_mode;
    Paint _alt_font;                    // For alt mode

    private Paint _hex_pen;             // To draw hex

    /// <summary>
    /// InScaled = false decodes resources at their native pixel size, which keeps the hard-coded
    /// pixel offsets used throughout the drawing code aligned with the bitmaps.
    /// </summary>
    private BitmapFactory.Options _options = new BitmapFactory.Options() { InScaled = false };

    // Drawing

    private static Bitmap _h_blankbox;     // Horizontal blank box
    /// <summary>
    /// Static, so the first instance's Initialize decodes them and later instances reuse the same
    /// bitmaps.
    /// </summary>
    private static Bitmap _v_blankbox;     // Vertical blank box
    private static Bitmap _h_terrain;      // Horizomtal terrain box
    private static Bitmap _v_terrain;      // Vertical terrain box
    private static Bitmap _unit_name;      // Name plate
    /// <summary>
    /// Scratch rects shared by almost every draw helper; each helper sets them right before its
    /// DrawBitmap call, so their contents never carry over between helpers.
    /// </summary>
    private Rect _info_src = new Rect();
    private Rect _info_dest = new Rect();

    /// <summary>
    /// Indexed by (int)NationValue; a null slot makes DrawUnitBack, DrawUnknownBack and DrawPicture
    /// skip that layer instead of failing.
    /// </summary>
    private static Bitmap[] _unit_back = new Bitmap[54];    // Game piece back
    public static Bitmap[] _unit_pict = new Bitmap[54];    // Game piece pictures
    /// <summary>
    /// One map per nation from unit component name to picture index in that nation's sheet;
    /// AddPicture fills it and Picture reads it.
    /// </summary>
    private static Dictionary<string, int>[] _pictures = new Dictionary<string, int>[54];

    // Tables

    private StringBuilder _builder = new StringBuilder(256);
    /// <summary>
    /// Yellow marks values that differ from a unit's base value, plus local supply, objectives, and
    /// supply sources; _ter_color is the current colour used by PutTerrainString.
    /// </summary>
    private Color _sp_color = new Color();     // Special position
    private Color[] _no_color = new Color[2];
    /// <summary>
    /// Movement colours by remaining share: index 0 green, 1 yellow, 2 orange, chosen in
    /// PutMovement.
    /// </summary>
    private Color[] _mov_color = new Color[3];
    private Color _ter_color = new Color();
    /// <summary>
    /// Indexed by (int)FatigueValue from FatigueLevel, so that enum must stay within three values.
    /// </summary>
    private Color[] _fat_color = new Color[3];
    private static Bitmap _unknown;

    /// <summary>
    /// Chooses the corners for the nation shield and the spotted icon; the two always sit in
    /// opposite corners of a counter.
    /// </summary>
    private bool _axis_on_left = true;

    /// <summary>
    /// Hex currently shown; it changes only through NewHex, or through Startup copying a valid hex.
    /// </summary>
    private HexCoor _hex = new HexCoor(0, 0);

    private string _dist_scale = "km";          // Distance scale

    /// <summary>
    /// Selection flag per stack position, matched by index to the order of
    /// _scenario.Counters(_hex).
    /// </summary>
    private bool[] _selected = new bool[128];
    private Path _polygon = new Path();
    /// <summary>
    /// Baselines of the three status rows, refilled for each counter in PutStatus.
    /// </summary>
    private int[] _y_off = new int[3];
    /// <summary>
    /// Neighbour hex scratch value that IsHex fills through ref, shared by DrawTerrainSides and
    /// HasSpecialSide.
    /// </summary>
    private HexCoor _thex = new HexCoor(-1, -1);

    // Constructors

    public HexInfo(Context context, Scenario scenario, ForcesDraw gr) :
        base(context, 30)
    {
        // Both constructors pass 30 to the base and then share Initialize, so all setup lives in
        // one place.
        Initialize(context, scenario, gr);
    }

    public HexInfo(Context context, IAttributeSet attributes, Scenario scenario, ForcesDraw gr) :
        base(context, attributes, 30)
    {
        Initialize(context, scenario, gr);
    }

    /// <summary>
    /// Loads the shared bitmaps, creates the paints and colour tables, prepares the per-nation
    /// picture maps, sizes the window rects from the bitmaps, and sets a scale range of 0.5 to 2.0
    /// at scale 1.
    /// </summary>
    private void Initialize(Context context, Scenario scenario, ForcesDraw gr)
    {
        _context = context;
        _scenario = scenario;
        _gr = gr;

        // Each static bitmap is decoded only if still null, so creating further panels costs no
        // extra decoding.
        if (_h_blankbox == null)
        {
            _h_blankbox = BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.BlankboxH, _options);
        }

        if (_v_blankbox == null)
        {
            _v_blankbox = BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.BlankboxV, _options);
        }

        if (_h_terrain == null)
        {
            _h_terrain = BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.TerrainH, _options);
        }

        if (_v_terrain == null)
        {
            _v_terrain = BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.TerrainV, _options);
        }

        if (_unit_name == null)
        {
            _unit_name = BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.UnitName, _options);
        }

        if (_unknown == null)
        {
            _unknown = BitmapFactory.DecodeResource(Resources, PanzerCampaigns.Resource.Drawable.Unknown, _options);
        }

        _units_font = new Paint();
        _units_font.Color = Color.White;
        _units_font.TextSize = 9;
        _units_font.AntiAlias = true;
        
        _small_font = new Paint();
        _small_font.Color = Color.White;
        _small_font.TextSize = 12;
        _small_font.SetTypeface(Typeface.DefaultBold);
        _small_font.AntiAlias = true;

        _alt_font = new Paint();
        _alt_font.Color = Color.White;
        _alt_font.TextSize = 9;
        _alt_font.AntiAlias = true;

        _sp_color    = Color.Rgb(235, 235, 000);   // Yellow
        _no_color[0] = Color.Rgb(255, 255, 255);   // White
        _no_color[1] = Color.Rgb(000, 000, 000);   // Black
        _mov_color[0] = Color.Rgb(000, 235, 000);  // Green
        _mov_color[1] = Color.Rgb(235, 235, 000);  // Yellow
        _mov_color[2] = Color.Rgb(235, 100, 000);  // Orange
        _ter_color = Color.Rgb(235, 235, 000);     // Yellow
        _fat_color[0] = Color.Rgb(000, 235, 000);  // Green
        _fat_color[1] = Color.Rgb(235, 235, 000);  // Yellow
        _fat_color[2] = Color.Rgb(235, 100, 000);  // Orange

        _hex_pen = new Paint();
        _hex_pen.StrokeWidth = 2;
        _hex_pen.SetStyle(Paint.Style.Stroke);

        // Every nation slot gets an empty map here, so AddPicture and Picture can index _pictures
        // without null checks.
        for (int i = 0; i < 54; i++)
        {
            if (_pictures[i] == null)
            {
                _pictures[i] = new Dictionary<string, int>();
            }
        }

        _sound_on = true;

        _h_width = _h_blankbox.Width;
        _h_height = _h_blankbox.Height;
        _h_window = new Rect(0, 0, _h_width, _h_height);

        _v_width = _v_blankbox.Width;
        _v_height = _v_blankbox.Height;
        _v_window = new Rect(0, 0, _v_width, _v_height);

        _th_window = new Rect(0, 0, _h_terrain.Width, _h_terrain.Height);
        _tv_window_src = new Rect(0, 0, _v_terrain.Width, _v_terrain.Height);
        _tv_window_dest = new Rect(0, 0, _v_terrain.Width, _v_terrain.Height);
        _u_window = new Rect(0, 0, _unit_name.Width, _unit_name.Height);

        // Only one axis is fixed here; SetPortrait later calls SetSize, which sets both axes for
        // the chosen orientation and the current stack.
        if (_portrait)
        {
            SetWidth(_h_width);
        }

        else
        {
            SetHeight(_v_height);
        }

        // Set scale

        SetMaxScale(2.0f, true);
        // Scale bounds apply to the whole panel; InfoHeight and InfoWidth report blank box sizes
        // multiplied by the current Scale.
        SetMinScale(0.5f, true);
        SetScale(1.0f, true);

        // A fresh panel starts with no counters selected.
        ClearSelected();
    }

    /// <summary>
    /// Must run first in OnDraw: it resets the cursor that DrawTerrain and DrawUnits advance, and
    /// paints the blank box for the current orientation as the backdrop.
    /// </summary>
    private void DrawBackground(Canvas canvas)
    {
        _x_coor = 0;
        _y_coor = 0;

        if (_portrait)
        {
            canvas.DrawBitmap(_h_blankbox, _h_window, _h_window, null);
        }

        else
        {
            canvas.DrawBitmap(_v_blankbox, _v_window, _v_window, null);
        }
    }

    // Draw terrain

    private void DrawTerrain(Canvas canvas)
    {
        // Portrait draws the horizontal terrain box at the left and moves x past it. Landscape
        // draws the vertical box at the top, writes text into a centred band as wide as the
        // horizontal box, and moves y past it.
        if (_portrait)
        {
            canvas.DrawBitmap(_h_terrain, _th_window, _th_window, null);

            if (_alt_mode)
            {
                TerrainInfoAlt(canvas, _th_window);
            }

            else
            {
                TerrainInfoNorm(canvas, _th_window);
            }

            _x_coor += _h_terrain.Width;
        }

        else
        {
            canvas.DrawBitmap(_v_terrain, _tv_window_src, _tv_window_dest, null);

            // Centring example: a 260-wide vertical box and a 200-wide horizontal box give left =
            // 30, so the text band spans x 30 to 230.
            int left = (_v_terrain.Width - _h_terrain.Width) / 2;
            _info_dest.Set(0, 0, _th_window.Width(), _tv_window_dest.Height());
            _info_dest.Offset(left, 0);

            if (_alt_mode)
            {
                TerrainInfoAlt(canvas, _info_dest);
            }

            else
            {
                TerrainInfoNorm(canvas, _info_dest);
            }

            _y_coor += _v_terrain.Height;
        }
    }

    // Normal terrain info

    private void TerrainInfoNorm(Canvas canvas, Rect dest)
    {
        // Row counter for PutTerrainString: even rows are left-aligned labels and odd rows are
        // right-aligned values on the same line, so row 0 and row 1 share line one. A lone label
        // adds 2 to leave the right slot empty.
        int row = 0;
        // Terrain is read through the Map view of the scenario; the default branch compares it
        // with the Scenario Ground result and shows a differing one in brackets.
        Terrain terrain = ((Map)_scenario).Ground(_hex);
        _ter_color = Color.White;

        // The special cases are tested in this order and only the first match is shown, so an
        // impassible hex never shows its bridge, ferry or terrain modifier.
        if (_scenario.HasHexFlag(_hex, Units.XImpassibleHex))      // Impassible
        {
            PutTerrainString(canvas, dest, MsgImpassible, row++);
            row++;
        }

        else if (_scenario.HasHexFlag(_hex, Units.XRubbleHex))  // Rubble
        {
            if (_scenario.HasHexFlag(_hex, Units.XClearedHex))
            {
                PutTerrainString(canvas, dest, MsgRubbleC, row++);
            }

            else
            {
                PutTerrainString(canvas, dest, MsgRubble, row++);
            }

            // TerrainMod is printed with a percent sign, so 25 appears as "25%".
            PutTerrainMixed(canvas, dest, _scenario.TerrainMod(terrain), "%", row++);
        }

        else if (_scenario.HasPontoonBridge(_hex))                   // Pontoon bridge
        {
            PutTerrainString(canvas, dest, MsgPontoon, row++);
            PutTerrainMixed(canvas, dest, _scenario.TerrainMod(terrain), "%", row++);
        }

        else if (_scenario.HasBigBridge(_hex))                       // Big bridge
        {
            if (_scenario.HasHexFlag(_hex, Units.XBridgeDamageHex))       // Damaged
            {
                PutTerrainString(canvas, dest, MsgDamage, row++);
            }

            else if (_scenario.HasHexFlag(_hex, Units.XWiredBridgeHex))   // Wired
            {
                PutTerrainString(canvas, dest, MsgWired, row++);
            }

            else
            {
                PutTerrainString(canvas, dest, MsgBridge, row++);
            }

            PutTerrainMixed(canvas, dest, _scenario.TerrainMod(terrain), "%", row++);
        }

        else if (_scenario.HasBigFerry(_hex))                        // Ferry
        {
            if (_scenario.HasHexFlag(_hex, Units.XBridgeDamageHex))       // Damaged
            {
                PutTerrainString(canvas, dest, MsgDamage, row++);
            }

            else
            {
                PutTerrainString(canvas, dest, MsgFerry, row++);
            }

            PutTerrainMixed(canvas, dest, _scenario.TerrainMod(terrain), "%", row++);
        }

        else
        {
            // The prime ground is compared with the Map terrain; when they differ, the prime
            // terrain's description appears as "[ name ]" and the modifier still comes from the
            // Map terrain.
            Terrain prime = _scenario.Ground(_hex);

            if (prime != terrain)
            {
                _builder.Clear();
                _builder.Append("[ ");
                _builder.Append(Hex.TerrainDesc(prime));
                _builder.Append(" ]");

                string str = _builder.ToString();

                PutTerrainString(canvas, dest, str, row++);
            }

            else
            {
                PutTerrainString(canvas, dest, Hex.TerrainDesc(terrain), row++);
            }

            PutTerrainMixed(canvas, dest, _scenario.TerrainMod(terrain), "%", row++);
        }

        // Elevation and visibility always follow the terrain entry, as two label/value pairs.
        PutTerrainString(canvas, dest, MsgElevation, row++);
        PutTerrainMixed(canvas, dest, _scenario.Meters(_hex), "m", row++);

        PutTerrainString(canvas, dest, MsgVisibility, row++);
        PutTerrainMixed(canvas, dest, _scenario.Visibility(), _dist_scale, row++);

        // Local supply is read before the side check so its value can decide which branch is
        // drawn.
        int local = _scenario.LocalSupply(_hex);
        SideValue side = _scenario.Now.CurrentSide();

        // During the defensive fire phase the other side is tested for fog of war, rather than the
        // side returned by CurrentSide.
        if (_scenario.Now.CurrentPhase() == PhaseValue.XDefFirePhase)
        {
            side = Misc.OtherSide(side);
        }

        // Non-zero local supply is shown in yellow when that side is not under fog of war;
        // otherwise the general supply line shows both sides' values through PutTerrainUnknown.
        if (local != 0 && !_scenario.IsFOW(side))
        {
            _ter_color = _sp_color;
            PutTerrainString(canvas, dest, MsgLocalSupply, row++);
            PutTerrainValue(canvas, dest, local, row++);
            _ter_color = Color.White;
        }

        else
        {
            PutTerrainString(canvas, dest, MsgSupply, row++);
            // Argument order puts the Allied value first and the Axis value second, which
            // PutTerrainUnknown relies on when masking one of them.
            PutTerrainUnknown(canvas, dest, _scenario.Supply(SideValue.XAlliedSide), _scenario.Supply(SideValue.XAxisSide), row++);
        }

        // A zero objective value draws nothing. A negative value under fog of war for the
        // objective's side shows "?"; otherwise the value is printed in points.
        Objective obj = _scenario.GetObjective(_hex);
        int value = obj.Value;

        if (value != 0)
        {
            _ter_color = _sp_color;
            PutTerrainString(canvas, dest, MsgObjective, row++);
            SideValue objSide = obj.Side();

            if (value < 0 && _scenario.IsFOW(objSide))
            {
                PutTerrainString(canvas, dest, "?", row++);
            }

            else
            {
                // Negative values are converted by (-value - 1) / 100, so -501 becomes 500 / 100 =
                // 5 pts and -1 becomes 0 pts.
                if (value < 0)
                {
                    value = (-value - 1) / 100;
                }

                PutTerrainMixed(canvas, dest, value, MsgPts, row++);
            }

            _ter_color = Color.White;
        }

        SupplySource supply = _scenario.Source(_hex);
        SideValue src = supply.Side;

        if (src != SideValue.XNoSide && !_scenario.IsFOW(src))
        {
            _ter_color = _sp_color;

            // The source side's name is cut to 8 characters. The label choice uses the length
            // before cutting: names shorter than 7 get "Source", longer ones get "Src".
            string str = Misc.SideString(src);
            int length = str.Length;

            if (length > 8)
            {
                str = str.Substring(0, 8);
            }

            if (length < 7)
            {
                PutTerrainString(canvas, dest, MsgSource, row++);
            }

            else
            {
                PutTerrainString(canvas, dest, MsgSrc, row++);
            }

            _builder.Clear();

            // Without option 131072 the source value follows the name in parentheses, as "Name
            // (3)". With it, the value is hidden and a zero value puts the name in square
            // brackets.
            if (!_scenario.HasOption(131072))
            {
                _builder.AppendFormat("{0} ({1})", str, supply.Value);
            }

            else if (supply.Value != 0)
            {
                _builder.Append(str);
            }

            else
            {
                _builder.AppendFormat("[{0}]", str);
            }

            string str2 = _builder.ToString();

            PutTerrainString(canvas, dest, str2, row++);

            _ter_color = Color.White;
        }

        // Congestion is a lone label and skips the right slot, whether or not the hex is visible.
        if (_scenario.HasHexFlag(_hex, Units.XCongestionHex))     // Congestion
        {
            PutTerrainString(canvas, dest, MsgCongestion, row);
            row += 2;
        }

        // Combat stuff

        if (_scenario.IsVisibleHex(_hex))
        {
            // Hazards and fortifications below are drawn only for a visible hex, in yellow; the
            // builder is cleared once here because at most one fortification branch appends to it.
            _ter_color = _sp_color;
            _builder.Clear();

            // Special

            if (_scenario.HasHexFlag(_hex, Units.XRadiationHex))          // Radiation
            {
                // Radiation and the two chemical states are independent, so each present one gets
                // its own line.
                PutTerrainString(canvas, dest, MsgRadiation, row);
                row += 2;
            }

            if (_scenario.HasHexFlag(_hex, Units.XPersistentHex))            // Persistent chemical
            {
                PutTerrainString(canvas, dest, MsgPersistent, row);
                row += 2;
            }

            if (_scenario.HasHexFlag(_hex, Units.XNonPersistHex))          // Non-persistent chemical
            {
                PutTerrainString(canvas, dest, MsgNonPersist, row);
                row += 2;
            }

            if (_scenario.HasHexFlag(_hex, Units.XObstacleHex))               // Obstacles
            {
                // Obstacles and the three mine levels are tested in that order and only the first
                // present one is shown, in mixed case when penetrated.
                if (_scenario.HasHexFlag(_hex, Units.XPenetratedHex))
                {
                    PutTerrainString(canvas, dest, MsgObstaclesP, row);
                }

                else
                {
                    PutTerrainString(canvas, dest, MsgObstacles, row);
                }

                row += 2;
            }

            else if (_scenario.HasHexFlag(_hex, Units.XMine1Hex))           // Mines x 1
            {
                if (_scenario.HasHexFlag(_hex, Units.XPenetratedHex))
                {
                    PutTerrainString(canvas, dest, MsgMines1P, row);
                }

                else
                {
                    PutTerrainString(canvas, dest, MsgMines1, row);
                }

                row += 2;
            }

            else if (_scenario.HasHexFlag(_hex, Units.XMine2Hex))           // Mines x 2
            {
                if (_scenario.HasHexFlag(_hex, Units.XPenetratedHex))
                {
                    PutTerrainString(canvas, dest, MsgMines2P, row);
                }

                else
                {
                    PutTerrainString(canvas, dest, MsgMines2, row);
                }

                row += 2;
            }

            else if (_scenario.HasHexFlag(_hex, Units.XMine3Hex))           // Mines x 3
            {
                if (_scenario.HasHexFlag(_hex, Units.XPenetratedHex))
                {
                    PutTerrainString(canvas, dest, MsgMines3P, row);
                }

                else
                {
                    PutTerrainString(canvas, dest, MsgMines3, row);
                }

                row += 2;
            }

            // Position

            if (_scenario.HasHexFlag(_hex, Units.XImprovedHex))                 // Improved
            {
                // Only one position type is shown: improved, then trench, bunker, pillbox and
                // fort. Vacated positions use the mixed-case name.
                if (_scenario.HasHexFlag(_hex, Units.XVacatedHex))
                {
                    PutTerrainString(canvas, dest, MsgImprovedV, row++);
                }

                else
                {
                    PutTerrainString(canvas, dest, MsgImproved, row++);
                }

                PutTerrainMixed(canvas, dest, _scenario.ImprovedMod(_hex), "%", row++);
            }

            else if (_scenario.HasHexFlag(_hex, Units.XTrenchHex))            // Trench
            {
                if (_scenario.HasHexFlag(_hex, Units.XVacatedHex))
                {
                    PutTerrainString(canvas, dest, MsgTrenchV, row++);
                }

                else
                {
                    PutTerrainString(canvas, dest, MsgTrench, row++);
                }

                PutTerrainMixed(canvas, dest, _scenario.TrenchMod(_hex), "%", row++);
            }

            else if (_scenario.HasHexFlag(_hex, Units.XBunkerHex))            // Bunker
            {
                if (_scenario.HasHexFlag(_hex, Units.XVacatedHex))
                {
                    PutTerrainString(canvas, dest, MsgBunkerV, row++);
                }

                else
                {
                    PutTerrainString(canvas, dest, MsgBunker, row++);
                }

                // Format is modifier percent plus defence bonus, so a modifier of 50 and a bonus
                // of 2 read "50%+2".
                _builder.AppendFormat("{0}%+{1}",
                    _scenario.BunkerMod(_hex),
                    _scenario.BunkerDF(_hex));
                string str = _builder.ToString();

                PutTerrainString(canvas, dest, str, row++);
            }

            else if (_scenario.HasHexFlag(_hex, Units.XPillboxHex))            // Pillbox
            {
                if (_scenario.HasHexFlag(_hex, Units.XVacatedHex))
                {
                    // Misc.IsOlder switches the pillbox names to the redoubt names;
                    // TerrainInfoAlt's side labels use the same switch for ditch versus wall.
                    PutTerrainString(canvas, dest, Misc.IsOlder() ? MsgRedoubtV : MsgPillboxV, row++);
                }

                else
                {
                    PutTerrainString(canvas, dest, Misc.IsOlder() ? MsgRedoubt : MsgPillbox, row++);
                }

                _builder.AppendFormat("{0}%+{1}",
                    _scenario.PillboxMod(_hex),
                    _scenario.PillboxDF(_hex));
                string str = _builder.ToString();

                PutTerrainString(canvas, dest, str, row++);
            }

            else if (_scenario.HasHexFlag(_hex, Units.XFortHex))      // Fort
            {
                if (_scenario.HasHexFlag(_hex, Units.XVacatedHex))
                {
                    PutTerrainString(canvas, dest, MsgFortV, row++);
                }

                else
                {
                    PutTerrainString(canvas, dest, MsgFort, row++);
                }

                _builder.AppendFormat("{0}%+{1}",
                    _scenario.FortMod(_hex),
                    _scenario.FortDF(_hex));
                string str = _builder.ToString();

                PutTerrainString(canvas, dest, str, row++);
            }

            _ter_color = Color.White;
        }
    }

    // Alt mode terrain

    private void TerrainInfoAlt(Canvas canvas, Rect dest)
    {
        // Outline first, then side labels around it, then the centred stack size on top.
        DrawTerrainHex(canvas, dest);   // Outline
        DrawTerrainSides(canvas, dest); // Writing

        // Fog of war is tested for the side of the hex's top counter; the stack total is hidden
        // when that side is under fog or no visible forces are present.
        SideValue side = _scenario.TopSide(_hex);

        if (_scenario.ForcesInHexTS(_hex) && !_scenario.IsFOW(side))
        {
            _builder.Clear();

            // When RoadStack is false the total carries an "X" suffix, so a stack total of 12
            // reads "12X".
            if (!_scenario.RoadStack(_hex))
            {
                _builder.AppendFormat("{0}X", _scenario.TotalStack(_hex, true));
            }

            else
            {
                _builder.Append(_scenario.TotalStack(_hex, true));
            }

            string str = _builder.ToString();
            _alt_font.TextAlign = Paint.Align.Center;
            int x = dest.Left + dest.Width() / 2;
            // The baseline sits 3 pixels below the centre so the nine-point text looks vertically
            // centred inside the drawn hex.
            int y = dest.Top + dest.Height() / 2 + 3;
            canvas.DrawText(str, x, y, _alt_font);
        }
    }

    // Alt mode unit

    private void DrawUnitAlt(Canvas canvas, Counter counter, bool highlight)
    {
        // Name plate

        DrawNameList(canvas, counter);

        // Nameplate text

        PutNameList(canvas, counter);

        // Unit values

        PutAltValues(canvas, counter);
    }

    /// <summary>
    /// Stacks seven copies of the name plate image, each overlapping the one above by one pixel (y
    /// += height - 1), to form a column for PutNameList.
    /// </summary>
    private void DrawNameList(Canvas canvas, Counter counter)
    {
        // The column starts 3 pixels inside the counter's top-left corner.
        int x = _x_coor + 3;
        int y = _y_coor + 3;
        int width = _unit_name.Width;
        int height = _unit_name.Height;

        // Top name

        _info_src.Set(0, 0, width, height);

        // Fixed at MaxName plates, even when the name chain is shorter.
        for (int i = 0; i < MaxName; i++)
        {
            _info_dest.Set(x, y, x + width, y + height);
            canvas.DrawBitmap(_unit_name, _info_src, _info_dest, null);
            y += height - 1;
        }
    }

    /// <summary>
    /// The first line is the unit's component name. Each following line walks item.Up from the unit
    /// itself, centred on the plate column and spaced to match DrawNameList.
    /// </summary>
    private void PutNameList(Canvas canvas, Counter counter)
    {
        UnitItem unit = counter.Unit;

        int width = _unit_name.Width;
        int height = _unit_name.Height;

        int x = _x_coor + width / 2 + 2;
        int y = _y_coor + 15;

        // The font colour is reset here and again on each chain line, because lines can switch to
        // gold.
        _units_font.TextAlign = Paint.Align.Center;
        _units_font.Color = Color.White;
        string comp = unit.Component;

        canvas.DrawText(comp, x, y, _units_font);
        y += height - 1;

        // See how far up to go

        int count = 1;
        Item prev = null;

        // The chain stops at the top of the Up links or when the line cap is reached, whichever
        // comes first.
        for (Item item = unit; item != null; item = item.Up)
        {
            // The count starts at 1 for the component line; the check passes while count is 1 to
            // 6, so at most six chain items follow, for seven lines in all.
            if (count++ >= MaxName)
            {
                break;
            }

            // The item equal to _gr.Org is drawn in gold; every other line is white.
            if (item == _gr.Org)
            {
                _units_font.Color = Color.Rgb(235, 192, 000);
            }

            else
            {
                _units_font.Color = Color.Rgb(255, 255, 255);
            }

            _builder.Clear();
            string str = item.Name;

            // The unit's own line shows the number of merged pieces when counter flag 16777216u is
            // set or the scenario reports a combination: two subunits give "Name [3]".
            if (item == unit && (counter.HasFlag(16777216u) || _scenario.HasCombine(unit)))
            {
                int size = counter.SubUnits.Count + 1;

                _builder.AppendFormat("{0} [{1}]", item.Name, size);
            }

            else if (_scenario.IsAssigned(prev, item))
            {
                // An item for which IsAssigned(prev, item) holds gets an "=> " prefix; prev is
                // null for the unit's own line and is then each previously drawn item.
                _builder.AppendFormat("=> {0}", item.Name);
            }
            
            else
            {
                _builder.Append(item.Name);
            }

            string str2 = _builder.ToString();

            canvas.DrawText(str2, x, y, _units_font);
            y += height - 1;
            prev = item;
        }
    }
     
    /// <summary>
    /// Draws a two-column list to the right of the name plates: labels left-aligned at x, values
    /// right-aligned at x + width. Each line moves down 12 pixels.
    /// </summary>
    private void PutAltValues(Canvas canvas, Counter counter)
    {
        UnitItem unit = counter.Unit;

        _alt_font.Color = Color.White;
        _alt_font.TextAlign = Paint.Align.Left;
        int y = _y_coor + 16;
        int increment = 12;
        int x = _x_coor + _unit_name.Width + 5;
        // Value column width is _unit_width minus the plate width minus 11, so a 240-wide counter
        // with 120-wide plates leaves 109 pixels.
        int width = _x_coor + _unit_width - x - 6;

        // The first block depends on unit kind: HQs show their command radius, supply units their
        // range, and all others their hard, soft and assault values.
        if (unit.IsHQ())    // Command radius
        {
            canvas.DrawText(MsgHQ, x, y, _alt_font);

            int commandRadius = _scenario.CommandRadius(counter);
            int nominalRadius = _scenario.NominalRadius(counter);
            _builder.Clear();

            // When the current command radius differs from the nominal one, both are shown in
            // yellow as "current/nominal", for example "3/5".
            if (commandRadius != nominalRadius)
            {
                _alt_font.Color = _sp_color;
                _builder.AppendFormat("{0}/{1}", commandRadius, nominalRadius);
            }

            else
            {
                _builder.Append(commandRadius);
            }

            string str = _builder.ToString();
            _alt_font.TextAlign = Paint.Align.Right;
            canvas.DrawText(str, x + width, y, _alt_font);
            _alt_font.TextAlign = Paint.Align.Left;
            _alt_font.Color = Color.White;
            y += increment;
        }

        else if (unit.Type == TypeValue.XSupplyType)      // Supply range
        {
            canvas.DrawText(MsgRange, x, y, _alt_font);

            _builder.Clear();
            // A supply unit's range is taken from its SoftRange field.
            int range = unit.SoftRange;
            _builder.Append(range);

            string str = _builder.ToString();
            _alt_font.TextAlign = Paint.Align.Right;
            canvas.DrawText(str, x + width, y, _alt_font);
            _alt_font.TextAlign = Paint.Align.Left;
            y += increment;
        }

        else    // Normal unit
        {
            // First calculate what is possible

            canvas.DrawText(MsgHard, x, y, _alt_font);
            // FormatRange returns its own string, so each result is drawn before the builder is
            // reused for the next value.
            string hard = FormatRange(unit.HardAttack, unit.HardRange, unit.HardMin);

            _alt_font.TextAlign = Paint.Align.Right;
            canvas.DrawText(hard, x + width, y, _alt_font);
            y += increment;

            _alt_font.TextAlign = Paint.Align.Left;
            canvas.DrawText(MsgSoft, x, y, _alt_font);
            string soft = FormatRange(unit.SoftAttack, unit.SoftRange, unit.SoftMin);

            _alt_font.TextAlign = Paint.Align.Right;
            canvas.DrawText(soft, x + width, y, _alt_font);
            y += increment;

            _alt_font.TextAlign = Paint.Align.Left;
            canvas.DrawText(MsgAssault, x, y, _alt_font);

            _builder.Clear();
            _builder.Append(unit.Assault);
            string assault = _builder.ToString();

            _alt_font.TextAlign = Paint.Align.Right;
            canvas.DrawText(assault, x + width, y, _alt_font);
            _alt_font.TextAlign = Paint.Align.Left;
            y += increment;
        }

        // Next AA

        canvas.DrawText(MsgAntiAir, x, y, _alt_font);
        // Anti-air is shown for every unit kind, after the kind-specific block.
        string aa = FormatRange(unit.AAAttack, unit.AARange, unit.AAMin);

        _alt_font.TextAlign = Paint.Align.Right;
        canvas.DrawText(aa, x + width, y, _alt_font);
        _alt_font.TextAlign = Paint.Align.Left;
        y += increment;

        // Defense

        int defense = _scenario.Defense(counter, _hex);

        // Defense is computed for this hex and turns yellow when it differs from the unit's base
        // Defense.
        if (defense != unit.Defense)
        {
            _alt_font.Color = _sp_color;
        }

        canvas.DrawText(MsgDefense, x, y, _alt_font);
        _builder.Clear();
        _builder.Append(defense);

        string str2 = _builder.ToString();
        _alt_font.TextAlign = Paint.Align.Right;
        canvas.DrawText(str2, x + width, y, _alt_font);
        _alt_font.TextAlign = Paint.Align.Left;
        _alt_font.Color = Color.White;
        y += increment;

        // Hard target

        if (_scenario.IsHardTarget(counter, _hex))
        {
            // The label appears only when the unit counts as a hard target in this hex, and turns
            // yellow when that comes from the hex rather than from the unit alone.
            if (!_scenario.IsHardTarget(counter))
            {
                _alt_font.Color = _sp_color;
            }

            canvas.DrawText(MsgHardTarget, x, y, _alt_font);
            y += increment;
            _alt_font.Color = Color.White;
        }

        // Speed

        bool speeds = true;

        // The speed line is skipped for recon units with flag 1024u, and for non-recon units that
        // have flag 4u together with flag 1u or 128u; all other units show Speed(counter), yellow
        // when it differs from the base speed.
        if (unit.Type == TypeValue.XReconType && unit.HasFlag(1024u))
        {
            speeds = false;     // Motorcycle
        }

        else if (unit.HasFlag(1u) || unit.HasFlag(128u))
        {
            if (unit.HasFlag(4u) && unit.Type != TypeValue.XReconType)
            {
                speeds = false;     // Amphibious
            }
        }

        if (speeds)
        {
            int speed = _scenario.Speed(counter);

            if (speed != unit.Speed)
            {
                _alt_font.Color = _sp_color;
            }

            canvas.DrawText(MsgSpeed, x, y, _alt_font);
            _builder.Clear();
            _builder.Append(speed);
            string str = _builder.ToString();
            _alt_font.TextAlign = Paint.Align.Right;
            canvas.DrawText(str, x + width, y, _alt_font);
            _alt_font.TextAlign = Paint.Align.Left;
            y += increment;
        }

        _alt_font.Color = Color.White;

        // Demolitions

        if (unit.HasFlag(2048u))
        {
            // Each capability group below adds at most one line, because the alternatives in a
            // group form an else-if chain.
            canvas.DrawText(MsgDemolition, x, y, _alt_font);
            y += increment;
        }

        // Engineer

        if (unit.HasFlag(2u) && unit.HasFlag(16u))
        {
            // Flags 2u and 16u together give the combined label; either one alone gives its own
            // label.
            canvas.DrawText(MsgMineBridge, x, y, _alt_font);
            y += increment;
        }

        else if (unit.HasFlag(2u))
        {
            canvas.DrawText(MsgMineClearing, x, y, _alt_font);
            y += increment;
        }

        else if (unit.HasFlag(16u))
        {
            canvas.DrawText(MsgBridgeEng, x, y, _alt_font);
            y += increment;
        }

        // Amphibious

        if (unit.HasFlag(4u) && unit.Type == TypeValue.XReconType)
        {
            // The cavalry and recon checks continue this else-if chain, so a unit with flag 4u
            // never gets a cavalry or recon line.
            canvas.DrawText(MsgAmphRecon, x, y, _alt_font);
            y += increment;
        }

        else if (unit.HasFlag(4u))
        {
            canvas.DrawText(MsgAmphibious, x, y, _alt_font);
            y += increment;
        }

        // Cavalry/Recon

        else if (unit.Type == TypeValue.XReconType && unit.IsCavalry())
        {
            canvas.DrawText(MsgReconCavUnit, x, y, _alt_font);
            y += increment;
        }

        else if (unit.Type == TypeValue.XReconType)
        {
            canvas.DrawText(MsgReconUnit, x, y, _alt_font);
            y += increment;
        }

        else if (unit.IsCavalry())
        {
            canvas.DrawText(MsgCavUnit, x, y, _alt_font);
            y += increment;
        }

        // Indirect Fire/WMD

        if (unit.HasFlag(1u) && unit.HasFlag(128u))
        {
            // Flags 1u and 128u give a combined label when both are set, and separate labels when
            // only one is.
            canvas.DrawText(MsgIndirectWMD, x, y, _alt_font);
            y += increment;
        }

        else if (unit.HasFlag(1u))
        {
            canvas.DrawText(MsgIndirectFire, x, y, _alt_font);
            y += increment;
        }

        else if (unit.HasFlag(128u))
        {
            canvas.DrawText(MsgCanWMD, x, y, _alt_font);
            y += increment;
        }
        
        // Guided IS?

        if (unit.HasFlag(1024u) && unit.Type == TypeValue.XGuidedType)
        {
            // Flag 1024u and the guided type are combined the same way: both give "Guided/TIS".
            canvas.DrawText(MsgGuidedTIS, x, y, _alt_font);
            y += increment;
        }

        else if (unit.HasFlag(1024u))
        {
            canvas.DrawText(MsgTIS, x, y, _alt_font);
            y += increment;
        }

        else if (unit.Type == TypeValue.XGuidedType)
        {
            canvas.DrawText(MsgGuided, x, y, _alt_font);
            y += increment;
        }
        
        // Deception

        if (unit.HasFlag(512u))
        {
            canvas.DrawText(MsgDECEPTION, x, y, _alt_font);
            y += increment;
        }

        // Single use

        if (unit.HasFlag(32u))
        {
            // The single-use line is the only capability line drawn in yellow.
            _alt_font.Color = _sp_color;
            canvas.DrawText(MsgSingleUse, x, y, _alt_font);
            _alt_font.Color = Color.White;
            y += increment;
        }

        // Deployed/Siege train

        if (unit.Type == TypeValue.XSiegeGunType)
        {
            // The last line describes how the unit moves: siege guns (with a rail variant), rail
            // units, or otherwise an optional towed line followed by the class name.
            if (unit.Class == ClassValue.XRailClass)
            {
                canvas.DrawText(MsgSiegeRail, x, y, _alt_font);
            }

            else
            {
                canvas.DrawText(MsgSiegeGuns, x, y, _alt_font);
            }

            y += increment;
        }

        else if (unit.Class == ClassValue.XRailClass)
        {
            canvas.DrawText(MsgRailUnit, x, y, _alt_font);
            y += increment;
        }

        else
        {
            // Units that MustTravel get an extra "Towed Guns" line above their class line.
            if (unit.MustTravel())
            {
                canvas.DrawText(MsgTowedGuns, x, y, _alt_font);
                y += increment;
            }
            
            ClassValue aclass = unit.Class;

            // A dismounted unit shows "Deployed" in yellow in place of its class name.
            if (_scenario.IsDismounted(counter))
            {
                _alt_font.Color = _sp_color;
                canvas.DrawText(MsgDeployed, x, y, _alt_font);
            }

            else
            {
                canvas.DrawText(UnitItem.ClassString(aclass), x, y, _alt_font);
            }

            _alt_font.Color = Color.White;
            y += increment;
        }
    }

    /// <summary>
    /// Formats attack/range/minimum for alt mode: (8,3,1) gives "8/3/1", (8,3,0) gives "8/3", and
    /// (0,3,0) gives "0". A non-zero minimum range forces the three-part form even when attack is
    /// 0.
    /// </summary>
    private string FormatRange(int attack, int range, int min_range)
    {
        _builder.Clear();

        // Clears the shared builder, so callers must not be midway through building their own
        // string.
        if (min_range != 0)
        {
            _builder.AppendFormat("{0}/{1}/{2}", attack, range, min_range);
        }

        else if (attack != 0)
        { 
            _builder.AppendFormat("{0}/{1}", attack, range);
        }

        else
        {
            _builder.Append("0");
        }

        return _builder.ToString();
    }
     
    /// <summary>
    /// Outlines a flat-topped hexagon centred in dest, with vertices 35 pixels to the sides and 17
    /// or 30 pixels off centre, using the two-pixel stroke paint.
    /// </summary>
    private void DrawTerrainHex(Canvas canvas, Rect dest)
    {
        int x = dest.Left + dest.Width() / 2;
        int y = dest.Top + dest.Height() / 2;
        int[] xc, yc;

        // The six vertex offsets run clockwise from the top-left corner; the path is closed after
        // the sixth point.
        xc = new int[] { -17, 17, 35, 17, -17, -35 };
        yc = new int[] { -30, -30, 0, 30, 30, 0 };
        _polygon.Reset();
        _polygon.MoveTo(x + xc[0], y + yc[0]);

        for (int i = 1; i < 6; i++)
        {
            _polygon.LineTo(x + xc[i], y + yc[i]);
        }

        _polygon.Close();
        canvas.DrawPath(_polygon, _hex_pen);
    }

    /// <summary>
    /// Labels the hex sides in two passes. The first labels engineer bridges and tank ditches. The
    /// second walks every HexSide value and each direction, filtering and renaming labels before
    /// placing them on an inner or outer ring.
    /// </summary>
    private void DrawTerrainSides(Canvas canvas, Rect dest)
    {
        _alt_font.TextAlign = Paint.Align.Center;

        // A Direction starts at UpDir, and Next steps through the directions until Valid turns
        // false.
        Direction dir = new Direction(DirectionValue.UpDir);

        while (dir.Valid())
        {
            // An engineer bridge to a real neighbour is labelled only when visible forces are in
            // this hex or in the neighbour.
            if (_scenario.IsHex(dir.Value, _hex, ref _thex) && _scenario.HasEngBridge(_hex, _thex, SideValue.XNoSide))
            {
                if (_scenario.ForcesInHexTS(_hex) || _scenario.ForcesInHexTS(_thex))
                {
                    DrawSideDesc(canvas, dest, MsgEngBridge, dir, true);
                    // Moving on here skips the ditch test, so an engineer bridge label takes that
                    // side instead of a ditch or wall label.
                    dir.Next();
                    continue;
                }
            }

            if (_scenario.TankDitch(_hex).Has(dir.Value))
            {
                string str = (Misc.IsOlder()) ? MsgWall : MsgDitch;

                // Bridge damage on a ditch side replaces the ditch or wall name with "Damaged".
                if (_scenario.BridgeDamage(_hex).Has(dir.Value))
                {
                    str = MsgDamaged;
                }

                DrawSideDesc(canvas, dest, str, dir, true);
            }

            dir.Next();
        }

        // Iterates the HexSide values 0 through 16 by casting, checking every direction for each
        // side type.
        for (int s = 0; s < 17; s++)
        {
            HexSide side = (HexSide)s;
            dir = new Direction(DirectionValue.UpDir);

            while (dir.Valid())
            {
                // brdg is set when a bridge or ford leads to a real neighbour, or when a ferry
                // crosses that side; ShouldDesc then hides road, rail and trail labels there.
                bool brdg = false;

                if (_scenario.IsHex(dir.Value, _hex, ref _thex))
                {
                    if (_scenario.Sides(_hex, HexSide.XLtBridgeSide).Has(dir.Value) ||
                        _scenario.Sides(_hex, HexSide.XMedBridgeSide).Has(dir.Value) ||
                        _scenario.Sides(_hex, HexSide.XHvyBridgeSide).Has(dir.Value) ||
                        _scenario.Sides(_hex, HexSide.XFordSide).Has(dir.Value))
                    {
                        brdg = true;
                    }
                }

                // Ferries count as bridging even without a neighbour check.
                if (_scenario.FerryHas(_hex).Has(dir.Value))
                {
                    brdg = true;
                }

                // other is set by dune, embankment, dike, escarpment or cliff sides; ShouldDesc
                // then hides stream, gully, river and canal labels in that direction.
                bool other = false;

                if (_scenario.Sides(_hex, HexSide.XDuneSide).Has(dir.Value) ||
                    _scenario.Sides(_hex, HexSide.XEmbankSide).Has(dir.Value) ||
                    _scenario.Sides(_hex, HexSide.XDikeSide).Has(dir.Value) ||
                    _scenario.Sides(_hex, HexSide.XEscarpSide).Has(dir.Value) ||
                    _scenario.Sides(_hex, HexSide.XCliffSide).Has(dir.Value))
                {
                   other = true;
                }

                if (_scenario.Sides(_hex, side).Has(dir.Value) && ShouldDesc(side, brdg, other))
                {
                    // An outer-ring label is dropped where the first pass already placed a label,
                    // because both would sit at the same outer position; inner labels are still
                    // drawn.
                    if (!HasSpecialSide(dir) || !OuterDesc(side))
                    {
                        string str = Hex.HexSideDesc(side);

                        // The label substitutions run in this order and later ones win: rail-out,
                        // then ferry, then wired bridge, then damaged bridge.
                        if (side == HexSide.XRailSide && _scenario.HasHexFlag(_hex, Units.XRailDamageHex))
                        {
                            str = MsgRailOut;
                        }

                        // A ferry side reads "Ferry" when FerryUse holds for it and "FERRY"
                        // otherwise, replacing the side description.
                        if (_scenario.FerryHas(_hex).Has(dir.Value))
                        {
                            if (_scenario.FerryUse(_hex).Has(dir.Value))
                            {
                                str = MsgFerry;
                            }

                            else
                            {
                                str = MsgFERRY;
                            }
                        }

                        // Only the three bridge side types are renamed when wired; other side
                        // types keep their label in this switch.
                        if (_scenario.WiredBridge(_hex).Has(dir.Value))
                        {
                            switch (side)
                            {
                                case HexSide.XLtBridgeSide: str = MsgLtWired; break;
                                case HexSide.XMedBridgeSide: str = MsgMedWired; break;
                                case HexSide.XHvyBridgeSide: str = MsgHvyWired; break;
                            }
                        }

                        // A damaged bridge shows "Damaged" even if it was also wired, because this
                        // test runs last.
                        if (side == HexSide.XLtBridgeSide ||
                            side == HexSide.XMedBridgeSide ||
                            side == HexSide.XHvyBridgeSide)
                        {
                            if (_scenario.BridgeDamage(_hex).Has(dir.Value))
                            {
                                str = MsgDamaged;
                            }
                        }

                        // The ring comes from OuterDesc, so roads, rail, trails, bridges and fords
                        // sit farther out than water and relief features.
                        DrawSideDesc(canvas, dest, str, dir, OuterDesc(side));
                    }
                }

                dir.Next();
            }
        }

        // The left alignment is restored because other alt-mode drawing reuses the same paint.
        _alt_font.TextAlign = Paint.Align.Left;
    }

    /// <summary>
    /// Repeats the first-pass conditions of DrawTerrainSides, so it is true exactly when that pass
    /// drew a label for this direction.
    /// </summary>
    private bool HasSpecialSide(Direction dir)
    {
        if (_scenario.IsHex(dir.Value, _hex, ref _thex) && _scenario.HasEngBridge(_hex, _thex, SideValue.XNoSide))
        {
            if (_scenario.ForcesInHexTS(_hex) || _scenario.ForcesInHexTS(_thex))
            {
                return true;
            }
        }

        if (_scenario.TankDitch(_hex).Has(dir.Value))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Places a label beside one hex side: the direction index picks an offset from the hex centre,
    /// from the inner ring or the outer ring; alignment comes from the paint set by the caller.
    /// </summary>
    private void DrawSideDesc(Canvas canvas, Rect dest, string desc, Direction dir, bool is_outer)
    {
        // Describe along sides

        int[][] offs, offs2;

        // Inner offsets run clockwise from the top: 0 top, 1 upper right, 2 lower right, 3 bottom,
        // 4 lower left, 5 upper left.
        offs = new int[][]
        { 
            new int[] { 0, -36 },
            new int[] { 19, -12 },
            new int[] { 19, 12 },
            new int[] { 0, 36 },
            new int[] { -19, 12 },
            new int[] { -19, -12 }
        };

        // Outer offsets point the same ways, farther out, so direction 1 on the outer ring lands
        // 34 right and 24 up from centre.
        offs2 = new int[][]
        {
            new int[] { 0, -48 },
            new int[] { 34, -24 },
            new int[] { 34, 24 },
            new int[] { 0, 48 },
            new int[] { -34, 24 },
            new int[] { -34, -24 }
        };

        // Convert direction to integer

        int idir = Direction.DirectionToInt(dir.Value);
        int x = dest.Left + dest.Width() / 2;
        int y = dest.Top + dest.Height() / 2;

        // Adjust offsets

        int dx = offs[idir][0] + x;
        int dy = offs[idir][1] + y;

        // The outer ring replaces the inner offsets already computed.
        if (is_outer)
        {
            dx = offs2[idir][0] + x;
            dy = offs2[idir][1] + y;
        }

        // In landscape, top labels move down and bottom labels move up by 1 pixel on the inner
        // ring or 2 on the outer ring, pulling them toward the centre.
        if (!_portrait)
        {
            switch (idir)
            {
                case 0: dy += (is_outer) ? 2 : 1; break;
                case 3: dy -= (is_outer) ? 2 : 1; break;
            }
        }

        canvas.DrawText(desc, dx, dy, _alt_font);
    }

    /// <summary>
    /// Decides whether a side type present in a direction should be labelled, given that
    /// direction's bridge and obstacle state.
    /// </summary>
    private bool ShouldDesc(HexSide side, bool has_bridges, bool has_other)
    {
        // Outer roads, rail and trails are hidden where a bridge, ford or ferry crosses, so the
        // crossing label is shown instead; outer bridges and fords themselves always pass.
        if (OuterDesc(side))
        {
            return !(has_bridges && 
                (side == HexSide.XPrimRoadSide ||
                side == HexSide.XSecRoadSide ||
                side == HexSide.XRailSide ||
                side == HexSide.XTrailSide));
        }

        else
        {
            // Inner water sides are hidden where dunes, embankments, dikes, escarpments or cliffs
            // run, so the relief label is shown instead; all other inner sides pass.
            return !(has_other && 
                (side == HexSide.XStreamSide ||
                side == HexSide.XGullySide ||
                side == HexSide.XRiverSide ||
                side == HexSide.XCanalSide));
        }
    }

    /// <summary>
    /// True for side types drawn on the outer ring: the four road and rail kinds, the three bridge
    /// weights, and fords.
    /// </summary>
    private bool OuterDesc(HexSide side)
    {
        return side == HexSide.XPrimRoadSide || 
            side == HexSide.XSecRoadSide || 
            side == HexSide.XRailSide || 
            side == HexSide.XTrailSide || 
            side == HexSide.XLtBridgeSide ||
            side == HexSide.XMedBridgeSide ||
            side == HexSide.XHvyBridgeSide ||
            side == HexSide.XFordSide;
    }

    /// <summary>
    /// Prints "Allied/Axis" supply, replacing a side under fog of war with "??". When both sides
    /// are fogged, the Allied branch is taken and the text reads "??/" plus the Axis value.
    /// </summary>
    private void PutTerrainUnknown(Canvas canvas, Rect rect, int value0, int value1, int pos)
    {
        if (!_scenario.IsFOW(SideValue.XAlliedSide) && !_scenario.IsFOW(SideValue.XAxisSide))
        {
            _builder.Clear();
            _builder.AppendFormat("{0}/{1}", value0, value1);
            string str = _builder.ToString();

            PutTerrainString(canvas, rect, str, pos);
        }

        else if (_scenario.IsFOW(SideValue.XAlliedSide))
        {
            // Only the Allied value is masked here, so the Axis value stays visible.
            _builder.Clear();
            _builder.AppendFormat("??/{0}", value1);
            string str = _builder.ToString();

            PutTerrainString(canvas, rect, str, pos);
        }

        else if (_scenario.IsFOW(SideValue.XAxisSide))
        {
            _builder.Clear();
            _builder.AppendFormat("{0}/??", value0);
            string str = _builder.ToString();

            PutTerrainString(canvas, rect, str, pos);
        }
    }

    private void PutTerrainDouble(Canvas canvas, Rect rect, int value0, int value1, int pos)
    {
        _builder.Clear();
        _builder.AppendFormat("{0}/{1}", value0, value1);
        string str = _builder.ToString();

        PutTerrainString(canvas, rect, str, pos);
    }

    /// <summary>
    /// Joins a number and a unit suffix with no space, so (25, "%") gives "25%" and (120, "m")
    /// gives "120m".
    /// </summary>
    private void PutTerrainMixed(Canvas canvas, Rect rect, int value, string str, int pos)
    {
        _builder.Clear();
        _builder.AppendFormat("{0}{1}", value, str);
        string str2 = _builder.ToString();

        PutTerrainString(canvas, rect, str2, pos);
    }

    private void PutTerrainValue(Canvas canvas, Rect rect, int value, int pos)
    {
        _builder.Clear();
        _builder.Append(value);
        string str = _builder.ToString();

        PutTerrainString(canvas, rect, str, pos);
    }

    /// <summary>
    /// Lays out terrain text in two columns: pos / 2 picks the line and pos % 2 picks the side.
    /// Even positions are left-aligned 7 pixels inside the left edge, odd ones right-aligned 7
    /// inside the right.
    /// </summary>
    private void PutTerrainString(Canvas canvas, Rect rect, string value , int pos)
    {
        // Line spacing is 14 pixels in portrait and 13 in landscape, where the vertical box leaves
        // less room per line.
        int increment = (_portrait) ? 14 : 13;
        bool left = pos % 2 == 0;
        int x = (left) ? rect.Left + 7 : rect.Right - 7;
        // Worked value: portrait, top 0 and pos 5 give y = 0 + 14 + 2 * 14 + 2 = 44,
        // right-aligned.
        int y = rect.Top + increment + pos / 2 * increment + 2;
        _small_font.TextAlign = (left) ? Paint.Align.Left : Paint.Align.Right;
        
        // A black copy one pixel down and right acts as a shadow, then the text is drawn in
        // _ter_color.
        _small_font.Color = Color.Black;
        canvas.DrawText(value, x + 1, y + 1, _small_font);

        _small_font.Color = _ter_color;
        canvas.DrawText(value, x, y, _small_font);
    }

    // Draw units

    private void DrawUnits(Canvas canvas)
    {
        // Visible forces get their full counters. Otherwise a single unknown counter is drawn when
        // UnknownInHexTS reports hidden units, and nothing when it does not.
        if (_scenario.ForcesInHexTS(_hex))
        {
            DrawStack(canvas);
        }

        // Not present?

        else if (_scenario.UnknownInHexTS(_hex))
        {
            DrawUnknown(canvas);
        }
    }

    /// <summary>
    /// Builds a placeholder counter from the top nation's back, a side-specific unknown picture, a
    /// name plate and the word "Unknown", then advances the cursor like DrawUnit.
    /// </summary>
    private void DrawUnknown(Canvas canvas)
    {
        DrawUnknownBack(canvas);
        DrawUnknownPicture(canvas);
        DrawNamePlate(canvas);
        PutUnknownName(canvas);

        if (_portrait)
        {
            _x_coor += _unit_width;
        }

        else
        {
            _y_coor += _unit_height;
        }
    }

    /// <summary>
    /// Uses the left, unhighlighted frame of the top nation's back, because a placeholder is never
    /// selected.
    /// </summary>
    private void DrawUnknownBack(Canvas canvas)
    {
        NationValue nation = _scenario.TopNation(_hex);
        Bitmap back = _unit_back[(int)nation];

        if (back != null)
        {
            _info_src.Set(0, 0, _unit_width, _unit_height);
            _info_dest.Set(_x_coor, _y_coor, _x_coor + _unit_width, _y_coor + _unit_height);
            canvas.DrawBitmap(back, _info_src, _info_dest, null);
        }
    }
    private void DrawUnknownPicture(Canvas canvas)
    {
        // The unknown bitmap holds two side-by-side halves, so each half is one width; it is
        // centred horizontally on the counter.
        int width = _unknown.Width / 2;
        int height = _unknown.Height;

        int x = _x_coor + (_unit_width - width) / 2;
        int y = _y_coor;
        _info_dest.Set(x, y, x + width, y + height);
        
        SideValue side = _scenario.TopSide(_hex);
        // The left half is used for an Allied top side and the right half for any other side.
        int left = (side == SideValue.XAlliedSide) ? 0 : width;
        int top = 0;
        _info_src.Set(left, top, left + width, top + height);

        canvas.DrawBitmap(_unknown, _info_src, _info_dest, null);
    }

    /// <summary>
    /// Uses the same plate rect and baseline, 5 pixels above the plate's bottom, as PutUnitName.
    /// </summary>
    private void PutUnknownName(Canvas canvas)
    {
        _units_font.Color = Color.White;
        _units_font.TextAlign = Paint.Align.Center;

        UnitNameRect(ref _info_dest);
        int x = (_info_dest.Left + _info_dest.Right) / 2;
        int y = _info_dest.Bottom - 5;
        DrawText(canvas, MsgUnknown, x, y, _units_font);
    }

    /// <summary>
    /// Counters are drawn in the order Counters(_hex) returns them, and the running index ties each
    /// to its _selected flag.
    /// </summary>
    private void DrawStack(Canvas canvas)
    {
        int index = 0;

        foreach (Counter counter in _scenario.Counters(_hex))
        {
            // The index grows with each counter, so a stack longer than the 128 selection slots
            // would run past the array.
            DrawUnit(canvas, counter, _selected[index++]);
        }
    }

    // Draw a specific counter

    private void DrawUnit(Canvas canvas, Counter counter, bool highlight)
    {
        // The counter's own side decides fog of war, so alt details appear only for sides whose
        // information is not hidden.
        SideValue side = counter.Side();

        // Game piece back

        DrawUnitBack(canvas, counter, highlight);

        // The back is drawn before either layout so both draw over it; the highlight frame depends
        // only on the selection flag.
        if (_alt_mode && !_scenario.IsFOW(side))
        {
            // Alt mode 

            DrawUnitAlt(canvas, counter, highlight);
        }

        else
        {
            // Normal mode

            DrawUnitNorm(canvas, counter, highlight);
        }

        // The cursor moves one counter along the stack axis, matching the size TotalWidth and
        // TotalHeight reserve for each counter.
        if (_portrait)
        {
            _x_coor += _unit_width;
        }

        else
        {
            _y_coor += _unit_height;
        }
    }

    /// <summary>
    /// Picks the right half of the back bitmap for a selected counter and the left half otherwise,
    /// drawing it at counter size.
    /// </summary>
    private void DrawUnitBack(Canvas canvas, Counter counter, bool highlight)
    {
        UnitItem unit = counter.Unit;
        NationValue nation = unit.Nation;
        Bitmap back = _unit_back[(int)nation];

        if (back != null)
        {
            if (highlight)
            {
                _info_src.Set(_unit_width, 0, 2 * _unit_width, _unit_height);
            }

            else
            {
                _info_src.Set(0, 0, _unit_width, _unit_height);
            }

            _info_dest.Set(_x_coor, _y_coor, _x_coor + _unit_width, _y_coor + _unit_height);
            canvas.DrawBitmap(back, _info_src, _info_dest, null);
        }
    }

    // Normal mode

    private void DrawUnitNorm(Canvas canvas, Counter counter, bool highlight)
    {
        // Unit nation

        DrawNation(canvas, counter);

        // Spotted

        DrawSpotted(canvas);

        // Unit type picture and nation

        DrawPicture(canvas, counter);

        // Name plate

        DrawNamePlate(canvas);

        // Unit values

        PutUnitValues(canvas, counter);

        // Name 

        PutUnitName(canvas, counter);

        // Status values

        PutStatus(canvas, counter);
    }

    /// <summary>
    /// Draws a 32x32 spotted icon from _gr.Icons2d, 5 pixels inside the top corner opposite the
    /// nation shield, when the hex is spotted.
    /// </summary>
    private void DrawSpotted(Canvas canvas)
    {
        if (_scenario.IsSpotted(_hex) == SpottedValue.SpottedYes)
        {
            // ContactOrigin fills the source rect for icon 23 within that icon sheet.
            MapDraw.ContactOrigin(ref _info_src, 23);
            int x = _x_coor + _unit_width - 32 - 5;
            SideValue side = _scenario.TopSide(_hex);

            // The condition matches DrawNation's test with the corners swapped, so the shield and
            // this icon never overlap.
            if ((_axis_on_left && side == SideValue.XAlliedSide) ||
                (!_axis_on_left && side == SideValue.XAxisSide))
            {
                x = _x_coor + 5;
            }

            int y = _y_coor + 5;
            _info_dest.Set(x, y, x + 32, y + 32);
            canvas.DrawBitmap(_gr.Icons2d, _info_src, _info_dest, null);
        }
    }

    /// <summary>
    /// Writes up to three status labels, centred, in priority order. The first goes to the middle
    /// row (38), the second to the lower row (54) and the third to the top row (22); "which" counts
    /// rows used and blocks further labels at three.
    /// </summary>
    private void PutStatus(Canvas canvas, Counter counter)
    {
        UnitItem unit = counter.Unit;
        SideValue side = counter.Side();
        bool fow = _scenario.IsFOW(side);
        int x = _x_coor + _unit_width / 2;
        // Row order is middle, lower, upper, so a single status sits in the middle of the counter.
        _y_off[0] = _y_coor + 38;
        _y_off[1] = _y_coor + 54;
        _y_off[2] = _y_coor + 22;
        _small_font.TextAlign = Paint.Align.Center;
        int which = 0;

        // Captured

        if (counter.HasFlag(1073741824u) && which < 3)
        {
            // Each status sets its own colour before drawing: white for informational states, red
            // for broken, disrupted and isolated, orange for supply and operational problems.
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgCaptured, x, _y_off[which++], _small_font);
        }

        // Facing

        if (counter.HasFlag(134217728u) && which < 3)
        {
            _small_font.Color = Color.White;
            _builder.Clear();
            _builder.AppendFormat("{0} {1}", MsgFacing, Direction.FullDescription(counter.Facing));
            PutStatus(canvas, _builder.ToString(), x, _y_off[which++], _small_font);
        }

        // Broken

        if (counter.HasFlag(2097152u) && which < 3)
        {
            _small_font.Color = Color.Rgb(235, 000, 000);
            PutStatus(canvas, MsgBroken, x, _y_off[which++], _small_font);
        }

        // Disrupted

        if (_scenario.ReportDisrupted(counter) && which < 3)
        {
            _small_font.Color = Color.Rgb(235, 000, 000);
            PutStatus(canvas, MsgDisrupted, x, _y_off[which++], _small_font);
        }

        // Deploying

        if (counter.HasFlag(262144u) && which < 3)
        {
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgDeploying, x, _y_off[which++], _small_font);
        }

        // Patrolling

        if (counter.HasXFlag(1u) &&
            !fow && which < 3)
        {
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgPatrolling, x, _y_off[which++], _small_font);
        }

        // Chemical

        if (counter.HasXFlag(4u) &&
            !fow && which < 3)
        {
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgHasPersistent, x, _y_off[which++], _small_font);
        }

        else if (counter.HasXFlag(8u) &&
                 !fow && which < 3)
        {
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgHasNonPersist, x, _y_off[which++], _small_font);
        }

        else if (counter.HasXFlag(16u) &&
                 !fow && which < 3)
        {
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgHasNuclear, x, _y_off[which++], _small_font);
        }

        // On foot

        if (counter.HasFlag(2147483648u) && which < 3)
        {
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgOnFoot, x, _y_off[which++], _small_font);
        }

        // Plotted

        if (counter.HasFlag(65536u) && which < 3)
        {
            _small_font.Color = Color.White;

            // Engineers show "Bridge Ops" even under fog of war; other units show "Plotted" only
            // when their side is not fogged.
            if (unit.Type == TypeValue.XEngineerType)
            {
                PutStatus(canvas, MsgBridgeOps, x, _y_off[which++], _small_font);
            }

            else if (!fow)
            {
                PutStatus(canvas, MsgPlotted, x, _y_off[which++], _small_font);
            }
        }

        // Bridge

        if (counter.HasXFlag(2u) && which < 3)
        {
            _small_font.Color = Color.Rgb(255, 128, 000);
            PutStatus(canvas, MsgNoBridge, x, _y_off[which++], _small_font);
        }

        else if (counter.HasFlag(131072u) && which < 3)
        {
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgHasBridge, x, _y_off[which++], _small_font);
        }

        // Dig-in

        if (counter.HasFlag(8192u) && which < 3)
        {
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgDiggingIn, x, _y_off[which++], _small_font);
        }

        // Clearing

        if (counter.HasFlag(33554432u) && which < 3)
        {
            // Clearing and laying labels turn orange when CanEngOps is false for this counter, and
            // stay white otherwise.
            if (!_scenario.CanEngOps(counter))
            {
                _small_font.Color = Color.Rgb(255, 128, 000);
            }

            else
            {
                _small_font.Color = Color.White;
            }

            // The clearing label follows the hex contents: obstacles first, then any land mine
            // flag, otherwise rubble.
            if (_scenario.HasHexFlag(_hex, Units.XObstacleHex))
            {
                PutStatus(canvas, MsgClearingObstacles, x, _y_off[which++], _small_font);
            }

            else if (_scenario.HasHexFlag(_hex, Units.XLandMineFlags))
            {
                PutStatus(canvas, MsgClearingMines, x, _y_off[which++], _small_font);
            }

            else
            {
                PutStatus(canvas, MsgClearingRubble, x, _y_off[which++], _small_font);
            }
        }

        // Laying

        if (counter.HasFlag(8388608u) && which < 3)
        {
            if (!_scenario.CanEngOps(counter))
            {
                _small_font.Color = Color.Rgb(255, 128, 000);
            }

            else
            {
                _small_font.Color = Color.White;
            }

            PutStatus(canvas, MsgLayingMines, x, _y_off[which++], _small_font);
        }

        // Supply

        if (unit.Type == TypeValue.XSupplyType && counter.HasFlag(524544u) && 
            !fow && which < 3)
        {
            // Supply units with any of the bits in 524544u report "UNAVAILABLE"; this takes the
            // place of the command and fuel labels that follow.
            _small_font.Color = Color.Rgb(255, 128, 000);
            PutStatus(canvas, MsgUnavailable, x, _y_off[which++], _small_font);
        }

        // Out of Command

        else if (counter.HasFlag(128u) && !fow && which < 3)
        {
            // Flag 128u labels HQs "OUT OF COMMAND" and big guns "UNAVAILABLE"; other units get an
            // ammo label that also mentions fuel when flag 32768u is set.
            _small_font.Color = Color.Rgb(255, 128, 000);

            if (unit.IsHQ())
            {
                PutStatus(canvas, MsgOutOfCommand, x, _y_off[which++], _small_font);
            }

            else if (_scenario.BigGun(counter))
            {
                // For big guns, low fuel gets its own extra row, with its own row limit check
                // because this step adds a second label.
                PutStatus(canvas, MsgUnavailable, x, _y_off[which++], _small_font);

                if (counter.HasFlag(32768u) && which < 3)
                {
                    PutStatus(canvas, MsgLowFuel, x, _y_off[which++], _small_font);
                }
            }

            else if (counter.HasFlag(32768u))
            {
                // Combines ammo and fuel into one label, so only one row is used.
                PutStatus(canvas, MsgLowAmmoFuel, x, _y_off[which++], _small_font);
            }

            else
            {
                PutStatus(canvas, MsgLowAmmo, x, _y_off[which++], _small_font);
            }
        }

        else if (counter.HasFlag(32768u) && !fow && which < 3)
        {
            _small_font.Color = Color.Rgb(255, 128, 000);
            PutStatus(canvas, MsgLowFuel, x, _y_off[which++], _small_font);
        }

        // Fix

        if (counter.HasFlag(64u) && !fow && which < 3)
        {
            _small_font.Color = Color.Rgb(255, 128, 000);
            PutStatus(canvas, MsgFixed, x, _y_off[which++], _small_font);
        }

        // Isolation

        if (counter.HasFlag(512u) && which < 3)
        {
            _small_font.Color = Color.Rgb(235, 000, 000);
            PutStatus(canvas, MsgIsolated, x, _y_off[which++], _small_font);
        }

        // Stockpiled

        if (counter.HasFlag(67108864u) && !fow && which < 3) 
        {
            _small_font.Color = Color.White;
            PutStatus(canvas, MsgStockpiled, x, _y_off[which++], _small_font);
        }

        // Setup

        if (counter.HasFlag(268435456u) && !fow && which < 3)
        {
            if (unit.Type == TypeValue.XEngineerType)
            {
                _small_font.Color = Color.White;
                PutStatus(canvas, MsgHasBoats, x, _y_off[which++], _small_font);
            }

            else
            {
                _small_font.Color = Color.Rgb(255, 128, 000);
                PutStatus(canvas, MsgSettingUp, x, _y_off[which++], _small_font);
            }
        }
    }

    /// <summary>
    /// Outlines text by drawing it in black at the four diagonal one-pixel offsets, then draws it
    /// in the paint's original colour, which is restored afterwards.
    /// </summary>
    private void PutStatus(Canvas canvas, string value, int x_coor, int y_coor, Paint text)
    {
        Color orig = text.Color;
        text.Color = Color.Black;

        canvas.DrawText(value, x_coor + 1, y_coor + 1, text);
        canvas.DrawText(value, x_coor - 1, y_coor + 1, text);
        canvas.DrawText(value, x_coor + 1, y_coor - 1, text);
        canvas.DrawText(value, x_coor - 1, y_coor - 1, text);

        text.Color = orig;
        canvas.DrawText(value, x_coor, y_coor, text);
    }

    // Draw unit picture

    private void DrawPicture(Canvas canvas, Counter counter)
    {
        // The nation's picture sheet is looked up first; a missing sheet or a failed index lookup
        // leaves the counter without a picture.
        UnitItem unit = counter.Unit;
        NationValue nation = unit.Nation;
        Bitmap pict = _unit_pict[(int)nation];

        // Calculate picture number

        if (Picture(unit, ref _info_src) && pict != null)
        {
            // The 200x80 picture is centred horizontally and starts 8 pixels above the counter
            // top.
            int x = _x_coor + (_unit_width - PictureWidth) / 2;
            int y = _y_coor - 8;
            _info_dest.Set(x, y, x + PictureWidth, y + PictureHeight);
            canvas.DrawBitmap(pict, _info_src, _info_dest, null);
        }
    }

    /// <summary>
    /// Sets rect to the unit's cell in its nation's picture sheet. The index is cached in
    /// unit.Picture on first use, and false comes back when the component has no registered
    /// picture.
    /// </summary>
    public static bool Picture(UnitItem unit, ref Rect rect)
    {
        try
        {
            NationValue nation = unit.Nation;

            // A Picture of -1 means not yet looked up; an unknown component makes the dictionary
            // lookup throw, which the catch turns into false.
            if (unit.Picture == -1)
            {
                unit.Picture = _pictures[(int)nation][unit.Component];
            }

            // Cell position from the index: index 12 gives column 12 % 5 = 2 and row 12 / 5 = 2,
            // so left 400 and top 160.
            int left = (unit.Picture % PictureRow) * PictureWidth;
            int top = (unit.Picture / PictureRow) * PictureHeight;
            rect.Set(left, top, left + PictureWidth, top + PictureHeight);
        }

        catch
        {
            // Any exception, including an unregistered component or a nation slot without a map,
            // returns false.
            return false;
        }

        return true;
    }

    // Draw nation

    private void DrawNation(Canvas canvas, Counter counter)
    {
        // The shield is a 32x32 cell in the nation's icon sheet.
        int size = 32;
        int height = 32;
        UnitItem unit = counter.Unit;
        NationValue nation = unit.Nation;
        SideValue side = unit.Side();

        // Don't draw national shield for HQ or captured units

        Bitmap back = _gr.Icons2D(nation);
        // The default corner is top-left; the side test below moves it to top-right for the side
        // shown on the right.
        int x = _x_coor + 5;
        int y = _y_coor + 5;

        // For example, with _axis_on_left true an Allied unit gets its shield at the top-right
        // corner, 5 pixels in from the edge.
        if ((_axis_on_left && side == SideValue.XAlliedSide) ||
            (!_axis_on_left && side == SideValue.XAxisSide))
        {
            x = _x_coor + _unit_width - 32  - 5;
        }

        // Counter flag 1073741824u is the one PutStatus labels as captured.
        if (back != null && !unit.IsHQ() && !counter.HasFlag(1073741824u))
        {
            // The shield is taken from column 4 of the nation's icon sheet, which starts at x =
            // 128.
            int left = size * 4;
            int top = 0;
            _info_src.Set(left, top, left + size, top + height);
            _info_dest.Set(x, y, x + size, y + height);
            canvas.DrawBitmap(back, _info_src, _info_dest, null);
        }

        // The UAV label is drawn under the shield position even when no shield is drawn.
        if (counter.HasXFlag(32u))
        {
            _small_font.Color = Color.White;
            _small_font.TextAlign = Paint.Align.Center;
            DrawText(canvas, MsgUAV, x + size / 2, y + height, _small_font);
        }
    }

    // Draw name of units

    private void DrawNamePlate(Canvas canvas)
    {
        // The plate rect is recomputed from the cursor, so this must run after the cursor points
        // at the current counter.
        UnitNameRect(ref _info_dest);
        canvas.DrawBitmap(_unit_name, _u_window, _info_dest, null);
    }

    /// <summary>
    /// Writes the counter name on its plate. Full names appear when the side is visible; under fog
    /// of war the name is "Unknown", or the division name when the hex is in that side's ZOC.
    /// </summary>
    private void PutUnitName(Canvas canvas, Counter counter)
    {
        UnitItem unit = counter.Unit;
        SideValue side = counter.Side();
        _units_font.Color = Color.White;
        _units_font.TextAlign = Paint.Align.Center;

        UnitNameRect(ref _info_dest);
        int x = (_info_dest.Left + _info_dest.Right) / 2;
        int y = _info_dest.Bottom - 5;

        // Counter flag 1024u turns a visible name gold.
        if (!_scenario.IsFOW(side)) // Not FOW 
        {
            string str = _scenario.CounterName(counter);

            if (counter.HasFlag(1024u))
            {
                _units_font.Color = Color.Rgb(235, 192, 000);
            }

            DrawText(canvas, str, x, y, _units_font);
        }

        // FOW

        else if (!_scenario.InZOC(_hex, side))
        {
            // Out of ZOC, fog of war hides even the division.
            DrawText(canvas, MsgUnknown, x, y, _units_font);
        }

        else
        {
            // Within ZOC, only the division name is revealed.
            DrawText(canvas, Item.DivisionName(unit), x, y, _units_font);
        }
    }

    /// <summary>
    /// Centres a plate-sized rect horizontally on the counter, UnitNameY pixels below its top.
    /// </summary>
    private void UnitNameRect(ref Rect rect)
    {
        int width = _unit_name.Width;
        int height = _unit_name.Height;

        int x = _x_coor + (_unit_width - width) / 2; ;
        int y = _y_coor + UnitNameY;

        rect.Set(x, y, x + width, y + height);
    }

    /// <summary>
    /// Fills the two value rows: strength and morale on the first, then movement or phase data with
    /// fatigue on the second.
    /// </summary>
    private void PutUnitValues(Canvas canvas, Counter counter)
    {
        // Put strength

        PutStrength(canvas, counter);

        // Put morale

        PutMorale(canvas, counter);

        // Display according to real phase

        if (_scenario.HasOption(1))
        {
            // With option 1 the left slot of the second row depends on the phase: the side not in
            // play always shows movement, and the side in play shows fire status in fire phases,
            // assault status in the assault phase, and movement otherwise.
            PhaseValue phase = _scenario.Now.CurrentPhase();
            SideValue side = counter.Side();

            // Not current side

            if (side != _scenario.Now.CurrentSide())
            {
                PutMovement(canvas, counter);
            }

            else if (phase == PhaseValue.XDefFirePhase || phase == PhaseValue.XOffFirePhase)
            { 
                PutHasFired(canvas, counter);
            }

            else if (phase == PhaseValue.XAssaultPhase)
            {
                PutHasAssaulted(canvas, counter);
            }

            else
            {
                PutMovement(canvas, counter);
            }
        }

        else
        {
            PutMovement(canvas, counter);
        }

        // Fatigue (Opponent's)

        PutFatigue(canvas, counter);
    }

    /// <summary>
    /// Left-aligned strength on the first row. Fogged sides show an estimate from
    /// Misc.UnknownStrength; supply units show the raw value; other units add a percentage of full
    /// strength.
    /// </summary>
    private void PutStrength(Canvas canvas, Counter counter)
    {
        _builder.Clear();
        int x = _x_coor + 9;
        int y = _y_coor + TextRow1;
        UnitItem unit = counter.Unit;
        int strength = counter.Strength;
        SideValue side = counter.Side();
        bool fow = _scenario.IsFOW(side);
        // StrengthString gets the fog flag so the unit-type suffix can differ for hidden units.
        string ss = UnitItem.StrengthString(unit, strength, fow);

        _small_font.Color = Color.White;
        _small_font.TextAlign = Paint.Align.Left;

        // Display catagory

        if (fow)
        {
            _builder.AppendFormat("{0} {1}", Misc.UnknownStrength(strength), ss);
        }

        else if (unit.Type == TypeValue.XSupplyType)
        {
            _builder.AppendFormat("{0} {1}", strength, ss);
        }

        // Main combat

        else
        {
            // Below full strength the text turns yellow; 6 of 8 prints "6 ... (75%)" with integer
            // division.
            int full = counter.FullStrength();

            if (strength < full)
            {
                _small_font.Color = _sp_color;
            }

            int pct = 0;

            // A full strength of 0 leaves the percentage at 0 and avoids division by zero.
            if (full != 0)
            {
                pct = (100 * strength) / full;
            }

            _builder.AppendFormat("{0} {1} ({2}%)", strength, ss, pct);
        }

        string str = _builder.ToString();
        DrawText(canvas, str, x, y, _small_font);
    }

    /// <summary>
    /// Drop shadow: one black copy one pixel down and right, then the text in the paint's own
    /// colour, which is restored.
    /// </summary>
    private void DrawText(Canvas canvas, string value, int x_coor, int y_coor, Paint text)
    {
        Color orig = text.Color;
        text.Color = Color.Black;

        canvas.DrawText(value, x_coor + 1, y_coor + 1, text);

        text.Color = orig;
        canvas.DrawText(value, x_coor, y_coor, text);
    }

    /// <summary>
    /// Left-aligned second-row text. Scratch flag 1u shows "Attacking"; otherwise it shows the
    /// remaining firing allowance or movement points, coloured by how much is left, followed by an
    /// R or T suffix.
    /// </summary>
    private void PutMovement(Canvas canvas, Counter counter)
    {
        int x = _x_coor + 9;
        int y = _y_coor + TextRow2;
        UnitItem unit = counter.Unit;
        int movement = counter.Movement;
        SideValue side = counter.Side();
        _builder.Clear();
        bool fow = _scenario.IsFOW(side);
        _small_font.Color = Color.White;
        _small_font.TextAlign = Paint.Align.Left;

        // Attacking

        if (counter.HasScratch(1u))
        { 
            // The R and T suffixes are appended only outside this attacking branch.
            _builder.Append(MsgAttacking);
            _small_font.Color = _sp_color;
        }

        else
        {
            // Allowance is read before the fog check because the firing branch needs it to be
            // zero.
            int mp = _scenario.Allowance(counter);

            if (fow)
            {
                _builder.AppendFormat("{0} ?", MsgMovement);
            }

            else if (!_scenario.HasOption(1) && 
                mp == 0 && _scenario.FiringUnit(counter))
            {
                // Without option 1, a firing unit with no movement allowance shows its firing
                // allowance minus points used; it is orange without firing cost, green once it has
                // used some, and white otherwise.
                int left = _scenario.FiringAllowance(counter) - counter.Movement;

                if (!_scenario.HasFiringCost(counter))
                {
                    _small_font.Color = _mov_color[2];
                }

                else if (counter.Movement != 0)
                {
                    _small_font.Color = _mov_color[0];
                }

                _builder.AppendFormat("{0} {1}", MsgFiring, left);
            }

            // Normal

            else
            {
                // Remaining points are clamped at 0, so overspending never prints a negative
                // number.
                int left = mp - counter.Movement;

                if (left < 0)
                {
                    left = 0;
                }

                // Drop off

                if (left == 0 || left < mp / 3)
                {
                    // Example with mp 9: 2 left is below 3 and orange; 5 left is below 6 and
                    // yellow; 7 left is green if the unit has moved. An unmoved unit with 9 left
                    // stays white, and mp 0 is always orange.
                    _small_font.Color = _mov_color[2];
                }

                else if (left < 2 * mp / 3)
                {
                    _small_font.Color = _mov_color[1];
                }

                else if (counter.Movement != 0)
                {
                    _small_font.Color = _mov_color[0];
                }

                // Flag 4096u puts the remaining points in square brackets, but only for a visible
                // side.
                if (counter.HasFlag(4096u) && !fow)
                {
                    _builder.AppendFormat("{0} [{1}]", MsgMovement, left);
                }

                else
                {
                    _builder.AppendFormat("{0} {1}", MsgMovement, left);
                }
            }
            
            // Flag 524288u takes precedence over flag 256u, so at most one suffix letter is added.
            if (counter.HasFlag(524288u))
            {
                _builder.Append(MsgR);
            }

            else if (counter.HasFlag(256u))
            {
                _builder.Append(MsgT);
            }
        }

        string str = _builder.ToString();
        DrawText(canvas, str, x, y, _small_font);
    }

    private void PutHasFired(Canvas canvas, Counter counter)
    {
    }
      
    private void PutHasAssaulted(Canvas canvas, Counter counter)
    {
    }

    /// <summary>
    /// Right-aligned morale on the first row, 9 pixels in from the counter's right edge; a fogged
    /// side shows "Morale ?".
    /// </summary>
    private void PutMorale(Canvas canvas, Counter counter)
    {
        int x = _x_coor + _unit_width - 9;
        int y = _y_coor + TextRow1;
        UnitItem unit = counter.Unit;
        SideValue side = counter.Side();
        _builder.Clear();

        _small_font.Color = Color.White;
        _small_font.TextAlign = Paint.Align.Right;

        // Side is in FOW

        if (_scenario.IsFOW(side))
        {
            _builder.AppendFormat("{0} ?", MsgMorale);
        }

        // Normal morale display

        else
        {
            // Morale is computed for this hex and turns yellow when it differs from the unit's
            // base Quality.
            int quality = _scenario.Morale(counter, _hex, false);

            if (quality != unit.Quality)
            {
                _small_font.Color = _sp_color;
            }

            // A computed morale of 0 replaces the whole line with "No Morale".
            if (quality == 0)
            {
                _builder.Append(MsgNoMorale);
            }

            else
            {
                _builder.AppendFormat("{0} {1}", MsgMorale, Item.QualityString(quality));
            }
        }

        string str = _builder.ToString();
        DrawText(canvas, str, x, y, _small_font);
    }

    /// <summary>
    /// Right-aligned fatigue on the second row; a fogged side shows "Fatigue ?".
    /// </summary>
    private void PutFatigue(Canvas canvas, Counter counter)
    {
        int x = _x_coor + _unit_width - 9;
        int y = _y_coor + TextRow2;
        SideValue side = counter.Side();

        _small_font.Color = Color.White;
        _small_font.TextAlign = Paint.Align.Right;
        _builder.Clear();

        if (_scenario.IsFOW(side))
        {
            _builder.AppendFormat("{0} ?", MsgFatigue);
        }

        else
        {
            int fatigue = counter.Fatigue;
            FatigueValue level = _scenario.FatigueLevel(counter);

            // A fatigue of zero stays white; any other value is coloured by FatigueLevel through
            // the three-entry table.
            if (fatigue != 0)
            {
                _small_font.Color = _fat_color[(int)level];
            }

            // A fatigue of exactly 300 shows "Max Fatigue" in place of the number.
            if (fatigue == 300)
            {
                _builder.Append(MsgMaxFatigue);
            }

            else
            {
                _builder.AppendFormat("{0} {1}", MsgFatigue, fatigue);
            }
        }

        string str = _builder.ToString();
        DrawText(canvas, str, x, y, _small_font);
    }

    /// <summary>
    /// Clears all 128 slots, not just those of the current stack.
    /// </summary>
    private void ClearSelected()
    {
        for (int i = 0; i < 128; i++)
        {
            _selected[i] = false;
        }
    }

    /// <summary>
    /// Switching to a different valid hex scrolls back to the origin and resizes the panel for the
    /// new stack; the same or an invalid hex changes nothing, and selection is left to the caller.
    /// </summary>
    private void NewHex(HexCoor hex)
    {
        if (!_hex.Equals(hex) && hex.IsValid())
        {
            SetLeftEdge(0);
            SetTopEdge(0);
            _hex.Set(hex);
            SetSize();
        }
    }

    /// <summary>
    /// Portrait grows the width with the stack and fixes the height; landscape does the reverse.
    /// </summary>
    private void SetSize()
    {
        if (_portrait)
        {
            SetWidth(TotalWidth(_hex));
            SetHeight(_h_height);
        }

        else
        {
            SetWidth(_v_width);
            SetHeight(TotalHeight(_hex));
        }
    }

    // Determine total width to display

    private int TotalWidth(HexCoor hex)
    {
        // Example: a 200-wide terrain box and 3 counters 240 wide give 920; the result never drops
        // below the blank box width.
        int width = _h_terrain.Width + _scenario.Counters(hex).Count * _unit_width;

        if (width < _h_width)
        {
            width = _h_width;
        }

        return width;
    }

    // Determine total height to display

    private int TotalHeight(HexCoor hex)
    {
        // Same rule along the vertical axis, never below the blank box height.
        int height = _v_terrain.Height + _scenario.Counters(hex).Count * _unit_height;

        if (height < _v_height)
        {
            height = _v_height;
        }

        return height;
    }

    // Set picture sizes

    public float InfoHeight()
    {
        // Panel thickness at the current scale, for the portrait layout.
        return Scale * _h_blankbox.Height;
    }

    /// <summary>
    /// Panel thickness at the current scale, for the landscape layout.
    /// </summary>
    public float InfoWidth()
    {
        return Scale * _v_blankbox.Width;
    }

    // Portrait/Landscape

    public bool Portrait
    {
        get
        {
            return _portrait;
        }
    }

    /// <summary>
    /// Resizes right away so the scroll extent matches the new orientation.
    /// </summary>
    public void SetPortrait(bool portrait)
    {
        _portrait = portrait;
        SetSize();
    }

    // Which side on what side

    public bool AxisOnLeft
    {
        // Read by DrawNation and DrawSpotted on each draw, so a change shows after the next
        // redraw.
        get
        {
            return _axis_on_left;
        }

        set
        {
            _axis_on_left = value;
        }
    }

    // Sounds

    public bool SoundOn
    {
        get
        {
            return _sound_on;
        }

        set
        {
            _sound_on = value;
        }
    }

    public bool MovementSnds
    {
        get
        {
            return _movement_snds;
        }

        set
        {
            _movement_snds = value;
        }
    }

    public bool CombatSnds
    {
        get
        {
            return _combat_snds;
        }

        set
        {
            _combat_snds = value;
        }
    }

    /// <summary>
    /// Suffix appended to the visibility value in the terrain box.
    /// </summary>
    public string DistScale
    {
        get
        {
            return _dist_scale;
        }

        set
        {
            _dist_scale = value;
        }
    }

    // Turn around startup

    public void Startup()
    {
        // Adopts _gr.Hot when it is valid, sizes the panel for it, and selects its whole stack,
        // which raises OnSelChange; the scroll position is left as it is, unlike NewHex.
        if (_gr.Hot.IsValid())
        {
            _hex.Set(_gr.Hot);
            SetSize();
            SelectAll();
        }
    }

    // Load a counter

    public void LoadUnit(int id, NationValue nation)
    {
        // Back bitmaps are decoded once per nation. The counter size is then read from this
        // nation's bitmap on every call, so every nation's back should share one size.
        if (_unit_back[(int)nation] == null)
        {
            _unit_back[(int)nation] = BitmapFactory.DecodeResource(Resources, id, _options);
        }

        // Half the width, because the bitmap holds the plain and highlighted frames side by side.
        _unit_width = (_unit_back[(int)nation].Width / 2);
        _unit_height = _unit_back[(int)nation].Height;
    }

    // Load a picture

    public void LoadPict(int id, NationValue nation)
    {
        // One picture sheet per nation, decoded on first load and kept for the rest of the
        // process.
        if (_unit_pict[(int)nation] == null)
        {
            _unit_pict[(int)nation] = BitmapFactory.DecodeResource(Resources, id, _options);
        }
    }

    // Find picture

    public void AddPicture(string name, int id, NationValue nation)
    {
        // The first registration of a component name wins; later duplicates for the same nation
        // are ignored rather than throwing.
        if (!_pictures[(int)nation].ContainsKey(name))
        {
            _pictures[(int)nation].Add(name, id);
        }
    }

    // Get selected of a stack

    public void GetSelected(int[] position, out int count)
    {
        // Writes the stack indices of selected counters in order: flags true, false, true give
        // position {0, 2} and count 2. The caller's array must hold as many entries as there are
        // selections.
        count = 0;

        for (int i = 0; i < _scenario.Counters(_hex).Count; i++)
        {
            if (_selected[i])
            {
                position[count++] = i;
            }
        }
    }

    // Display hex with current unit selected

    public void Output()
    {
        // Passing null resolves to the array overload with count 0, so this keeps the current hex
        // and clears all selections.
        Output(_hex, null, 0);
    }

    /// <summary>
    /// Also goes through the array overload with count 0: it switches hex if needed and leaves
    /// nothing selected.
    /// </summary>
    public void Output(HexCoor hex)
    {
        Output(hex, null, 0);
    }

    /// <summary>
    /// Switches hex if needed and selects only the counter at idx; it does not raise OnSelChange.
    /// </summary>
    public void Output(HexCoor hex, int idx)
    {
        NewHex(hex);
        ClearSelected();
        // idx is not checked against the stack size, only against the 128-slot array.
        _selected[idx] = true;
    }

    // Display hex with selected highlighted

    public void Output(HexCoor hex, int[] position, int count)
    {
        // Switches hex if needed, then selects exactly the listed positions; the first count
        // entries of position are used.
        NewHex(hex);
        ClearSelected();

        for (int i = 0; i < count; i++)
        {
            _selected[position[i]] = true;
        }
    }

    /// <summary>
    /// Sets every counter in the current stack to the given state; OnSelChange fires only when
    /// selecting, not when clearing.
    /// </summary>
    public void SelectAll(bool select = true)
    {
        for (int i = 0; i < _scenario.Counters(_hex).Count; i++)
        {
            _selected[i] = select;
        }

        if (select && _SelChange != null)
        {
            _SelChange();
        }
    }

    /// <summary>
    /// Same as SelectAll, after switching to hex; flags beyond the new stack's length are left as
    /// they were.
    /// </summary>
    public void SelectAll(HexCoor hex, bool select = true)
    {
        NewHex(hex);

        for (int i = 0; i < _scenario.Counters(_hex).Count; i++)
        {
            _selected[i] = select;
        }

        if (select && _SelChange != null)
        {
            _SelChange();
        }
    }

    /// <summary>
    /// Custom accessors store handlers in _Scale, which Scaling invokes after the base view
    /// rescales.
    /// </summary>
    public event InfoAction OnScaling
    {
        add
        {
            _Scale += value;
        }

        remove
        {
            _Scale -= value;
        }
    }

    /// <summary>
    /// Handlers are stored in _SelChange and invoked after taps and select-all calls.
    /// </summary>
    public event InfoAction OnSelChange
    {
        add
        {
            _SelChange += value;
        }

        remove
        {
            _SelChange -= value;
        }
    }

    /// <summary>
    /// Parameterless callback type shared by both events.
    /// </summary>
    public delegate void InfoAction();


    // Overrides

    protected override void Scaling(float factor)
    {
        // The base rescale runs first, so handlers see the new Scale value through InfoHeight or
        // InfoWidth.
        base.Scaling(factor);

        if (_Scale != null)
        {
            _Scale();
        }
    }

    /// <summary>
    /// Draws background, terrain and units in that order; an exception from any step ends drawing
    /// for that frame without reaching the caller.
    /// </summary>
    protected override void OnDraw(Canvas canvas)
    {
        try
        {
            // The base view draws first, so the panel content is painted over it.
            base.OnDraw(canvas);
            DrawBackground(canvas);
            DrawTerrain(canvas);
            DrawUnits(canvas);
        }

        catch
        {
        }
    }

    /// <summary>
    /// A tap beyond the terrain box toggles the selection of the counter under it and raises
    /// OnSelChange; while _gr.IsBlocked is true the tap is ignored entirely, even by the base view.
    /// </summary>
    protected override void OnSingleUp(float pixel_x, float pixel_y)
    {
        if (_gr.IsBlocked)
        {
            return;
        }

        base.OnSingleUp(pixel_x, pixel_y);

        // Distance past the terrain box along the stack axis; taps on the terrain box give a
        // negative value and select nothing.
        int where = (_portrait) ? (int)(pixel_x - _h_terrain.Width) : (int)(pixel_y - _v_terrain.Height);

        if (where >= 0)
        {
            // Example in portrait: terrain 200 wide and counters 240 wide; a tap at x 500 gives
            // where 300 and idx 1, the second counter.
            int idx = (_portrait) ? where / _unit_width : where / _unit_height;

            // Taps past the last counter are ignored, because the blank box can be longer than the
            // stack.
            if (0 <= idx && idx < _scenario.Counters(_hex).Count)
            {
                _selected[idx] = !_selected[idx];

                if (_SelChange != null)
                {
                    _SelChange();
                }
            }
        }
    }

    protected override void OnLongDown(float pixel_x, float pixel_y)
    {
        base.OnLongDown(pixel_x, pixel_y);

        // The context must be an Activity; the cast throws otherwise.
        Activity activity = (Activity)_context;
        // Alt mode is set on the UI thread, so the next draw uses the alt layouts for terrain and
        // visible counters.
        activity.RunOnUiThread(() => { _alt_mode = true; });
    }

    /// <summary>
    /// Releasing after a long press returns to the normal layouts.
    /// </summary>
    protected override void OnLongSingleUp(float pixel_x, float pixel_y)
    {
        base.OnLongSingleUp(pixel_x, pixel_y);

        Activity activity = (Activity)_context;
        activity.RunOnUiThread(() => { _alt_mode = false; });
    }

    protected override void ContinueScrolling(long delta)
    {
        base.ContinueScrolling(delta);
    }

    /// <summary>
    /// Backing delegates for the two events; null when nothing is subscribed, which is checked
    /// before each call.
    /// </summary>
    private InfoAction _Scale;
    private InfoAction _SelChange;

    // Special

    private void MissingPictures()
    {
        // Scans every counter on the map and in every reinforcement, schedule and strategy list,
        // writing each component that has no registered picture to the console.
        MissingMapPictures();
        MissingScheduledPictures();
    }

    private void MissingMapPictures()
    {
        // One scratch hex is reused for every cell of the map.
        HexCoor hex = new HexCoor(-1, -1);

        for (int x = 0; x < _scenario.Width; x++)
        {
            for (int y = 0; y < _scenario.Height; y++)
            {
                hex.Set(x, y);
                MissingPictures(_scenario.Counters(hex));
            }
        }
    }

    private void MissingScheduledPictures()
    {
        foreach (Reinforce reinf in _scenario.Reinforcements(SideValue.XAlliedSide))
        {
            MissingPictures(reinf.UnitList);
        }

        foreach (Reinforce reinf in _scenario.Reinforcements(SideValue.XAxisSide))
        {
            MissingPictures(reinf.UnitList);
        }

        foreach (Scheduled sched in _scenario.Schedule)
        {
            MissingPictures(sched.UnitList);
        }

        // Strategy options hold operations, which in turn hold scheduled groups, so three nested
        // loops reach every unit list.
        foreach (Strategy strat in _scenario.Strategies)
        {
            foreach (Operation oper in strat.Options)
            {
                foreach (Scheduled sched in oper)
                {
                    MissingPictures(sched.UnitList);
                }
            }
        }
    }

    /// <summary>
    /// Remembers which component names were already reported, so each one is written only once.
    /// </summary>
    private List<string> _missing = new List<string>();

    private void MissingPictures(List<Counter> list)
    {
        UnitItem unit;
        NationValue nation;

        foreach (Counter counter in list)
        {
            unit = counter.Unit;
            nation = unit.Nation;

            try
            {
                // A component missing from the nation's map makes this lookup throw; the catch
                // records it.
                int pict = _pictures[(int)nation][unit.Component];
            }

            catch
            {
                // The check uses only the component name, so a component missing for several
                // nations is reported once, with the first nation found.
                if (!_missing.Contains(unit.Component))
                {
                    Console.WriteLine("Picture {0}: {1}", Misc.NationString(nation), unit.Component);
                    _missing.Add(unit.Component);
                }
            }
        }
    }
}

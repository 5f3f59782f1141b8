#pragma warning disable 1591

namespace PanzerCampaigns {
	
	
	/// <summary>
	///  This should not be instantiated; use the resource identifiers directly rather than using this class.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public static void UpdateIdValues() {
		}
		
		public partial class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7f020000
			public const int _56_Abu_Agheila_Sub = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int _56_Gifgafa_Sub = 2130837505;
			
			// aapt resource value: 0x7f020002
			public const int _56_Rafah_Sub = 2130837506;
			
			// aapt resource value: 0x7f020003
			public const int _67_El_Arish_Sub = 2130837507;
			
			// aapt resource value: 0x7f020004
			public const int _67_Gifgafa_Sub = 2130837508;
			
			// aapt resource value: 0x7f020005
			public const int _67_Golan_Sub = 2130837509;
			
			// aapt resource value: 0x7f020006
			public const int _67_Jebel_Kherim_Sub = 2130837510;
			
			// aapt resource value: 0x7f020007
			public const int _67_Sharon_Sub = 2130837511;
			
			// aapt resource value: 0x7f020008
			public const int _67_Tal_Sub = 2130837512;
			
			// aapt resource value: 0x7f020009
			public const int _67_Yoffe_Sub = 2130837513;
			
			// aapt resource value: 0x7f02000a
			public const int _73_Chinese_Farm_Sub = 2130837514;
			
			// aapt resource value: 0x7f02000b
			public const int _73_ElMal_Sub = 2130837515;
			
			// aapt resource value: 0x7f02000c
			public const int _73_GolanS_Sub = 2130837516;
			
			// aapt resource value: 0x7f02000d
			public const int _73_Started_Sub = 2130837517;
			
			// aapt resource value: 0x7f02000e
			public const int BlankboxH = 2130837518;
			
			// aapt resource value: 0x7f02000f
			public const int BlankboxV = 2130837519;
			
			// aapt resource value: 0x7f020010
			public const int Dusk = 2130837520;
			
			// aapt resource value: 0x7f020011
			public const int Egyptian_Pict = 2130837521;
			
			// aapt resource value: 0x7f020012
			public const int Egyptian_Sym = 2130837522;
			
			// aapt resource value: 0x7f020013
			public const int Egyptian_Unit = 2130837523;
			
			// aapt resource value: 0x7f020014
			public const int Features100 = 2130837524;
			
			// aapt resource value: 0x7f020015
			public const int HexSides100 = 2130837525;
			
			// aapt resource value: 0x7f020016
			public const int Icon = 2130837526;
			
			// aapt resource value: 0x7f020017
			public const int Iraqi_Pict = 2130837527;
			
			// aapt resource value: 0x7f020018
			public const int Iraqi_Sym = 2130837528;
			
			// aapt resource value: 0x7f020019
			public const int Iraqi_Unit = 2130837529;
			
			// aapt resource value: 0x7f02001a
			public const int Israeli_Pict = 2130837530;
			
			// aapt resource value: 0x7f02001b
			public const int Israeli_Sym = 2130837531;
			
			// aapt resource value: 0x7f02001c
			public const int Israeli_Unit = 2130837532;
			
			// aapt resource value: 0x7f02001d
			public const int Jordanian_Pict = 2130837533;
			
			// aapt resource value: 0x7f02001e
			public const int Jordanian_Sym = 2130837534;
			
			// aapt resource value: 0x7f02001f
			public const int Jordanian_Unit = 2130837535;
			
			// aapt resource value: 0x7f020020
			public const int Night = 2130837536;
			
			// aapt resource value: 0x7f020021
			public const int StatusBar = 2130837537;
			
			// aapt resource value: 0x7f020022
			public const int SymbolsLg = 2130837538;
			
			// aapt resource value: 0x7f020023
			public const int Syrian_Pict = 2130837539;
			
			// aapt resource value: 0x7f020024
			public const int Syrian_Sym = 2130837540;
			
			// aapt resource value: 0x7f020025
			public const int Syrian_Unit = 2130837541;
			
			// aapt resource value: 0x7f020026
			public const int TB_Air = 2130837542;
			
			// aapt resource value: 0x7f020027
			public const int TB_Arrival = 2130837543;
			
			// aapt resource value: 0x7f020028
			public const int TB_Artillery = 2130837544;
			
			// aapt resource value: 0x7f020029
			public const int TB_Help = 2130837545;
			
			// aapt resource value: 0x7f02002a
			public const int TB_New = 2130837546;
			
			// aapt resource value: 0x7f02002b
			public const int TB_NextTurn = 2130837547;
			
			// aapt resource value: 0x7f02002c
			public const int TerrainH = 2130837548;
			
			// aapt resource value: 0x7f02002d
			public const int TerrainV = 2130837549;
			
			// aapt resource value: 0x7f02002e
			public const int TimeOfDay = 2130837550;
			
			// aapt resource value: 0x7f02002f
			public const int Toolbar = 2130837551;
			
			// aapt resource value: 0x7f020030
			public const int ToolbarSet = 2130837552;
			
			// aapt resource value: 0x7f020031
			public const int UnitName = 2130837553;
			
			// aapt resource value: 0x7f020032
			public const int Unknown = 2130837554;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public partial class Layout {
			
			// aapt resource value: 0x7f030000
			public const int Main = 2130903040;
			
			static Layout() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public partial class Raw {
			
			// aapt resource value: 0x7f040000
			public const int _0Movement0 = 2130968576;
			
			// aapt resource value: 0x7f040001
			public const int _0Movement1 = 2130968577;
			
			// aapt resource value: 0x7f040002
			public const int _0Movement2 = 2130968578;
			
			// aapt resource value: 0x7f040003
			public const int _0Movement3 = 2130968579;
			
			// aapt resource value: 0x7f040004
			public const int _0Movement4 = 2130968580;
			
			// aapt resource value: 0x7f040005
			public const int _0Movement5 = 2130968581;
			
			// aapt resource value: 0x7f040006
			public const int _0Movement6 = 2130968582;
			
			// aapt resource value: 0x7f040007
			public const int _10Explosion0 = 2130968583;
			
			// aapt resource value: 0x7f040008
			public const int _10Explosion1 = 2130968584;
			
			// aapt resource value: 0x7f040009
			public const int _10Explosion2 = 2130968585;
			
			// aapt resource value: 0x7f04000a
			public const int _10Movement0 = 2130968586;
			
			// aapt resource value: 0x7f04000b
			public const int _10Movement1 = 2130968587;
			
			// aapt resource value: 0x7f04000c
			public const int _10Movement2 = 2130968588;
			
			// aapt resource value: 0x7f04000d
			public const int _10Movement3 = 2130968589;
			
			// aapt resource value: 0x7f04000e
			public const int _10Movement4 = 2130968590;
			
			// aapt resource value: 0x7f04000f
			public const int _10Movement5 = 2130968591;
			
			// aapt resource value: 0x7f040010
			public const int _10Movement6 = 2130968592;
			
			// aapt resource value: 0x7f040011
			public const int _10Weapon0 = 2130968593;
			
			// aapt resource value: 0x7f040012
			public const int _10Weapon1 = 2130968594;
			
			// aapt resource value: 0x7f040013
			public const int _10Weapon2 = 2130968595;
			
			// aapt resource value: 0x7f040014
			public const int _11Explosion0 = 2130968596;
			
			// aapt resource value: 0x7f040015
			public const int _11Explosion1 = 2130968597;
			
			// aapt resource value: 0x7f040016
			public const int _11Explosion2 = 2130968598;
			
			// aapt resource value: 0x7f040017
			public const int _11Weapon0 = 2130968599;
			
			// aapt resource value: 0x7f040018
			public const int _11Weapon1 = 2130968600;
			
			// aapt resource value: 0x7f040019
			public const int _11Weapon2 = 2130968601;
			
			// aapt resource value: 0x7f04001a
			public const int _12Explosion0 = 2130968602;
			
			// aapt resource value: 0x7f04001b
			public const int _12Explosion1 = 2130968603;
			
			// aapt resource value: 0x7f04001c
			public const int _12Explosion2 = 2130968604;
			
			// aapt resource value: 0x7f04001d
			public const int _12Movement0 = 2130968605;
			
			// aapt resource value: 0x7f04001e
			public const int _12Movement1 = 2130968606;
			
			// aapt resource value: 0x7f04001f
			public const int _12Weapon0 = 2130968607;
			
			// aapt resource value: 0x7f040020
			public const int _12Weapon1 = 2130968608;
			
			// aapt resource value: 0x7f040021
			public const int _12Weapon2 = 2130968609;
			
			// aapt resource value: 0x7f040022
			public const int _13Explosion0 = 2130968610;
			
			// aapt resource value: 0x7f040023
			public const int _13Explosion1 = 2130968611;
			
			// aapt resource value: 0x7f040024
			public const int _13Explosion2 = 2130968612;
			
			// aapt resource value: 0x7f040025
			public const int _13Movement0 = 2130968613;
			
			// aapt resource value: 0x7f040026
			public const int _13Movement1 = 2130968614;
			
			// aapt resource value: 0x7f040027
			public const int _13Movement2 = 2130968615;
			
			// aapt resource value: 0x7f040028
			public const int _13Movement3 = 2130968616;
			
			// aapt resource value: 0x7f040029
			public const int _13Movement4 = 2130968617;
			
			// aapt resource value: 0x7f04002a
			public const int _13Movement5 = 2130968618;
			
			// aapt resource value: 0x7f04002b
			public const int _13Weapon0 = 2130968619;
			
			// aapt resource value: 0x7f04002c
			public const int _13Weapon1 = 2130968620;
			
			// aapt resource value: 0x7f04002d
			public const int _13Weapon2 = 2130968621;
			
			// aapt resource value: 0x7f04002e
			public const int _14Explosion0 = 2130968622;
			
			// aapt resource value: 0x7f04002f
			public const int _14Explosion1 = 2130968623;
			
			// aapt resource value: 0x7f040030
			public const int _14Explosion2 = 2130968624;
			
			// aapt resource value: 0x7f040031
			public const int _14Explosion3 = 2130968625;
			
			// aapt resource value: 0x7f040032
			public const int _14Explosion4 = 2130968626;
			
			// aapt resource value: 0x7f040033
			public const int _14Explosion5 = 2130968627;
			
			// aapt resource value: 0x7f040034
			public const int _14Explosion6 = 2130968628;
			
			// aapt resource value: 0x7f040035
			public const int _14Weapon0 = 2130968629;
			
			// aapt resource value: 0x7f040036
			public const int _14Weapon1 = 2130968630;
			
			// aapt resource value: 0x7f040037
			public const int _14Weapon2 = 2130968631;
			
			// aapt resource value: 0x7f040038
			public const int _14Weapon3 = 2130968632;
			
			// aapt resource value: 0x7f040039
			public const int _14Weapon4 = 2130968633;
			
			// aapt resource value: 0x7f04003a
			public const int _14Weapon5 = 2130968634;
			
			// aapt resource value: 0x7f04003b
			public const int _14Weapon6 = 2130968635;
			
			// aapt resource value: 0x7f04003c
			public const int _15Explosion0 = 2130968636;
			
			// aapt resource value: 0x7f04003d
			public const int _15Explosion1 = 2130968637;
			
			// aapt resource value: 0x7f04003e
			public const int _15Explosion2 = 2130968638;
			
			// aapt resource value: 0x7f04003f
			public const int _15Explosion3 = 2130968639;
			
			// aapt resource value: 0x7f040040
			public const int _15Explosion4 = 2130968640;
			
			// aapt resource value: 0x7f040041
			public const int _15Explosion5 = 2130968641;
			
			// aapt resource value: 0x7f040042
			public const int _15Explosion6 = 2130968642;
			
			// aapt resource value: 0x7f040043
			public const int _15Weapon0 = 2130968643;
			
			// aapt resource value: 0x7f040044
			public const int _15Weapon1 = 2130968644;
			
			// aapt resource value: 0x7f040045
			public const int _15Weapon2 = 2130968645;
			
			// aapt resource value: 0x7f040046
			public const int _15Weapon3 = 2130968646;
			
			// aapt resource value: 0x7f040047
			public const int _15Weapon4 = 2130968647;
			
			// aapt resource value: 0x7f040048
			public const int _15Weapon5 = 2130968648;
			
			// aapt resource value: 0x7f040049
			public const int _15Weapon6 = 2130968649;
			
			// aapt resource value: 0x7f04004a
			public const int _1Explosion0 = 2130968650;
			
			// aapt resource value: 0x7f04004b
			public const int _1Explosion1 = 2130968651;
			
			// aapt resource value: 0x7f04004c
			public const int _1Explosion2 = 2130968652;
			
			// aapt resource value: 0x7f04004d
			public const int _1Explosion3 = 2130968653;
			
			// aapt resource value: 0x7f04004e
			public const int _1Explosion4 = 2130968654;
			
			// aapt resource value: 0x7f04004f
			public const int _1Explosion5 = 2130968655;
			
			// aapt resource value: 0x7f040050
			public const int _1Explosion6 = 2130968656;
			
			// aapt resource value: 0x7f040051
			public const int _1Movement0 = 2130968657;
			
			// aapt resource value: 0x7f040052
			public const int _1Movement1 = 2130968658;
			
			// aapt resource value: 0x7f040053
			public const int _1Movement2 = 2130968659;
			
			// aapt resource value: 0x7f040054
			public const int _1Movement3 = 2130968660;
			
			// aapt resource value: 0x7f040055
			public const int _1Movement4 = 2130968661;
			
			// aapt resource value: 0x7f040056
			public const int _1Weapon0 = 2130968662;
			
			// aapt resource value: 0x7f040057
			public const int _1Weapon1 = 2130968663;
			
			// aapt resource value: 0x7f040058
			public const int _1Weapon2 = 2130968664;
			
			// aapt resource value: 0x7f040059
			public const int _1Weapon3 = 2130968665;
			
			// aapt resource value: 0x7f04005a
			public const int _1Weapon4 = 2130968666;
			
			// aapt resource value: 0x7f04005b
			public const int _1Weapon5 = 2130968667;
			
			// aapt resource value: 0x7f04005c
			public const int _1Weapon6 = 2130968668;
			
			// aapt resource value: 0x7f04005d
			public const int _20Explosion0 = 2130968669;
			
			// aapt resource value: 0x7f04005e
			public const int _20Explosion1 = 2130968670;
			
			// aapt resource value: 0x7f04005f
			public const int _20Explosion2 = 2130968671;
			
			// aapt resource value: 0x7f040060
			public const int _20Weapon0 = 2130968672;
			
			// aapt resource value: 0x7f040061
			public const int _20Weapon1 = 2130968673;
			
			// aapt resource value: 0x7f040062
			public const int _20Weapon2 = 2130968674;
			
			// aapt resource value: 0x7f040063
			public const int _21Explosion0 = 2130968675;
			
			// aapt resource value: 0x7f040064
			public const int _21Explosion1 = 2130968676;
			
			// aapt resource value: 0x7f040065
			public const int _21Explosion2 = 2130968677;
			
			// aapt resource value: 0x7f040066
			public const int _21Weapon0 = 2130968678;
			
			// aapt resource value: 0x7f040067
			public const int _21Weapon1 = 2130968679;
			
			// aapt resource value: 0x7f040068
			public const int _21Weapon2 = 2130968680;
			
			// aapt resource value: 0x7f040069
			public const int _23Explosion0 = 2130968681;
			
			// aapt resource value: 0x7f04006a
			public const int _23Explosion1 = 2130968682;
			
			// aapt resource value: 0x7f04006b
			public const int _23Explosion2 = 2130968683;
			
			// aapt resource value: 0x7f04006c
			public const int _23Weapon0 = 2130968684;
			
			// aapt resource value: 0x7f04006d
			public const int _23Weapon1 = 2130968685;
			
			// aapt resource value: 0x7f04006e
			public const int _23Weapon2 = 2130968686;
			
			// aapt resource value: 0x7f04006f
			public const int _24Explosion0 = 2130968687;
			
			// aapt resource value: 0x7f040070
			public const int _24Explosion1 = 2130968688;
			
			// aapt resource value: 0x7f040071
			public const int _24Explosion2 = 2130968689;
			
			// aapt resource value: 0x7f040072
			public const int _24Weapon0 = 2130968690;
			
			// aapt resource value: 0x7f040073
			public const int _24Weapon1 = 2130968691;
			
			// aapt resource value: 0x7f040074
			public const int _24Weapon2 = 2130968692;
			
			// aapt resource value: 0x7f040075
			public const int _26Weapon0 = 2130968693;
			
			// aapt resource value: 0x7f040076
			public const int _2Explosion0 = 2130968694;
			
			// aapt resource value: 0x7f040077
			public const int _2Explosion1 = 2130968695;
			
			// aapt resource value: 0x7f040078
			public const int _2Explosion2 = 2130968696;
			
			// aapt resource value: 0x7f040079
			public const int _2Movement0 = 2130968697;
			
			// aapt resource value: 0x7f04007a
			public const int _2Movement1 = 2130968698;
			
			// aapt resource value: 0x7f04007b
			public const int _2Movement2 = 2130968699;
			
			// aapt resource value: 0x7f04007c
			public const int _2Weapon0 = 2130968700;
			
			// aapt resource value: 0x7f04007d
			public const int _2Weapon1 = 2130968701;
			
			// aapt resource value: 0x7f04007e
			public const int _2Weapon2 = 2130968702;
			
			// aapt resource value: 0x7f04007f
			public const int _3Explosion0 = 2130968703;
			
			// aapt resource value: 0x7f040080
			public const int _3Explosion1 = 2130968704;
			
			// aapt resource value: 0x7f040081
			public const int _3Explosion2 = 2130968705;
			
			// aapt resource value: 0x7f040082
			public const int _3Movement0 = 2130968706;
			
			// aapt resource value: 0x7f040083
			public const int _3Movement1 = 2130968707;
			
			// aapt resource value: 0x7f040084
			public const int _3Movement2 = 2130968708;
			
			// aapt resource value: 0x7f040085
			public const int _3Weapon0 = 2130968709;
			
			// aapt resource value: 0x7f040086
			public const int _3Weapon1 = 2130968710;
			
			// aapt resource value: 0x7f040087
			public const int _3Weapon2 = 2130968711;
			
			// aapt resource value: 0x7f040088
			public const int _4Explosion0 = 2130968712;
			
			// aapt resource value: 0x7f040089
			public const int _4Explosion1 = 2130968713;
			
			// aapt resource value: 0x7f04008a
			public const int _4Explosion2 = 2130968714;
			
			// aapt resource value: 0x7f04008b
			public const int _4Movement0 = 2130968715;
			
			// aapt resource value: 0x7f04008c
			public const int _4Movement1 = 2130968716;
			
			// aapt resource value: 0x7f04008d
			public const int _4Movement2 = 2130968717;
			
			// aapt resource value: 0x7f04008e
			public const int _4Weapon0 = 2130968718;
			
			// aapt resource value: 0x7f04008f
			public const int _4Weapon1 = 2130968719;
			
			// aapt resource value: 0x7f040090
			public const int _4Weapon2 = 2130968720;
			
			// aapt resource value: 0x7f040091
			public const int _5Explosion0 = 2130968721;
			
			// aapt resource value: 0x7f040092
			public const int _5Explosion1 = 2130968722;
			
			// aapt resource value: 0x7f040093
			public const int _5Explosion2 = 2130968723;
			
			// aapt resource value: 0x7f040094
			public const int _5Movement0 = 2130968724;
			
			// aapt resource value: 0x7f040095
			public const int _5Movement1 = 2130968725;
			
			// aapt resource value: 0x7f040096
			public const int _5Movement2 = 2130968726;
			
			// aapt resource value: 0x7f040097
			public const int _5Movement3 = 2130968727;
			
			// aapt resource value: 0x7f040098
			public const int _5Movement4 = 2130968728;
			
			// aapt resource value: 0x7f040099
			public const int _5Movement5 = 2130968729;
			
			// aapt resource value: 0x7f04009a
			public const int _5Movement6 = 2130968730;
			
			// aapt resource value: 0x7f04009b
			public const int _5Weapon0 = 2130968731;
			
			// aapt resource value: 0x7f04009c
			public const int _5Weapon1 = 2130968732;
			
			// aapt resource value: 0x7f04009d
			public const int _5Weapon2 = 2130968733;
			
			// aapt resource value: 0x7f04009e
			public const int _6Explosion0 = 2130968734;
			
			// aapt resource value: 0x7f04009f
			public const int _6Explosion1 = 2130968735;
			
			// aapt resource value: 0x7f0400a0
			public const int _6Explosion2 = 2130968736;
			
			// aapt resource value: 0x7f0400a1
			public const int _6Movement0 = 2130968737;
			
			// aapt resource value: 0x7f0400a2
			public const int _6Movement1 = 2130968738;
			
			// aapt resource value: 0x7f0400a3
			public const int _6Movement2 = 2130968739;
			
			// aapt resource value: 0x7f0400a4
			public const int _6Movement3 = 2130968740;
			
			// aapt resource value: 0x7f0400a5
			public const int _6Movement4 = 2130968741;
			
			// aapt resource value: 0x7f0400a6
			public const int _6Movement5 = 2130968742;
			
			// aapt resource value: 0x7f0400a7
			public const int _6Weapon0 = 2130968743;
			
			// aapt resource value: 0x7f0400a8
			public const int _6Weapon1 = 2130968744;
			
			// aapt resource value: 0x7f0400a9
			public const int _6Weapon2 = 2130968745;
			
			// aapt resource value: 0x7f0400aa
			public const int _7Explosion0 = 2130968746;
			
			// aapt resource value: 0x7f0400ab
			public const int _7Explosion1 = 2130968747;
			
			// aapt resource value: 0x7f0400ac
			public const int _7Movement0 = 2130968748;
			
			// aapt resource value: 0x7f0400ad
			public const int _7Movement1 = 2130968749;
			
			// aapt resource value: 0x7f0400ae
			public const int _7Movement2 = 2130968750;
			
			// aapt resource value: 0x7f0400af
			public const int _7Movement3 = 2130968751;
			
			// aapt resource value: 0x7f0400b0
			public const int _7Movement4 = 2130968752;
			
			// aapt resource value: 0x7f0400b1
			public const int _7Movement5 = 2130968753;
			
			// aapt resource value: 0x7f0400b2
			public const int _7Weapon0 = 2130968754;
			
			// aapt resource value: 0x7f0400b3
			public const int _7Weapon1 = 2130968755;
			
			// aapt resource value: 0x7f0400b4
			public const int _8Explosion0 = 2130968756;
			
			// aapt resource value: 0x7f0400b5
			public const int _8Explosion1 = 2130968757;
			
			// aapt resource value: 0x7f0400b6
			public const int _8Explosion2 = 2130968758;
			
			// aapt resource value: 0x7f0400b7
			public const int _8Movement0 = 2130968759;
			
			// aapt resource value: 0x7f0400b8
			public const int _8Movement1 = 2130968760;
			
			// aapt resource value: 0x7f0400b9
			public const int _8Movement2 = 2130968761;
			
			// aapt resource value: 0x7f0400ba
			public const int _8Movement3 = 2130968762;
			
			// aapt resource value: 0x7f0400bb
			public const int _8Movement4 = 2130968763;
			
			// aapt resource value: 0x7f0400bc
			public const int _8Movement5 = 2130968764;
			
			// aapt resource value: 0x7f0400bd
			public const int _8Weapon0 = 2130968765;
			
			// aapt resource value: 0x7f0400be
			public const int _8Weapon1 = 2130968766;
			
			// aapt resource value: 0x7f0400bf
			public const int _8Weapon2 = 2130968767;
			
			// aapt resource value: 0x7f0400c0
			public const int _9Explosion0 = 2130968768;
			
			// aapt resource value: 0x7f0400c1
			public const int _9Explosion1 = 2130968769;
			
			// aapt resource value: 0x7f0400c2
			public const int _9Explosion2 = 2130968770;
			
			// aapt resource value: 0x7f0400c3
			public const int _9Explosion3 = 2130968771;
			
			// aapt resource value: 0x7f0400c4
			public const int _9Movement0 = 2130968772;
			
			// aapt resource value: 0x7f0400c5
			public const int _9Movement1 = 2130968773;
			
			// aapt resource value: 0x7f0400c6
			public const int _9Movement2 = 2130968774;
			
			// aapt resource value: 0x7f0400c7
			public const int _9Movement3 = 2130968775;
			
			// aapt resource value: 0x7f0400c8
			public const int _9Movement4 = 2130968776;
			
			// aapt resource value: 0x7f0400c9
			public const int _9Movement5 = 2130968777;
			
			// aapt resource value: 0x7f0400ca
			public const int _9Movement6 = 2130968778;
			
			// aapt resource value: 0x7f0400cb
			public const int _9Weapon0 = 2130968779;
			
			// aapt resource value: 0x7f0400cc
			public const int _9Weapon1 = 2130968780;
			
			// aapt resource value: 0x7f0400cd
			public const int _9Weapon2 = 2130968781;
			
			// aapt resource value: 0x7f0400ce
			public const int _9Weapon3 = 2130968782;
			
			// aapt resource value: 0x7f0400cf
			public const int Airborne = 2130968783;
			
			// aapt resource value: 0x7f0400d0
			public const int AirRecon = 2130968784;
			
			// aapt resource value: 0x7f0400d1
			public const int Amphibious = 2130968785;
			
			// aapt resource value: 0x7f0400d2
			public const int Assault0 = 2130968786;
			
			// aapt resource value: 0x7f0400d3
			public const int Assault1 = 2130968787;
			
			// aapt resource value: 0x7f0400d4
			public const int Assault2 = 2130968788;
			
			// aapt resource value: 0x7f0400d5
			public const int Assault3 = 2130968789;
			
			// aapt resource value: 0x7f0400d6
			public const int Bomb = 2130968790;
			
			// aapt resource value: 0x7f0400d7
			public const int Bomber = 2130968791;
			
			// aapt resource value: 0x7f0400d8
			public const int Carpet = 2130968792;
			
			// aapt resource value: 0x7f0400d9
			public const int Chemical = 2130968793;
			
			// aapt resource value: 0x7f0400da
			public const int Fighter = 2130968794;
			
			// aapt resource value: 0x7f0400db
			public const int Glider = 2130968795;
			
			// aapt resource value: 0x7f0400dc
			public const int Helicopter = 2130968796;
			
			// aapt resource value: 0x7f0400dd
			public const int Interception = 2130968797;
			
			// aapt resource value: 0x7f0400de
			public const int JetAirRecon = 2130968798;
			
			// aapt resource value: 0x7f0400df
			public const int JetBomber = 2130968799;
			
			// aapt resource value: 0x7f0400e0
			public const int JetFighter = 2130968800;
			
			// aapt resource value: 0x7f0400e1
			public const int Mine0 = 2130968801;
			
			// aapt resource value: 0x7f0400e2
			public const int Mine1 = 2130968802;
			
			// aapt resource value: 0x7f0400e3
			public const int Mine2 = 2130968803;
			
			// aapt resource value: 0x7f0400e4
			public const int Mine3 = 2130968804;
			
			// aapt resource value: 0x7f0400e5
			public const int Nuclear = 2130968805;
			
			// aapt resource value: 0x7f0400e6
			public const int SAM = 2130968806;
			
			static Raw() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Raw() {
			}
		}
		
		public partial class String {
			
			// aapt resource value: 0x7f050007
			public const int altfire_item = 2131034119;
			
			// aapt resource value: 0x7f050002
			public const int command_item = 2131034114;
			
			// aapt resource value: 0x7f050005
			public const int deception_item = 2131034117;
			
			// aapt resource value: 0x7f050003
			public const int engineer_item = 2131034115;
			
			// aapt resource value: 0x7f05000f
			public const int help_item = 2131034127;
			
			// aapt resource value: 0x7f05000a
			public const int highoff_item = 2131034122;
			
			// aapt resource value: 0x7f050009
			public const int highon_item = 2131034121;
			
			// aapt resource value: 0x7f05000c
			public const int labelsoff_item = 2131034124;
			
			// aapt resource value: 0x7f05000b
			public const int labelson_item = 2131034123;
			
			// aapt resource value: 0x7f050001
			public const int load_item = 2131034113;
			
			// aapt resource value: 0x7f050000
			public const int next_item = 2131034112;
			
			// aapt resource value: 0x7f050008
			public const int noaltfire_item = 2131034120;
			
			// aapt resource value: 0x7f050004
			public const int scheduled_item = 2131034116;
			
			// aapt resource value: 0x7f05000e
			public const int soundoff_item = 2131034126;
			
			// aapt resource value: 0x7f05000d
			public const int soundon_item = 2131034125;
			
			// aapt resource value: 0x7f050006
			public const int victory_item = 2131034118;
			
			static String() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
	}
}

#pragma warning restore 1591

#pragma warning disable 1591

namespace MelbeMex.Transport.Mobile.Logistics {
	
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public class Resource {
		static Resource() {
			Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public class Animation {
			
			// aapt resource value: 0x7f040000
			public static int rotate = 2130968576;
			
			// aapt resource value: 0x7f040001
			public static int slide_in_left = 2130968577;
			
			// aapt resource value: 0x7f040002
			public static int slide_in_right = 2130968578;
			
			// aapt resource value: 0x7f040003
			public static int slide_out_left = 2130968579;
			
			// aapt resource value: 0x7f040004
			public static int slide_out_right = 2130968580;
			
			static Animation() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Animation() {
			}
		}
		
		public class Array {
			
			// aapt resource value: 0x7f070000
			public static int MainMenuItems = 2131165184;
			
			static Array() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Array() {
			}
		}
		
		public class Attribute {
			
			// aapt resource value: 0x7f010001
			public static int layout_heightPercent = 2130771969;
			
			// aapt resource value: 0x7f010006
			public static int layout_marginBottomPercent = 2130771974;
			
			// aapt resource value: 0x7f010008
			public static int layout_marginEndPercent = 2130771976;
			
			// aapt resource value: 0x7f010003
			public static int layout_marginLeftPercent = 2130771971;
			
			// aapt resource value: 0x7f010002
			public static int layout_marginPercent = 2130771970;
			
			// aapt resource value: 0x7f010005
			public static int layout_marginRightPercent = 2130771973;
			
			// aapt resource value: 0x7f010007
			public static int layout_marginStartPercent = 2130771975;
			
			// aapt resource value: 0x7f010004
			public static int layout_marginTopPercent = 2130771972;
			
			// aapt resource value: 0x7f010000
			public static int layout_widthPercent = 2130771968;
			
			static Attribute() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public class Color {
			
			// aapt resource value: 0x7f050012
			public static int actionbar = 2131034130;
			
			// aapt resource value: 0x7f050006
			public static int assignmentblue = 2131034118;
			
			// aapt resource value: 0x7f050007
			public static int assignmentgrey = 2131034119;
			
			// aapt resource value: 0x7f050005
			public static int assignmentoffwhite = 2131034117;
			
			// aapt resource value: 0x7f050013
			public static int background = 2131034131;
			
			// aapt resource value: 0x7f05001a
			public static int black = 2131034138;
			
			// aapt resource value: 0x7f05001c
			public static int blue = 2131034140;
			
			// aapt resource value: 0x7f050001
			public static int blueassignmentbutton = 2131034113;
			
			// aapt resource value: 0x7f050000
			public static int blueclick = 2131034112;
			
			// aapt resource value: 0x7f050010
			public static int button = 2131034128;
			
			// aapt resource value: 0x7f050011
			public static int buttonsarea = 2131034129;
			
			// aapt resource value: 0x7f05000a
			public static int confirmationborder = 2131034122;
			
			// aapt resource value: 0x7f050021
			public static int disabledText = 2131034145;
			
			// aapt resource value: 0x7f05001e
			public static int fatigue_breach = 2131034142;
			
			// aapt resource value: 0x7f050020
			public static int fatigue_notice = 2131034144;
			
			// aapt resource value: 0x7f05001f
			public static int fatigue_warning = 2131034143;
			
			// aapt resource value: 0x7f050002
			public static int greybutton = 2131034114;
			
			// aapt resource value: 0x7f050004
			public static int greyheadertext = 2131034116;
			
			// aapt resource value: 0x7f050003
			public static int greyspinnertext = 2131034115;
			
			// aapt resource value: 0x7f05000b
			public static int historycolor = 2131034123;
			
			// aapt resource value: 0x7f050009
			public static int itemssearchcolor = 2131034121;
			
			// aapt resource value: 0x7f05000c
			public static int linedivider = 2131034124;
			
			// aapt resource value: 0x7f050014
			public static int listitem = 2131034132;
			
			// aapt resource value: 0x7f050015
			public static int listitemhighlighted = 2131034133;
			
			// aapt resource value: 0x7f05000d
			public static int listviewdivider = 2131034125;
			
			// aapt resource value: 0x7f050008
			public static int navigationitemselected = 2131034120;
			
			// aapt resource value: 0x7f050019
			public static int orange = 2131034137;
			
			// aapt resource value: 0x7f05001b
			public static int red = 2131034139;
			
			// aapt resource value: 0x7f05000f
			public static int statusbarthick = 2131034127;
			
			// aapt resource value: 0x7f05000e
			public static int statusbarthin = 2131034126;
			
			// aapt resource value: 0x7f050017
			public static int text = 2131034135;
			
			// aapt resource value: 0x7f050018
			public static int text2 = 2131034136;
			
			// aapt resource value: 0x7f050016
			public static int textHint = 2131034134;
			
			// aapt resource value: 0x7f05001d
			public static int yellow = 2131034141;
			
			static Color() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Color() {
			}
		}
		
		public class Drawable {
			
			// aapt resource value: 0x7f020000
			public static int actionbar = 2130837504;
			
			// aapt resource value: 0x7f020001
			public static int add = 2130837505;
			
			// aapt resource value: 0x7f020002
			public static int alertMessage = 2130837506;
			
			// aapt resource value: 0x7f020003
			public static int alertWarning = 2130837507;
			
			// aapt resource value: 0x7f020004
			public static int apptitle = 2130837508;
			
			// aapt resource value: 0x7f020005
			public static int arrived_at_destination = 2130837509;
			
			// aapt resource value: 0x7f020006
			public static int arrived_at_job = 2130837510;
			
			// aapt resource value: 0x7f020007
			public static int asset = 2130837511;
			
			// aapt resource value: 0x7f020008
			public static int backgroundChatReceived = 2130837512;
			
			// aapt resource value: 0x7f020009
			public static int backgroundChatSent = 2130837513;
			
			// aapt resource value: 0x7f02000a
			public static int backspace = 2130837514;
			
			// aapt resource value: 0x7f02000b
			public static int barcode = 2130837515;
			
			// aapt resource value: 0x7f02000c
			public static int battery = 2130837516;
			
			// aapt resource value: 0x7f02000d
			public static int bluedot = 2130837517;
			
			// aapt resource value: 0x7f02000e
			public static int breaking = 2130837518;
			
			// aapt resource value: 0x7f02000f
			public static int camera = 2130837519;
			
			// aapt resource value: 0x7f020010
			public static int cancel = 2130837520;
			
			// aapt resource value: 0x7f020011
			public static int cancel_button = 2130837521;
			
			// aapt resource value: 0x7f020012
			public static int change = 2130837522;
			
			// aapt resource value: 0x7f020013
			public static int chatBubbleNotchReceived = 2130837523;
			
			// aapt resource value: 0x7f020014
			public static int chatBubbleNotchSent = 2130837524;
			
			// aapt resource value: 0x7f020015
			public static int clear = 2130837525;
			
			// aapt resource value: 0x7f020016
			public static int completed_job = 2130837526;
			
			// aapt resource value: 0x7f020017
			public static int credential = 2130837527;
			
			// aapt resource value: 0x7f020018
			public static int cross = 2130837528;
			
			// aapt resource value: 0x7f020019
			public static int defect = 2130837529;
			
			// aapt resource value: 0x7f02001a
			public static int delay = 2130837530;
			
			// aapt resource value: 0x7f02001b
			public static int delete = 2130837531;
			
			// aapt resource value: 0x7f02001c
			public static int detail = 2130837532;
			
			// aapt resource value: 0x7f02001d
			public static int dividervert = 2130837533;
			
			// aapt resource value: 0x7f02001e
			public static int document = 2130837534;
			
			// aapt resource value: 0x7f02001f
			public static int documents = 2130837535;
			
			// aapt resource value: 0x7f020020
			public static int double_left_arrow = 2130837536;
			
			// aapt resource value: 0x7f020021
			public static int double_right_arrow = 2130837537;
			
			// aapt resource value: 0x7f020022
			public static int down_arrow = 2130837538;
			
			// aapt resource value: 0x7f020023
			public static int driver_points = 2130837539;
			
			// aapt resource value: 0x7f020024
			public static int edit = 2130837540;
			
			// aapt resource value: 0x7f020025
			public static int editTextBackground = 2130837541;
			
			// aapt resource value: 0x7f020026
			public static int edittextblueonwhite = 2130837542;
			
			// aapt resource value: 0x7f020027
			public static int edittextonwhite = 2130837543;
			
			// aapt resource value: 0x7f020028
			public static int email = 2130837544;
			
			// aapt resource value: 0x7f020029
			public static int engine_data = 2130837545;
			
			// aapt resource value: 0x7f02002a
			public static int fatigue_breaches = 2130837546;
			
			// aapt resource value: 0x7f02002b
			public static int fatigue_futurebreak = 2130837547;
			
			// aapt resource value: 0x7f02002c
			public static int fatigue_hourhistory = 2130837548;
			
			// aapt resource value: 0x7f02002d
			public static int fatigue_retrobreak = 2130837549;
			
			// aapt resource value: 0x7f02002e
			public static int fatigue_summary = 2130837550;
			
			// aapt resource value: 0x7f02002f
			public static int fuel = 2130837551;
			
			// aapt resource value: 0x7f020030
			public static int fuelgraph = 2130837552;
			
			// aapt resource value: 0x7f020031
			public static int full_icons = 2130837553;
			
			// aapt resource value: 0x7f020032
			public static int gprs = 2130837554;
			
			// aapt resource value: 0x7f020033
			public static int gprs0 = 2130837555;
			
			// aapt resource value: 0x7f020034
			public static int gprs1 = 2130837556;
			
			// aapt resource value: 0x7f020035
			public static int gprs2 = 2130837557;
			
			// aapt resource value: 0x7f020036
			public static int gprs3 = 2130837558;
			
			// aapt resource value: 0x7f020037
			public static int gps = 2130837559;
			
			// aapt resource value: 0x7f020038
			public static int gps0 = 2130837560;
			
			// aapt resource value: 0x7f020039
			public static int grey_button = 2130837561;
			
			// aapt resource value: 0x7f02003a
			public static int hangup = 2130837562;
			
			// aapt resource value: 0x7f02003b
			public static int hat = 2130837563;
			
			// aapt resource value: 0x7f02003c
			public static int history = 2130837564;
			
			// aapt resource value: 0x7f02003d
			public static int home = 2130837565;
			
			// aapt resource value: 0x7f02003e
			public static int iap = 2130837566;
			
			// aapt resource value: 0x7f02003f
			public static int ic_ab_back_holo_dark_am = 2130837567;
			
			// aapt resource value: 0x7f020040
			public static int ic_action_download = 2130837568;
			
			// aapt resource value: 0x7f020041
			public static int ic_drawer_dark = 2130837569;
			
			// aapt resource value: 0x7f020042
			public static int ic_drawer_light = 2130837570;
			
			// aapt resource value: 0x7f020043
			public static int incident = 2130837571;
			
			// aapt resource value: 0x7f020044
			public static int inspection = 2130837572;
			
			// aapt resource value: 0x7f020045
			public static int items_selector = 2130837573;
			
			// aapt resource value: 0x7f020046
			public static int job_accepted = 2130837574;
			
			// aapt resource value: 0x7f020047
			public static int job_arrived_at_delivery_location = 2130837575;
			
			// aapt resource value: 0x7f020048
			public static int job_en_route = 2130837576;
			
			// aapt resource value: 0x7f020049
			public static int job_rejected = 2130837577;
			
			// aapt resource value: 0x7f02004a
			public static int job_unloaded = 2130837578;
			
			// aapt resource value: 0x7f02004b
			public static int jobsNew = 2130837579;
			
			// aapt resource value: 0x7f02004c
			public static int key = 2130837580;
			
			// aapt resource value: 0x7f02004d
			public static int key_green = 2130837581;
			
			// aapt resource value: 0x7f02004e
			public static int key_red = 2130837582;
			
			// aapt resource value: 0x7f02004f
			public static int kmh = 2130837583;
			
			// aapt resource value: 0x7f020050
			public static int left_arrow = 2130837584;
			
			// aapt resource value: 0x7f020051
			public static int login = 2130837585;
			
			// aapt resource value: 0x7f020052
			public static int login_button = 2130837586;
			
			// aapt resource value: 0x7f020053
			public static int login_key = 2130837587;
			
			// aapt resource value: 0x7f020054
			public static int loginbox = 2130837588;
			
			// aapt resource value: 0x7f020055
			public static int logintext = 2130837589;
			
			// aapt resource value: 0x7f020056
			public static int mail = 2130837590;
			
			// aapt resource value: 0x7f020057
			public static int map = 2130837591;
			
			// aapt resource value: 0x7f020058
			public static int mass = 2130837592;
			
			// aapt resource value: 0x7f020059
			public static int mass_dog_1_1 = 2130837593;
			
			// aapt resource value: 0x7f02005a
			public static int mass_dog_1_2 = 2130837594;
			
			// aapt resource value: 0x7f02005b
			public static int mass_dog_2_2 = 2130837595;
			
			// aapt resource value: 0x7f02005c
			public static int mass_dog_2_3 = 2130837596;
			
			// aapt resource value: 0x7f02005d
			public static int mass_dog_3_3 = 2130837597;
			
			// aapt resource value: 0x7f02005e
			public static int mass_dog_3_4 = 2130837598;
			
			// aapt resource value: 0x7f02005f
			public static int mass_dolly_1 = 2130837599;
			
			// aapt resource value: 0x7f020060
			public static int mass_dolly_2 = 2130837600;
			
			// aapt resource value: 0x7f020061
			public static int mass_dolly_3 = 2130837601;
			
			// aapt resource value: 0x7f020062
			public static int mass_pig_1 = 2130837602;
			
			// aapt resource value: 0x7f020063
			public static int mass_pig_2 = 2130837603;
			
			// aapt resource value: 0x7f020064
			public static int mass_pig_3 = 2130837604;
			
			// aapt resource value: 0x7f020065
			public static int mass_prime_1_1 = 2130837605;
			
			// aapt resource value: 0x7f020066
			public static int mass_prime_1_1_combined = 2130837606;
			
			// aapt resource value: 0x7f020067
			public static int mass_prime_1_2 = 2130837607;
			
			// aapt resource value: 0x7f020068
			public static int mass_prime_1_2_combined = 2130837608;
			
			// aapt resource value: 0x7f020069
			public static int mass_prime_2_2 = 2130837609;
			
			// aapt resource value: 0x7f02006a
			public static int mass_prime_2_2_combined = 2130837610;
			
			// aapt resource value: 0x7f02006b
			public static int mass_prime_2_3 = 2130837611;
			
			// aapt resource value: 0x7f02006c
			public static int mass_prime_2_3_combined = 2130837612;
			
			// aapt resource value: 0x7f02006d
			public static int mass_rigid_1_1 = 2130837613;
			
			// aapt resource value: 0x7f02006e
			public static int mass_rigid_1_2 = 2130837614;
			
			// aapt resource value: 0x7f02006f
			public static int mass_rigid_1_3 = 2130837615;
			
			// aapt resource value: 0x7f020070
			public static int mass_rigid_2_2 = 2130837616;
			
			// aapt resource value: 0x7f020071
			public static int mass_rigid_2_3 = 2130837617;
			
			// aapt resource value: 0x7f020072
			public static int mass_semi_1 = 2130837618;
			
			// aapt resource value: 0x7f020073
			public static int mass_semi_2 = 2130837619;
			
			// aapt resource value: 0x7f020074
			public static int mass_semi_2_5th_wheel = 2130837620;
			
			// aapt resource value: 0x7f020075
			public static int mass_semi_3 = 2130837621;
			
			// aapt resource value: 0x7f020076
			public static int mass_semi_3_5th_wheel = 2130837622;
			
			// aapt resource value: 0x7f020077
			public static int mass_semi_4 = 2130837623;
			
			// aapt resource value: 0x7f020078
			public static int mass_semi_4_5th_wheel = 2130837624;
			
			// aapt resource value: 0x7f020079
			public static int mass_unknown = 2130837625;
			
			// aapt resource value: 0x7f02007a
			public static int massRed = 2130837626;
			
			// aapt resource value: 0x7f02007b
			public static int message = 2130837627;
			
			// aapt resource value: 0x7f02007c
			public static int message_read = 2130837628;
			
			// aapt resource value: 0x7f02007d
			public static int message_unread = 2130837629;
			
			// aapt resource value: 0x7f02007e
			public static int messageRed = 2130837630;
			
			// aapt resource value: 0x7f02007f
			public static int minus = 2130837631;
			
			// aapt resource value: 0x7f020080
			public static int miss = 2130837632;
			
			// aapt resource value: 0x7f020081
			public static int mph = 2130837633;
			
			// aapt resource value: 0x7f020082
			public static int melbemex_logo = 2130837634;
			
			// aapt resource value: 0x7f020083
			public static int navigationIcon = 2130837635;
			
			// aapt resource value: 0x7f020084
			public static int negative = 2130837636;
			
			// aapt resource value: 0x7f020085
			public static int new_job = 2130837637;
			
			// aapt resource value: 0x7f020086
			public static int NewJobNotification = 2130837638;
			
			// aapt resource value: 0x7f020087
			public static int NewMessageNotifcation = 2130837639;
			
			// aapt resource value: 0x7f020088
			public static int nextarrow = 2130837640;
			
			// aapt resource value: 0x7f020089
			public static int no = 2130837641;
			
			// aapt resource value: 0x7f02008a
			public static int nothing = 2130837642;
			
			// aapt resource value: 0x7f02008b
			public static int ok = 2130837643;
			
			// aapt resource value: 0x7f02008c
			public static int orange_circle = 2130837644;
			
			// aapt resource value: 0x7f02008d
			public static int outlinebackground = 2130837645;
			
			// aapt resource value: 0x7f02008e
			public static int page = 2130837646;
			
			// aapt resource value: 0x7f02008f
			public static int pageroll = 2130837647;
			
			// aapt resource value: 0x7f020090
			public static int pagerollland = 2130837648;
			
			// aapt resource value: 0x7f020091
			public static int pallet = 2130837649;
			
			// aapt resource value: 0x7f020092
			public static int passengerBoard = 2130837650;
			
			// aapt resource value: 0x7f020093
			public static int passengerDisembark = 2130837651;
			
			// aapt resource value: 0x7f020094
			public static int passengerJobSelected = 2130837652;
			
			// aapt resource value: 0x7f020095
			public static int passengerUnknown = 2130837653;
			
			// aapt resource value: 0x7f020096
			public static int pay_slip = 2130837654;
			
			// aapt resource value: 0x7f020097
			public static int phone = 2130837655;
			
			// aapt resource value: 0x7f020098
			public static int phone2 = 2130837656;
			
			// aapt resource value: 0x7f020099
			public static int phonebook = 2130837657;
			
			// aapt resource value: 0x7f02009a
			public static int play = 2130837658;
			
			// aapt resource value: 0x7f02009b
			public static int plus = 2130837659;
			
			// aapt resource value: 0x7f02009c
			public static int poi_farm = 2130837660;
			
			// aapt resource value: 0x7f02009d
			public static int poi_fuelStation = 2130837661;
			
			// aapt resource value: 0x7f02009e
			public static int poi_hazard = 2130837662;
			
			// aapt resource value: 0x7f02009f
			public static int poi_levelCrossing = 2130837663;
			
			// aapt resource value: 0x7f0200a0
			public static int poi_mine = 2130837664;
			
			// aapt resource value: 0x7f0200a1
			public static int poi_restStop = 2130837665;
			
			// aapt resource value: 0x7f0200a2
			public static int pointer = 2130837666;
			
			// aapt resource value: 0x7f0200a3
			public static int presence_away = 2130837667;
			
			// aapt resource value: 0x7f0200a4
			public static int presence_busy = 2130837668;
			
			// aapt resource value: 0x7f0200a5
			public static int presence_invisible = 2130837669;
			
			// aapt resource value: 0x7f0200a6
			public static int presence_offline = 2130837670;
			
			// aapt resource value: 0x7f0200a7
			public static int presence_online = 2130837671;
			
			// aapt resource value: 0x7f0200a8
			public static int prev = 2130837672;
			
			// aapt resource value: 0x7f0200a9
			public static int profile = 2130837673;
			
			// aapt resource value: 0x7f0200aa
			public static int questionEdit = 2130837674;
			
			// aapt resource value: 0x7f0200ab
			public static int read = 2130837675;
			
			// aapt resource value: 0x7f0200ac
			public static int recorder = 2130837676;
			
			// aapt resource value: 0x7f0200ad
			public static int refresh = 2130837677;
			
			// aapt resource value: 0x7f0200ae
			public static int reply = 2130837678;
			
			// aapt resource value: 0x7f0200af
			public static int request_job = 2130837679;
			
			// aapt resource value: 0x7f0200b0
			public static int RestartDevice = 2130837680;
			
			// aapt resource value: 0x7f0200b1
			public static int right_arrow = 2130837681;
			
			// aapt resource value: 0x7f0200b2
			public static int roundedblack = 2130837682;
			
			// aapt resource value: 0x7f0200b3
			public static int rpm = 2130837683;
			
			// aapt resource value: 0x7f0200b4
			public static int rules = 2130837684;
			
			// aapt resource value: 0x7f0200b5
			public static int sat = 2130837685;
			
			// aapt resource value: 0x7f0200b6
			public static int sat_red = 2130837686;
			
			// aapt resource value: 0x7f0200b7
			public static int save = 2130837687;
			
			// aapt resource value: 0x7f0200b8
			public static int scheme = 2130837688;
			
			// aapt resource value: 0x7f0200b9
			public static int search = 2130837689;
			
			// aapt resource value: 0x7f0200ba
			public static int setting = 2130837690;
			
			// aapt resource value: 0x7f0200bb
			public static int signhere = 2130837691;
			
			// aapt resource value: 0x7f0200bc
			public static int sjp = 2130837692;
			
			// aapt resource value: 0x7f0200bd
			public static int sms = 2130837693;
			
			// aapt resource value: 0x7f0200be
			public static int speed_limit_10 = 2130837694;
			
			// aapt resource value: 0x7f0200bf
			public static int speed_limit_100 = 2130837695;
			
			// aapt resource value: 0x7f0200c0
			public static int speed_limit_110 = 2130837696;
			
			// aapt resource value: 0x7f0200c1
			public static int speed_limit_120 = 2130837697;
			
			// aapt resource value: 0x7f0200c2
			public static int speed_limit_130 = 2130837698;
			
			// aapt resource value: 0x7f0200c3
			public static int speed_limit_20 = 2130837699;
			
			// aapt resource value: 0x7f0200c4
			public static int speed_limit_30 = 2130837700;
			
			// aapt resource value: 0x7f0200c5
			public static int speed_limit_40 = 2130837701;
			
			// aapt resource value: 0x7f0200c6
			public static int speed_limit_50 = 2130837702;
			
			// aapt resource value: 0x7f0200c7
			public static int speed_limit_60 = 2130837703;
			
			// aapt resource value: 0x7f0200c8
			public static int speed_limit_70 = 2130837704;
			
			// aapt resource value: 0x7f0200c9
			public static int speed_limit_80 = 2130837705;
			
			// aapt resource value: 0x7f0200ca
			public static int speed_limit_90 = 2130837706;
			
			// aapt resource value: 0x7f0200cb
			public static int speed_limit_circle = 2130837707;
			
			// aapt resource value: 0x7f0200cc
			public static int splashscreen = 2130837708;
			
			// aapt resource value: 0x7f0200cd
			public static int summary = 2130837709;
			
			// aapt resource value: 0x7f0200ce
			public static int tflv_activated_holo_light = 2130837710;
			
			// aapt resource value: 0x7f0200cf
			public static int tflv_default_holo_light = 2130837711;
			
			// aapt resource value: 0x7f0200d0
			public static int tflv_disabled_focused_holo_light = 2130837712;
			
			// aapt resource value: 0x7f0200d1
			public static int tflv_disabled_holo_light = 2130837713;
			
			// aapt resource value: 0x7f0200d2
			public static int tflv_focused_holo_light = 2130837714;
			
			// aapt resource value: 0x7f0200d3
			public static int tflv_ml_activated_holo_light = 2130837715;
			
			// aapt resource value: 0x7f0200d4
			public static int tflv_ml_default_holo_light = 2130837716;
			
			// aapt resource value: 0x7f0200d5
			public static int tflv_ml_disabled_focused_holo_light = 2130837717;
			
			// aapt resource value: 0x7f0200d6
			public static int tflv_ml_disabled_holo_light = 2130837718;
			
			// aapt resource value: 0x7f0200d7
			public static int tflv_ml_focused_holo_light = 2130837719;
			
			// aapt resource value: 0x7f0200d8
			public static int thermo = 2130837720;
			
			// aapt resource value: 0x7f0200d9
			public static int thermoF = 2130837721;
			
			// aapt resource value: 0x7f0200da
			public static int Tick = 2130837722;
			
			// aapt resource value: 0x7f0200db
			public static int tick1 = 2130837723;
			
			// aapt resource value: 0x7f0200dc
			public static int trailer = 2130837724;
			
			// aapt resource value: 0x7f0200dd
			public static int truck = 2130837725;
			
			// aapt resource value: 0x7f0200de
			public static int trucker_app_icons = 2130837726;
			
			// aapt resource value: 0x7f0200df
			public static int up_arrow = 2130837727;
			
			// aapt resource value: 0x7f0200e0
			public static int vehicle_usage = 2130837728;
			
			// aapt resource value: 0x7f0200e1
			public static int volume = 2130837729;
			
			// aapt resource value: 0x7f0200e2
			public static int wifi = 2130837730;
			
			// aapt resource value: 0x7f0200e3
			public static int wifi0 = 2130837731;
			
			// aapt resource value: 0x7f0200e4
			public static int wifi1 = 2130837732;
			
			// aapt resource value: 0x7f0200e5
			public static int wifi2 = 2130837733;
			
			// aapt resource value: 0x7f0200e6
			public static int wifi3 = 2130837734;
			
			// aapt resource value: 0x7f0200e7
			public static int yes = 2130837735;
			
			static Drawable() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public class Id {
			
			// aapt resource value: 0x7f0a01fe
			public static int CurrencyLabel = 2131362302;
			
			// aapt resource value: 0x7f0a009f
			public static int DatePicker = 2131361951;
			
			// aapt resource value: 0x7f0a009e
			public static int DateTimePicker = 2131361950;
			
			// aapt resource value: 0x7f0a01fa
			public static int DistanceLabel = 2131362298;
			
			// aapt resource value: 0x7f0a0198
			public static int PalletItemButton = 2131362200;
			
			// aapt resource value: 0x7f0a019b
			public static int PalletOrder = 2131362203;
			
			// aapt resource value: 0x7f0a019c
			public static int PalletOrderDetailsTable = 2131362204;
			
			// aapt resource value: 0x7f0a01e1
			public static int RejectPalletOrder = 2131362273;
			
			// aapt resource value: 0x7f0a01e2
			public static int RejectPalletOrderButton = 2131362274;
			
			// aapt resource value: 0x7f0a01e3
			public static int RejectPalletOrderDetailsTable = 2131362275;
			
			// aapt resource value: 0x7f0a0245
			public static int Sperator = 2131362373;
			
			// aapt resource value: 0x7f0a00a0
			public static int TimePicker = 2131361952;
			
			// aapt resource value: 0x7f0a0208
			public static int TimeZoneLabel = 2131362312;
			
			// aapt resource value: 0x7f0a0251
			public static int TreeviewListItemFrame = 2131362385;
			
			// aapt resource value: 0x7f0a0250
			public static int TreeviewListItemHeader = 2131362384;
			
			// aapt resource value: 0x7f0a0069
			public static int TvTicketType = 2131361897;
			
			// aapt resource value: 0x7f0a0036
			public static int aboutAlarmCount = 2131361846;
			
			// aapt resource value: 0x7f0a0004
			public static int aboutAndroidVersion = 2131361796;
			
			// aapt resource value: 0x7f0a0009
			public static int aboutCPLDVersion = 2131361801;
			
			// aapt resource value: 0x7f0a000f
			public static int aboutConfig = 2131361807;
			
			// aapt resource value: 0x7f0a000c
			public static int aboutCopyright = 2131361804;
			
			// aapt resource value: 0x7f0a0037
			public static int aboutCurrentAlarm = 2131361847;
			
			// aapt resource value: 0x7f0a000d
			public static int aboutDeviceID = 2131361805;
			
			// aapt resource value: 0x7f0a0003
			public static int aboutFirmwareVersion = 2131361795;
			
			// aapt resource value: 0x7f0a0012
			public static int aboutFleetId = 2131361810;
			
			// aapt resource value: 0x7f0a002d
			public static int aboutGPRSActive = 2131361837;
			
			// aapt resource value: 0x7f0a0039
			public static int aboutGPSAntenna = 2131361849;
			
			// aapt resource value: 0x7f0a003b
			public static int aboutGPSFix = 2131361851;
			
			// aapt resource value: 0x7f0a003d
			public static int aboutGPSFixTime = 2131361853;
			
			// aapt resource value: 0x7f0a003c
			public static int aboutGPSSatelliteCount = 2131361852;
			
			// aapt resource value: 0x7f0a003a
			public static int aboutGpsUpdateRate = 2131361850;
			
			// aapt resource value: 0x7f0a0007
			public static int aboutHardwareVersion = 2131361799;
			
			// aapt resource value: 0x7f0a0035
			public static int aboutIAPQueueSize = 2131361845;
			
			// aapt resource value: 0x7f0a0006
			public static int aboutIAPVersion = 2131361798;
			
			// aapt resource value: 0x7f0a002f
			public static int aboutIMEI = 2131361839;
			
			// aapt resource value: 0x7f0a0005
			public static int aboutIMSVersion = 2131361797;
			
			// aapt resource value: 0x7f0a001d
			public static int aboutIdpPacketCount = 2131361821;
			
			// aapt resource value: 0x7f0a001e
			public static int aboutIdpPacketReceived = 2131361822;
			
			// aapt resource value: 0x7f0a001f
			public static int aboutIdpPacketSent = 2131361823;
			
			// aapt resource value: 0x7f0a0031
			public static int aboutIgnition = 2131361841;
			
			// aapt resource value: 0x7f0a0040
			public static int aboutInput1 = 2131361856;
			
			// aapt resource value: 0x7f0a0041
			public static int aboutInput2 = 2131361857;
			
			// aapt resource value: 0x7f0a0042
			public static int aboutInput3 = 2131361858;
			
			// aapt resource value: 0x7f0a0043
			public static int aboutInput4 = 2131361859;
			
			// aapt resource value: 0x7f0a0034
			public static int aboutInternalBattery = 2131361844;
			
			// aapt resource value: 0x7f0a0019
			public static int aboutIridiumQueue = 2131361817;
			
			// aapt resource value: 0x7f0a0016
			public static int aboutKeepAlive = 2131361814;
			
			// aapt resource value: 0x7f0a0023
			public static int aboutListenerAddress = 2131361827;
			
			// aapt resource value: 0x7f0a0025
			public static int aboutM16AckReceived = 2131361829;
			
			// aapt resource value: 0x7f0a0029
			public static int aboutM16KeepAlive = 2131361833;
			
			// aapt resource value: 0x7f0a0026
			public static int aboutM16PacketReceived = 2131361830;
			
			// aapt resource value: 0x7f0a0027
			public static int aboutM16PacketReceivedType = 2131361831;
			
			// aapt resource value: 0x7f0a0024
			public static int aboutM16PacketSent = 2131361828;
			
			// aapt resource value: 0x7f0a0028
			public static int aboutM16QueueSize = 2131361832;
			
			// aapt resource value: 0x7f0a0015
			public static int aboutMccAddress = 2131361813;
			
			// aapt resource value: 0x7f0a0017
			public static int aboutMessageQueue = 2131361815;
			
			// aapt resource value: 0x7f0a0008
			public static int aboutModemVersion = 2131361800;
			
			// aapt resource value: 0x7f0a0032
			public static int aboutMotionState = 2131361842;
			
			// aapt resource value: 0x7f0a0020
			public static int aboutNECPacketReceived = 2131361824;
			
			// aapt resource value: 0x7f0a0021
			public static int aboutNECPacketSent = 2131361825;
			
			// aapt resource value: 0x7f0a002c
			public static int aboutNetwork = 2131361836;
			
			// aapt resource value: 0x7f0a000a
			public static int aboutObm = 2131361802;
			
			// aapt resource value: 0x7f0a001b
			public static int aboutPacketAck = 2131361819;
			
			// aapt resource value: 0x7f0a001c
			public static int aboutPacketReceived = 2131361820;
			
			// aapt resource value: 0x7f0a001a
			public static int aboutPacketSent = 2131361818;
			
			// aapt resource value: 0x7f0a0030
			public static int aboutPerformanceLogging = 2131361840;
			
			// aapt resource value: 0x7f0a002e
			public static int aboutPhoneState = 2131361838;
			
			// aapt resource value: 0x7f0a000e
			public static int aboutProfileName = 2131361806;
			
			// aapt resource value: 0x7f0a000b
			public static int aboutReleaseDate = 2131361803;
			
			// aapt resource value: 0x7f0a0018
			public static int aboutSatMessageQueue = 2131361816;
			
			// aapt resource value: 0x7f0a0047
			public static int aboutSatelliteIMEI = 2131361863;
			
			// aapt resource value: 0x7f0a0051
			public static int aboutSatelliteMCCRxdActive = 2131361873;
			
			// aapt resource value: 0x7f0a0050
			public static int aboutSatelliteMCCTxdActive = 2131361872;
			
			// aapt resource value: 0x7f0a0049
			public static int aboutSatelliteMOFlags = 2131361865;
			
			// aapt resource value: 0x7f0a004a
			public static int aboutSatelliteMOMSN = 2131361866;
			
			// aapt resource value: 0x7f0a0048
			public static int aboutSatelliteMOStatus = 2131361864;
			
			// aapt resource value: 0x7f0a004c
			public static int aboutSatelliteMTFlags = 2131361868;
			
			// aapt resource value: 0x7f0a004e
			public static int aboutSatelliteMTLength = 2131361870;
			
			// aapt resource value: 0x7f0a004d
			public static int aboutSatelliteMTMSN = 2131361869;
			
			// aapt resource value: 0x7f0a004f
			public static int aboutSatelliteMTQueued = 2131361871;
			
			// aapt resource value: 0x7f0a004b
			public static int aboutSatelliteMTStatus = 2131361867;
			
			// aapt resource value: 0x7f0a0044
			public static int aboutSatelliteModemPresent = 2131361860;
			
			// aapt resource value: 0x7f0a0046
			public static int aboutSatelliteSignalStrength = 2131361862;
			
			// aapt resource value: 0x7f0a0045
			public static int aboutSatelliteState = 2131361861;
			
			// aapt resource value: 0x7f0a0011
			public static int aboutSerialNumber = 2131361809;
			
			// aapt resource value: 0x7f0a002b
			public static int aboutSignalStrength = 2131361835;
			
			// aapt resource value: 0x7f0a0033
			public static int aboutSimCard = 2131361843;
			
			// aapt resource value: 0x7f0a002a
			public static int aboutSimCardSlot = 2131361834;
			
			// aapt resource value: 0x7f0a0038
			public static int aboutStatus = 2131361848;
			
			// aapt resource value: 0x7f0a0022
			public static int aboutTrackingRate = 2131361826;
			
			// aapt resource value: 0x7f0a003f
			public static int aboutTrailerHistory = 2131361855;
			
			// aapt resource value: 0x7f0a003e
			public static int aboutTrailers = 2131361854;
			
			// aapt resource value: 0x7f0a0013
			public static int aboutVehicleId = 2131361811;
			
			// aapt resource value: 0x7f0a0014
			public static int aboutVehicleName = 2131361812;
			
			// aapt resource value: 0x7f0a0002
			public static int aboutVersion = 2131361794;
			
			// aapt resource value: 0x7f0a0010
			public static int aboutWifi = 2131361808;
			
			// aapt resource value: 0x7f0a01ee
			public static int alertVolumeLabel = 2131362286;
			
			// aapt resource value: 0x7f0a01ef
			public static int alertVolumeSeekBar = 2131362287;
			
			// aapt resource value: 0x7f0a0143
			public static int assetItemLayout = 2131362115;
			
			// aapt resource value: 0x7f0a01f5
			public static int brightnessLabel = 2131362293;
			
			// aapt resource value: 0x7f0a01f8
			public static int brightnessSeekBar = 2131362296;
			
			// aapt resource value: 0x7f0a0192
			public static int btn0 = 2131362194;
			
			// aapt resource value: 0x7f0a0188
			public static int btn1 = 2131362184;
			
			// aapt resource value: 0x7f0a0189
			public static int btn2 = 2131362185;
			
			// aapt resource value: 0x7f0a018a
			public static int btn3 = 2131362186;
			
			// aapt resource value: 0x7f0a018b
			public static int btn4 = 2131362187;
			
			// aapt resource value: 0x7f0a018c
			public static int btn5 = 2131362188;
			
			// aapt resource value: 0x7f0a018d
			public static int btn6 = 2131362189;
			
			// aapt resource value: 0x7f0a018e
			public static int btn7 = 2131362190;
			
			// aapt resource value: 0x7f0a018f
			public static int btn8 = 2131362191;
			
			// aapt resource value: 0x7f0a0190
			public static int btn9 = 2131362192;
			
			// aapt resource value: 0x7f0a0105
			public static int btnDeclareBreak = 2131362053;
			
			// aapt resource value: 0x7f0a0106
			public static int btnDeclareWork = 2131362054;
			
			// aapt resource value: 0x7f0a0191
			public static int btnDot = 2131362193;
			
			// aapt resource value: 0x7f0a00fb
			public static int btnEnd = 2131362043;
			
			// aapt resource value: 0x7f0a025d
			public static int btnFinish = 2131362397;
			
			// aapt resource value: 0x7f0a00f2
			public static int btnHourDown = 2131362034;
			
			// aapt resource value: 0x7f0a00f8
			public static int btnHourUp = 2131362040;
			
			// aapt resource value: 0x7f0a00f3
			public static int btnMinuteDown = 2131362035;
			
			// aapt resource value: 0x7f0a00f7
			public static int btnMinuteUp = 2131362039;
			
			// aapt resource value: 0x7f0a006c
			public static int btnQuantityDown = 2131361900;
			
			// aapt resource value: 0x7f0a006e
			public static int btnQuantityUp = 2131361902;
			
			// aapt resource value: 0x7f0a0209
			public static int btnSetTimeZone = 2131362313;
			
			// aapt resource value: 0x7f0a00fa
			public static int btnStart = 2131362042;
			
			// aapt resource value: 0x7f0a023d
			public static int buttonsLayout = 2131362365;
			
			// aapt resource value: 0x7f0a01f9
			public static int cbAutoBrightness = 2131362297;
			
			// aapt resource value: 0x7f0a017a
			public static int combinationEditText = 2131362170;
			
			// aapt resource value: 0x7f0a0179
			public static int combinationTextView = 2131362169;
			
			// aapt resource value: 0x7f0a0075
			public static int completedPalletQuestionContent = 2131361909;
			
			// aapt resource value: 0x7f0a0082
			public static int containerJobDetailsTable = 2131361922;
			
			// aapt resource value: 0x7f0a0081
			public static int containerJobdetailsMenuAnchor = 2131361921;
			
			// aapt resource value: 0x7f0a0084
			public static int containerRequestJobDetailsTable = 2131361924;
			
			// aapt resource value: 0x7f0a0262
			public static int contentFrame = 2131362402;
			
			// aapt resource value: 0x7f0a0161
			public static int content_frame = 2131362145;
			
			// aapt resource value: 0x7f0a016b
			public static int declarationTime = 2131362155;
			
			// aapt resource value: 0x7f0a01f0
			public static int defaultPhoneVolumeLabel = 2131362288;
			
			// aapt resource value: 0x7f0a01f1
			public static int defaultPhoneVolumeSeekBar = 2131362289;
			
			// aapt resource value: 0x7f0a01c5
			public static int delete = 2131362245;
			
			// aapt resource value: 0x7f0a00aa
			public static int deliveryItemActual = 2131361962;
			
			// aapt resource value: 0x7f0a00a9
			public static int deliveryItemNotes = 2131361961;
			
			// aapt resource value: 0x7f0a00a8
			public static int deliveryItemRef = 2131361960;
			
			// aapt resource value: 0x7f0a00a7
			public static int deliveryItemTitle = 2131361959;
			
			// aapt resource value: 0x7f0a0140
			public static int detailsLegItemButton = 2131362112;
			
			// aapt resource value: 0x7f0a0124
			public static int detailsTable = 2131362084;
			
			// aapt resource value: 0x7f0a0158
			public static int dialogLayout = 2131362136;
			
			// aapt resource value: 0x7f0a0159
			public static int dialogTitle = 2131362137;
			
			// aapt resource value: 0x7f0a012b
			public static int etInput = 2131362091;
			
			// aapt resource value: 0x7f0a017f
			public static int etMessage = 2131362175;
			
			// aapt resource value: 0x7f0a01a4
			public static int etSearch = 2131362212;
			
			// aapt resource value: 0x7f0a020d
			public static int etTo = 2131362317;
			
			// aapt resource value: 0x7f0a0162
			public static int frmButtons = 2131362146;
			
			// aapt resource value: 0x7f0a0087
			public static int frmFuelUsage = 2131361927;
			
			// aapt resource value: 0x7f0a0111
			public static int frmKeys = 2131362065;
			
			// aapt resource value: 0x7f0a01b5
			public static int frmQuestions = 2131362229;
			
			// aapt resource value: 0x7f0a0163
			public static int frmStatusBar = 2131362147;
			
			// aapt resource value: 0x7f0a0252
			public static int headerLayout = 2131362386;
			
			// aapt resource value: 0x7f0a00ba
			public static int horizontalScrollView = 2131361978;
			
			// aapt resource value: 0x7f0a0171
			public static int horizontalScrollView1 = 2131362161;
			
			// aapt resource value: 0x7f0a0127
			public static int icon = 2131362087;
			
			// aapt resource value: 0x7f0a00b9
			public static int iconDelete = 2131361977;
			
			// aapt resource value: 0x7f0a01e5
			public static int iconDown = 2131362277;
			
			// aapt resource value: 0x7f0a00b8
			public static int iconEdit = 2131361976;
			
			// aapt resource value: 0x7f0a01e4
			public static int iconUp = 2131362276;
			
			// aapt resource value: 0x7f0a01c3
			public static int imageView = 2131362243;
			
			// aapt resource value: 0x7f0a01d3
			public static int imageView2 = 2131362259;
			
			// aapt resource value: 0x7f0a0107
			public static int imgSent = 2131362055;
			
			// aapt resource value: 0x7f0a0233
			public static int incLayout0 = 2131362355;
			
			// aapt resource value: 0x7f0a0234
			public static int incLayout1 = 2131362356;
			
			// aapt resource value: 0x7f0a0235
			public static int incLayout2 = 2131362357;
			
			// aapt resource value: 0x7f0a0236
			public static int incLayout3 = 2131362358;
			
			// aapt resource value: 0x7f0a0237
			public static int incLayout4 = 2131362359;
			
			// aapt resource value: 0x7f0a0238
			public static int incLayout5 = 2131362360;
			
			// aapt resource value: 0x7f0a0239
			public static int incLayout6 = 2131362361;
			
			// aapt resource value: 0x7f0a023a
			public static int incLayout7 = 2131362362;
			
			// aapt resource value: 0x7f0a0136
			public static int inspectionItemDefectLayout = 2131362102;
			
			// aapt resource value: 0x7f0a012c
			public static int inspectionItemLayout = 2131362092;
			
			// aapt resource value: 0x7f0a005b
			public static int ivActionBarMiddle = 2131361883;
			
			// aapt resource value: 0x7f0a005c
			public static int ivActionBarRight = 2131361884;
			
			// aapt resource value: 0x7f0a013b
			public static int ivAdd = 2131362107;
			
			// aapt resource value: 0x7f0a0060
			public static int ivAlert = 2131361888;
			
			// aapt resource value: 0x7f0a0065
			public static int ivAlertBottom = 2131361893;
			
			// aapt resource value: 0x7f0a0257
			public static int ivAssociateion = 2131362391;
			
			// aapt resource value: 0x7f0a01a1
			public static int ivBoard = 2131362209;
			
			// aapt resource value: 0x7f0a00e2
			public static int ivBreachSpeedLimit = 2131362018;
			
			// aapt resource value: 0x7f0a005e
			public static int ivButton = 2131361886;
			
			// aapt resource value: 0x7f0a0186
			public static int ivCall = 2131362182;
			
			// aapt resource value: 0x7f0a020f
			public static int ivClear = 2131362319;
			
			// aapt resource value: 0x7f0a01a0
			public static int ivComplete = 2131362208;
			
			// aapt resource value: 0x7f0a0231
			public static int ivCount = 2131362353;
			
			// aapt resource value: 0x7f0a0258
			public static int ivDefectQuestions = 2131362392;
			
			// aapt resource value: 0x7f0a0070
			public static int ivDelete = 2131361904;
			
			// aapt resource value: 0x7f0a00ab
			public static int ivEdit = 2131361963;
			
			// aapt resource value: 0x7f0a021e
			public static int ivGprs = 2131362334;
			
			// aapt resource value: 0x7f0a0221
			public static int ivGps = 2131362337;
			
			// aapt resource value: 0x7f0a0229
			public static int ivHome = 2131362345;
			
			// aapt resource value: 0x7f0a0222
			public static int ivIgnition = 2131362338;
			
			// aapt resource value: 0x7f0a0255
			public static int ivIncidentQuestions = 2131362389;
			
			// aapt resource value: 0x7f0a0148
			public static int ivInspect = 2131362120;
			
			// aapt resource value: 0x7f0a00d9
			public static int ivKmh = 2131362009;
			
			// aapt resource value: 0x7f0a00e6
			public static int ivLeftArrow = 2131362022;
			
			// aapt resource value: 0x7f0a007a
			public static int ivLeftButton = 2131361914;
			
			// aapt resource value: 0x7f0a0227
			public static int ivLogin = 2131362343;
			
			// aapt resource value: 0x7f0a00a3
			public static int ivLogo = 2131361955;
			
			// aapt resource value: 0x7f0a0130
			public static int ivNA = 2131362096;
			
			// aapt resource value: 0x7f0a01a3
			public static int ivNext = 2131362211;
			
			// aapt resource value: 0x7f0a0135
			public static int ivNo = 2131362101;
			
			// aapt resource value: 0x7f0a0181
			public static int ivNotch = 2131362177;
			
			// aapt resource value: 0x7f0a01cf
			public static int ivPhoto = 2131362255;
			
			// aapt resource value: 0x7f0a00e4
			public static int ivRightArrow = 2131362020;
			
			// aapt resource value: 0x7f0a007e
			public static int ivRightButton = 2131361918;
			
			// aapt resource value: 0x7f0a0225
			public static int ivSat = 2131362341;
			
			// aapt resource value: 0x7f0a021a
			public static int ivSpeedLimit = 2131362330;
			
			// aapt resource value: 0x7f0a0261
			public static int ivSpinner = 2131362401;
			
			// aapt resource value: 0x7f0a00c7
			public static int ivThermo = 2131361991;
			
			// aapt resource value: 0x7f0a021d
			public static int ivWiFi = 2131362333;
			
			// aapt resource value: 0x7f0a0133
			public static int ivYes = 2131362099;
			
			// aapt resource value: 0x7f0a013d
			public static int jobIcon = 2131362109;
			
			// aapt resource value: 0x7f0a013f
			public static int jobListItemDetails = 2131362111;
			
			// aapt resource value: 0x7f0a013e
			public static int jobListItemTitle = 2131362110;
			
			// aapt resource value: 0x7f0a0141
			public static int jobsListView = 2131362113;
			
			// aapt resource value: 0x7f0a0071
			public static int laButton = 2131361905;
			
			// aapt resource value: 0x7f0a0001
			public static int layAbout = 2131361793;
			
			// aapt resource value: 0x7f0a0061
			public static int layAlert = 2131361889;
			
			// aapt resource value: 0x7f0a0063
			public static int layAlertSupp = 2131361891;
			
			// aapt resource value: 0x7f0a01da
			public static int layAnswer = 2131362266;
			
			// aapt resource value: 0x7f0a0242
			public static int layArrowPort = 2131362370;
			
			// aapt resource value: 0x7f0a0193
			public static int layBack = 2131362195;
			
			// aapt resource value: 0x7f0a009b
			public static int layBreach = 2131361947;
			
			// aapt resource value: 0x7f0a01f7
			public static int layBrightness = 2131362295;
			
			// aapt resource value: 0x7f0a01f4
			public static int layBrightnessLabel = 2131362292;
			
			// aapt resource value: 0x7f0a005d
			public static int layButton = 2131361885;
			
			// aapt resource value: 0x7f0a01d0
			public static int layButtonImage = 2131362256;
			
			// aapt resource value: 0x7f0a0066
			public static int layButtons = 2131361894;
			
			// aapt resource value: 0x7f0a0244
			public static int layButtonsPort = 2131362372;
			
			// aapt resource value: 0x7f0a015d
			public static int layCancelButton = 2131362141;
			
			// aapt resource value: 0x7f0a021b
			public static int layClock = 2131362331;
			
			// aapt resource value: 0x7f0a0067
			public static int layContents = 2131361895;
			
			// aapt resource value: 0x7f0a0086
			public static int layCreateNewJob = 2131361926;
			
			// aapt resource value: 0x7f0a00ad
			public static int layDPDashTop = 2131361965;
			
			// aapt resource value: 0x7f0a0241
			public static int layDashboardPort = 2131362369;
			
			// aapt resource value: 0x7f0a0212
			public static int layDate = 2131362322;
			
			// aapt resource value: 0x7f0a0123
			public static int layDetails = 2131362083;
			
			// aapt resource value: 0x7f0a0210
			public static int layFrom = 2131362320;
			
			// aapt resource value: 0x7f0a009a
			public static int layFuel = 2131361946;
			
			// aapt resource value: 0x7f0a011b
			public static int layFuelGraph = 2131362075;
			
			// aapt resource value: 0x7f0a011a
			public static int layFuelGraphContainer = 2131362074;
			
			// aapt resource value: 0x7f0a0112
			public static int layFuelTop = 2131362066;
			
			// aapt resource value: 0x7f0a021f
			public static int layGps = 2131362335;
			
			// aapt resource value: 0x7f0a0156
			public static int layHeader = 2131362134;
			
			// aapt resource value: 0x7f0a0228
			public static int layHome = 2131362344;
			
			// aapt resource value: 0x7f0a0083
			public static int layInfo = 2131361923;
			
			// aapt resource value: 0x7f0a0147
			public static int layInspect = 2131362119;
			
			// aapt resource value: 0x7f0a0185
			public static int layItem = 2131362181;
			
			// aapt resource value: 0x7f0a0215
			public static int layJob = 2131362325;
			
			// aapt resource value: 0x7f0a0216
			public static int layJobCount = 2131362326;
			
			// aapt resource value: 0x7f0a0187
			public static int layKeys = 2131362183;
			
			// aapt resource value: 0x7f0a00bb
			public static int layLeft = 2131361979;
			
			// aapt resource value: 0x7f0a0079
			public static int layLeftButton = 2131361913;
			
			// aapt resource value: 0x7f0a014a
			public static int layLegDetails = 2131362122;
			
			// aapt resource value: 0x7f0a00a2
			public static int layList = 2131361954;
			
			// aapt resource value: 0x7f0a0068
			public static int layListItem = 2131361896;
			
			// aapt resource value: 0x7f0a0226
			public static int layLogin = 2131362342;
			
			// aapt resource value: 0x7f0a017c
			public static int layMessage = 2131362172;
			
			// aapt resource value: 0x7f0a0218
			public static int layMessageCount = 2131362328;
			
			// aapt resource value: 0x7f0a0085
			public static int layMessageTop = 2131361925;
			
			// aapt resource value: 0x7f0a0182
			public static int layMessages = 2131362178;
			
			// aapt resource value: 0x7f0a01ca
			public static int layMinus = 2131362250;
			
			// aapt resource value: 0x7f0a01c9
			public static int layMinusHour = 2131362249;
			
			// aapt resource value: 0x7f0a012f
			public static int layNA = 2131362095;
			
			// aapt resource value: 0x7f0a0134
			public static int layNo = 2131362100;
			
			// aapt resource value: 0x7f0a0099
			public static int layNotifications = 2131361945;
			
			// aapt resource value: 0x7f0a009d
			public static int layNotify = 2131361949;
			
			// aapt resource value: 0x7f0a01b3
			public static int layNumber0 = 2131362227;
			
			// aapt resource value: 0x7f0a01a9
			public static int layNumber1 = 2131362217;
			
			// aapt resource value: 0x7f0a01aa
			public static int layNumber2 = 2131362218;
			
			// aapt resource value: 0x7f0a01ab
			public static int layNumber3 = 2131362219;
			
			// aapt resource value: 0x7f0a01ac
			public static int layNumber4 = 2131362220;
			
			// aapt resource value: 0x7f0a01ad
			public static int layNumber5 = 2131362221;
			
			// aapt resource value: 0x7f0a01ae
			public static int layNumber6 = 2131362222;
			
			// aapt resource value: 0x7f0a01af
			public static int layNumber7 = 2131362223;
			
			// aapt resource value: 0x7f0a01b0
			public static int layNumber8 = 2131362224;
			
			// aapt resource value: 0x7f0a01b1
			public static int layNumber9 = 2131362225;
			
			// aapt resource value: 0x7f0a01b4
			public static int layNumberHash = 2131362228;
			
			// aapt resource value: 0x7f0a01b2
			public static int layNumberStar = 2131362226;
			
			// aapt resource value: 0x7f0a015e
			public static int layOkButton = 2131362142;
			
			// aapt resource value: 0x7f0a01d2
			public static int layPhotoDelete = 2131362258;
			
			// aapt resource value: 0x7f0a01d1
			public static int layPhotoDelete2 = 2131362257;
			
			// aapt resource value: 0x7f0a01cb
			public static int layPlus = 2131362251;
			
			// aapt resource value: 0x7f0a01cc
			public static int layPlusHour = 2131362252;
			
			// aapt resource value: 0x7f0a0074
			public static int layReject = 2131361908;
			
			// aapt resource value: 0x7f0a01df
			public static int layRejectedPallet = 2131362271;
			
			// aapt resource value: 0x7f0a00e5
			public static int layRight = 2131362021;
			
			// aapt resource value: 0x7f0a007d
			public static int layRightButton = 2131361917;
			
			// aapt resource value: 0x7f0a00bf
			public static int layRpmPointer = 2131361983;
			
			// aapt resource value: 0x7f0a0223
			public static int laySat = 2131362339;
			
			// aapt resource value: 0x7f0a0073
			public static int layScrollButtons = 2131361907;
			
			// aapt resource value: 0x7f0a01e6
			public static int laySettings = 2131362278;
			
			// aapt resource value: 0x7f0a009c
			public static int laySpeed = 2131361948;
			
			// aapt resource value: 0x7f0a0214
			public static int layStatusBar = 2131362324;
			
			// aapt resource value: 0x7f0a022b
			public static int layStopWork = 2131362347;
			
			// aapt resource value: 0x7f0a00c9
			public static int layTempEng = 2131361993;
			
			// aapt resource value: 0x7f0a00c8
			public static int layTempOil = 2131361992;
			
			// aapt resource value: 0x7f0a020c
			public static int layTo = 2131362316;
			
			// aapt resource value: 0x7f0a0052
			public static int layTop = 2131361874;
			
			// aapt resource value: 0x7f0a00da
			public static int layTopSpeedPointer = 2131362010;
			
			// aapt resource value: 0x7f0a0260
			public static int layVehicleUsage = 2131362400;
			
			// aapt resource value: 0x7f0a025e
			public static int layVehicleUsageStart = 2131362398;
			
			// aapt resource value: 0x7f0a025a
			public static int layVehicleUsageStarted = 2131362394;
			
			// aapt resource value: 0x7f0a0132
			public static int layYes = 2131362098;
			
			// aapt resource value: 0x7f0a023c
			public static int leftArrow = 2131362364;
			
			// aapt resource value: 0x7f0a023b
			public static int leftArrowSpace = 2131362363;
			
			// aapt resource value: 0x7f0a014d
			public static int legDetailsPhotoTable = 2131362125;
			
			// aapt resource value: 0x7f0a014c
			public static int legDetailsQuestionContent = 2131362124;
			
			// aapt resource value: 0x7f0a014b
			public static int legDetailsTable = 2131362123;
			
			// aapt resource value: 0x7f0a014e
			public static int legIcon = 2131362126;
			
			// aapt resource value: 0x7f0a0150
			public static int legListItemAddress = 2131362128;
			
			// aapt resource value: 0x7f0a0151
			public static int legListItemTime = 2131362129;
			
			// aapt resource value: 0x7f0a014f
			public static int legListItemTitle = 2131362127;
			
			// aapt resource value: 0x7f0a0153
			public static int legOutOfSequenceQuestionContent = 2131362131;
			
			// aapt resource value: 0x7f0a0155
			public static int legsJobTitle = 2131362133;
			
			// aapt resource value: 0x7f0a0154
			public static int legsListView = 2131362132;
			
			// aapt resource value: 0x7f0a0104
			public static int linearLayout1 = 2131362052;
			
			// aapt resource value: 0x7f0a00f4
			public static int linearLayout2 = 2131362036;
			
			// aapt resource value: 0x7f0a00f9
			public static int linearLayout3 = 2131362041;
			
			// aapt resource value: 0x7f0a00a6
			public static int listItemDetails = 2131361958;
			
			// aapt resource value: 0x7f0a00a5
			public static int listItemTitle = 2131361957;
			
			// aapt resource value: 0x7f0a0077
			public static int listView = 2131361911;
			
			// aapt resource value: 0x7f0a0174
			public static int llMassScheme = 2131362164;
			
			// aapt resource value: 0x7f0a015a
			public static int loginCurrentProfile = 2131362138;
			
			// aapt resource value: 0x7f0a0144
			public static int lvAssetName = 2131362116;
			
			// aapt resource value: 0x7f0a013a
			public static int lvDefect = 2131362106;
			
			// aapt resource value: 0x7f0a0137
			public static int lvDefectDesc = 2131362103;
			
			// aapt resource value: 0x7f0a0138
			public static int lvDefectHeader = 2131362104;
			
			// aapt resource value: 0x7f0a012d
			public static int lvDefectType = 2131362093;
			
			// aapt resource value: 0x7f0a0157
			public static int lvList = 2131362135;
			
			// aapt resource value: 0x7f0a0184
			public static int lvMissedCalls = 2131362180;
			
			// aapt resource value: 0x7f0a019e
			public static int lvPassengerDetails = 2131362206;
			
			// aapt resource value: 0x7f0a01a6
			public static int lvPhoneBook = 2131362214;
			
			// aapt resource value: 0x7f0a01be
			public static int lvProfileCredentials = 2131362238;
			
			// aapt resource value: 0x7f0a020b
			public static int lvSmses = 2131362315;
			
			// aapt resource value: 0x7f0a024f
			public static int lvTrackableAssets = 2131362383;
			
			// aapt resource value: 0x7f0a016f
			public static int massHistoryListView = 2131362159;
			
			// aapt resource value: 0x7f0a0167
			public static int massVehicleSectionFrontAxleMass = 2131362151;
			
			// aapt resource value: 0x7f0a0166
			public static int massVehicleSectionFrontAxleMax = 2131362150;
			
			// aapt resource value: 0x7f0a0164
			public static int massVehicleSectionImage = 2131362148;
			
			// aapt resource value: 0x7f0a0165
			public static int massVehicleSectionLinearLayoutFrontAxle = 2131362149;
			
			// aapt resource value: 0x7f0a0168
			public static int massVehicleSectionLinearLayoutRearAxle = 2131362152;
			
			// aapt resource value: 0x7f0a016a
			public static int massVehicleSectionRearAxleMass = 2131362154;
			
			// aapt resource value: 0x7f0a0169
			public static int massVehicleSectionRearAxleMax = 2131362153;
			
			// aapt resource value: 0x7f0a0172
			public static int maxMass2 = 2131362162;
			
			// aapt resource value: 0x7f0a0263
			public static int menuAboutLoggedIn = 2131362403;
			
			// aapt resource value: 0x7f0a0265
			public static int menuAboutLoggedOut = 2131362405;
			
			// aapt resource value: 0x7f0a026a
			public static int menuSettingsLoggedIn = 2131362410;
			
			// aapt resource value: 0x7f0a026b
			public static int menuSettingsLoggedOut = 2131362411;
			
			// aapt resource value: 0x7f0a026c
			public static int menuStandard = 2131362412;
			
			// aapt resource value: 0x7f0a0269
			public static int menuStandardItemAbout = 2131362409;
			
			// aapt resource value: 0x7f0a0264
			public static int menuStandardItemLogout = 2131362404;
			
			// aapt resource value: 0x7f0a0267
			public static int menuStandardItemProfiles = 2131362407;
			
			// aapt resource value: 0x7f0a0268
			public static int menuStandardItemUnlock = 2131362408;
			
			// aapt resource value: 0x7f0a0266
			public static int menuStandardLoggedIn = 2131362406;
			
			// aapt resource value: 0x7f0a017d
			public static int messageTable = 2131362173;
			
			// aapt resource value: 0x7f0a0128
			public static int nextButton = 2131362088;
			
			// aapt resource value: 0x7f0a0194
			public static int palletDelayReasonQuestionContent = 2131362196;
			
			// aapt resource value: 0x7f0a0197
			public static int palletItemNotes = 2131362199;
			
			// aapt resource value: 0x7f0a0196
			public static int palletItemRef = 2131362198;
			
			// aapt resource value: 0x7f0a0195
			public static int palletItemTitle = 2131362197;
			
			// aapt resource value: 0x7f0a0199
			public static int palletItemsMenuAnchor = 2131362201;
			
			// aapt resource value: 0x7f0a019a
			public static int palletOrderslistView = 2131362202;
			
			// aapt resource value: 0x7f0a019d
			public static int passengerItemLayout = 2131362205;
			
			// aapt resource value: 0x7f0a015c
			public static int password = 2131362140;
			
			// aapt resource value: 0x7f0a01f2
			public static int phoneRingerVolumeLabel = 2131362290;
			
			// aapt resource value: 0x7f0a01f3
			public static int phoneRingerVolumeSeekBar = 2131362291;
			
			// aapt resource value: 0x7f0a0126
			public static int photoTable = 2131362086;
			
			// aapt resource value: 0x7f0a0254
			public static int pictureLayout = 2131362388;
			
			// aapt resource value: 0x7f0a01ba
			public static int productActual = 2131362234;
			
			// aapt resource value: 0x7f0a01b9
			public static int productActualLayout = 2131362233;
			
			// aapt resource value: 0x7f0a01bb
			public static int productItemsListView = 2131362235;
			
			// aapt resource value: 0x7f0a01b8
			public static int productNotes = 2131362232;
			
			// aapt resource value: 0x7f0a01b7
			public static int productRef = 2131362231;
			
			// aapt resource value: 0x7f0a01b6
			public static int productTitle = 2131362230;
			
			// aapt resource value: 0x7f0a01bd
			public static int profileCredentialDetailsPassword = 2131362237;
			
			// aapt resource value: 0x7f0a01bc
			public static int profileCredentialDetailsUsername = 2131362236;
			
			// aapt resource value: 0x7f0a01c0
			public static int profileDetailsItemDetails = 2131362240;
			
			// aapt resource value: 0x7f0a01bf
			public static int profileDetailsItemTitle = 2131362239;
			
			// aapt resource value: 0x7f0a012a
			public static int profileListItemDetails = 2131362090;
			
			// aapt resource value: 0x7f0a0129
			public static int profileListItemTitle = 2131362089;
			
			// aapt resource value: 0x7f0a01c7
			public static int questionAnchor = 2131362247;
			
			// aapt resource value: 0x7f0a0125
			public static int questionContent = 2131362085;
			
			// aapt resource value: 0x7f0a0253
			public static int questionItemLayout = 2131362387;
			
			// aapt resource value: 0x7f0a01c2
			public static int questionTextEntry = 2131362242;
			
			// aapt resource value: 0x7f0a01ce
			public static int questionUnit = 2131362254;
			
			// aapt resource value: 0x7f0a01c8
			public static int questionsAnchor = 2131362248;
			
			// aapt resource value: 0x7f0a01d4
			public static int questionsFieldsAnchor = 2131362260;
			
			// aapt resource value: 0x7f0a01db
			public static int questionsWithButtonsFieldsAnchor = 2131362267;
			
			// aapt resource value: 0x7f0a0240
			public static int radioGroup = 2131362368;
			
			// aapt resource value: 0x7f0a0200
			public static int rbDollar = 2131362304;
			
			// aapt resource value: 0x7f0a0202
			public static int rbEuro = 2131362306;
			
			// aapt resource value: 0x7f0a01fc
			public static int rbKm = 2131362300;
			
			// aapt resource value: 0x7f0a0206
			public static int rbLarge = 2131362310;
			
			// aapt resource value: 0x7f0a0205
			public static int rbMedium = 2131362309;
			
			// aapt resource value: 0x7f0a01fd
			public static int rbMiles = 2131362301;
			
			// aapt resource value: 0x7f0a0131
			public static int rbNA = 2131362097;
			
			// aapt resource value: 0x7f0a01dd
			public static int rbNo = 2131362269;
			
			// aapt resource value: 0x7f0a00f0
			public static int rbNonDrivingWork = 2131362032;
			
			// aapt resource value: 0x7f0a00ef
			public static int rbOrdinaryBreak = 2131362031;
			
			// aapt resource value: 0x7f0a0201
			public static int rbPound = 2131362305;
			
			// aapt resource value: 0x7f0a0204
			public static int rbSmall = 2131362308;
			
			// aapt resource value: 0x7f0a0207
			public static int rbXLarge = 2131362311;
			
			// aapt resource value: 0x7f0a0146
			public static int rbYes = 2131362118;
			
			// aapt resource value: 0x7f0a01de
			public static int rejectLoadlistView = 2131362270;
			
			// aapt resource value: 0x7f0a01e0
			public static int rejectPalletItemQuestionContent = 2131362272;
			
			// aapt resource value: 0x7f0a00ee
			public static int rgBreakType = 2131362030;
			
			// aapt resource value: 0x7f0a01ff
			public static int rgCurrency = 2131362303;
			
			// aapt resource value: 0x7f0a01fb
			public static int rgDistance = 2131362299;
			
			// aapt resource value: 0x7f0a0183
			public static int rgMessages = 2131362179;
			
			// aapt resource value: 0x7f0a0203
			public static int rgTextSizes = 2131362307;
			
			// aapt resource value: 0x7f0a023f
			public static int rightArrow = 2131362367;
			
			// aapt resource value: 0x7f0a023e
			public static int rightArrowSpace = 2131362366;
			
			// aapt resource value: 0x7f0a016d
			public static int scheme = 2131362157;
			
			// aapt resource value: 0x7f0a0178
			public static int schemeEditText = 2131362168;
			
			// aapt resource value: 0x7f0a0177
			public static int schemeTextView = 2131362167;
			
			// aapt resource value: 0x7f0a0000
			public static int scrollView = 2131361792;
			
			// aapt resource value: 0x7f0a016e
			public static int sectionLayout = 2131362158;
			
			// aapt resource value: 0x7f0a017b
			public static int sepButton = 2131362171;
			
			// aapt resource value: 0x7f0a007b
			public static int sepLeftButton = 2131361915;
			
			// aapt resource value: 0x7f0a007f
			public static int sepRightButton = 2131361919;
			
			// aapt resource value: 0x7f0a01e7
			public static int settingsAlertSpeechOn = 2131362279;
			
			// aapt resource value: 0x7f0a01ec
			public static int settingsChangeTrackingWhenLoggedOut = 2131362284;
			
			// aapt resource value: 0x7f0a01e9
			public static int settingsJobNotificationSound = 2131362281;
			
			// aapt resource value: 0x7f0a01e8
			public static int settingsJobNotifications = 2131362280;
			
			// aapt resource value: 0x7f0a01eb
			public static int settingsMessageNotificationSound = 2131362283;
			
			// aapt resource value: 0x7f0a01ea
			public static int settingsMessageNotifications = 2131362282;
			
			// aapt resource value: 0x7f0a01ed
			public static int settingsUseLightTheme = 2131362285;
			
			// aapt resource value: 0x7f0a020a
			public static int sigImage = 2131362314;
			
			// aapt resource value: 0x7f0a0259
			public static int signatureLayout = 2131362393;
			
			// aapt resource value: 0x7f0a0230
			public static int space = 2131362352;
			
			// aapt resource value: 0x7f0a01dc
			public static int spcButtons = 2131362268;
			
			// aapt resource value: 0x7f0a0243
			public static int spcButtonsPort = 2131362371;
			
			// aapt resource value: 0x7f0a0180
			public static int spcTime = 2131362176;
			
			// aapt resource value: 0x7f0a0176
			public static int stateEditText = 2131362166;
			
			// aapt resource value: 0x7f0a0175
			public static int stateTextView = 2131362165;
			
			// aapt resource value: 0x7f0a0072
			public static int svButtons = 2131361906;
			
			// aapt resource value: 0x7f0a0088
			public static int tbFuelUsage = 2131361928;
			
			// aapt resource value: 0x7f0a0094
			public static int tbVertical = 2131361940;
			
			// aapt resource value: 0x7f0a01c4
			public static int textView = 2131362244;
			
			// aapt resource value: 0x7f0a00f5
			public static int textView1 = 2131362037;
			
			// aapt resource value: 0x7f0a0100
			public static int textView2 = 2131362048;
			
			// aapt resource value: 0x7f0a0102
			public static int textView3 = 2131362050;
			
			// aapt resource value: 0x7f0a00e0
			public static int textView6 = 2131362016;
			
			// aapt resource value: 0x7f0a0173
			public static int totalMass = 2131362163;
			
			// aapt resource value: 0x7f0a0256
			public static int trackableAssetItemLayout = 2131362390;
			
			// aapt resource value: 0x7f0a01d8
			public static int tvA = 2131362264;
			
			// aapt resource value: 0x7f0a013c
			public static int tvAddDefect = 2131362108;
			
			// aapt resource value: 0x7f0a0062
			public static int tvAlert = 2131361890;
			
			// aapt resource value: 0x7f0a0064
			public static int tvAlertSupp = 2131361892;
			
			// aapt resource value: 0x7f0a01d9
			public static int tvAnswer = 2131362265;
			
			// aapt resource value: 0x7f0a024e
			public static int tvAssetDeclare = 2131362382;
			
			// aapt resource value: 0x7f0a0145
			public static int tvAssetName = 2131362117;
			
			// aapt resource value: 0x7f0a01f6
			public static int tvAutoBrightness = 2131362294;
			
			// aapt resource value: 0x7f0a00d1
			public static int tvBatteryTitle = 2131362001;
			
			// aapt resource value: 0x7f0a00d3
			public static int tvBatteryUnit = 2131362003;
			
			// aapt resource value: 0x7f0a00d2
			public static int tvBatteryValue = 2131362002;
			
			// aapt resource value: 0x7f0a00e1
			public static int tvBreachLabelIn = 2131362017;
			
			// aapt resource value: 0x7f0a00de
			public static int tvBreachLabelOverLimit = 2131362014;
			
			// aapt resource value: 0x7f0a00dd
			public static int tvBreachLabelPercent = 2131362013;
			
			// aapt resource value: 0x7f0a00e3
			public static int tvBreachLabelZone = 2131362019;
			
			// aapt resource value: 0x7f0a00dc
			public static int tvBreachPercent = 2131362012;
			
			// aapt resource value: 0x7f0a00df
			public static int tvBreachSpeed = 2131362015;
			
			// aapt resource value: 0x7f0a00db
			public static int tvBreachTitle = 2131362011;
			
			// aapt resource value: 0x7f0a0057
			public static int tvBreakFor = 2131361879;
			
			// aapt resource value: 0x7f0a0056
			public static int tvBreakForLabel = 2131361878;
			
			// aapt resource value: 0x7f0a0059
			public static int tvBreakIn = 2131361881;
			
			// aapt resource value: 0x7f0a0058
			public static int tvBreakInLabel = 2131361880;
			
			// aapt resource value: 0x7f0a00fe
			public static int tvBreakType = 2131362046;
			
			// aapt resource value: 0x7f0a005f
			public static int tvButton = 2131361887;
			
			// aapt resource value: 0x7f0a01a5
			public static int tvClearSearch = 2131362213;
			
			// aapt resource value: 0x7f0a021c
			public static int tvClock = 2131362332;
			
			// aapt resource value: 0x7f0a0232
			public static int tvCount = 2131362354;
			
			// aapt resource value: 0x7f0a010f
			public static int tvCurrency = 2131362063;
			
			// aapt resource value: 0x7f0a00b0
			public static int tvCurrentDeductions = 2131361968;
			
			// aapt resource value: 0x7f0a015f
			public static int tvCurrentProfile = 2131362143;
			
			// aapt resource value: 0x7f0a00af
			public static int tvDashCurrentScore = 2131361967;
			
			// aapt resource value: 0x7f0a00ae
			public static int tvDashCurrentScoreLabel = 2131361966;
			
			// aapt resource value: 0x7f0a0213
			public static int tvDate = 2131362323;
			
			// aapt resource value: 0x7f0a00ec
			public static int tvDeclare = 2131362028;
			
			// aapt resource value: 0x7f0a0139
			public static int tvDefect = 2131362105;
			
			// aapt resource value: 0x7f0a012e
			public static int tvDefectType = 2131362094;
			
			// aapt resource value: 0x7f0a0109
			public static int tvDescription = 2131362057;
			
			// aapt resource value: 0x7f0a01c1
			public static int tvDetail = 2131362241;
			
			// aapt resource value: 0x7f0a0152
			public static int tvDetails = 2131362130;
			
			// aapt resource value: 0x7f0a00ac
			public static int tvDisclaimer = 2131361964;
			
			// aapt resource value: 0x7f0a0160
			public static int tvDriverID = 2131362144;
			
			// aapt resource value: 0x7f0a0053
			public static int tvDriverName = 2131361875;
			
			// aapt resource value: 0x7f0a024b
			public static int tvDropDate = 2131362379;
			
			// aapt resource value: 0x7f0a024a
			public static int tvDropLabel = 2131362378;
			
			// aapt resource value: 0x7f0a024d
			public static int tvDropState = 2131362381;
			
			// aapt resource value: 0x7f0a024c
			public static int tvDropSuburb = 2131362380;
			
			// aapt resource value: 0x7f0a0108
			public static int tvEndTime = 2131362056;
			
			// aapt resource value: 0x7f0a00b6
			public static int tvExpires = 2131361974;
			
			// aapt resource value: 0x7f0a006b
			public static int tvFare = 2131361899;
			
			// aapt resource value: 0x7f0a0211
			public static int tvFrom = 2131362321;
			
			// aapt resource value: 0x7f0a0122
			public static int tvFuelDay0 = 2131362082;
			
			// aapt resource value: 0x7f0a0121
			public static int tvFuelDay1 = 2131362081;
			
			// aapt resource value: 0x7f0a0120
			public static int tvFuelDay2 = 2131362080;
			
			// aapt resource value: 0x7f0a011f
			public static int tvFuelDay3 = 2131362079;
			
			// aapt resource value: 0x7f0a011e
			public static int tvFuelDay4 = 2131362078;
			
			// aapt resource value: 0x7f0a011d
			public static int tvFuelDay5 = 2131362077;
			
			// aapt resource value: 0x7f0a011c
			public static int tvFuelDay6 = 2131362076;
			
			// aapt resource value: 0x7f0a0114
			public static int tvFuelLt = 2131362068;
			
			// aapt resource value: 0x7f0a0116
			public static int tvFuelLtKm = 2131362070;
			
			// aapt resource value: 0x7f0a0117
			public static int tvFuelLtKmUnit = 2131362071;
			
			// aapt resource value: 0x7f0a0115
			public static int tvFuelLtUnit = 2131362069;
			
			// aapt resource value: 0x7f0a0118
			public static int tvFuelNominated = 2131362072;
			
			// aapt resource value: 0x7f0a0119
			public static int tvFuelNominatedUnit = 2131362073;
			
			// aapt resource value: 0x7f0a0113
			public static int tvFuelTitle = 2131362067;
			
			// aapt resource value: 0x7f0a00ca
			public static int tvGForceTitle = 2131361994;
			
			// aapt resource value: 0x7f0a00cb
			public static int tvGForceX = 2131361995;
			
			// aapt resource value: 0x7f0a00cc
			public static int tvGForceXUnit = 2131361996;
			
			// aapt resource value: 0x7f0a00cd
			public static int tvGForceY = 2131361997;
			
			// aapt resource value: 0x7f0a00ce
			public static int tvGForceYUnit = 2131361998;
			
			// aapt resource value: 0x7f0a00cf
			public static int tvGForceZ = 2131361999;
			
			// aapt resource value: 0x7f0a00d0
			public static int tvGForceZUnit = 2131362000;
			
			// aapt resource value: 0x7f0a00d4
			public static int tvGearTitle = 2131362004;
			
			// aapt resource value: 0x7f0a00d5
			public static int tvGearValue = 2131362005;
			
			// aapt resource value: 0x7f0a0220
			public static int tvGpsCount = 2131362336;
			
			// aapt resource value: 0x7f0a00ea
			public static int tvHeader = 2131362026;
			
			// aapt resource value: 0x7f0a00b1
			public static int tvHistoryDeductions = 2131361969;
			
			// aapt resource value: 0x7f0a00b3
			public static int tvHistoryScore = 2131361971;
			
			// aapt resource value: 0x7f0a00b2
			public static int tvHistoryScoreLabel = 2131361970;
			
			// aapt resource value: 0x7f0a0149
			public static int tvInspect = 2131362121;
			
			// aapt resource value: 0x7f0a0217
			public static int tvJobCount = 2131362327;
			
			// aapt resource value: 0x7f0a0142
			public static int tvJobState = 2131362114;
			
			// aapt resource value: 0x7f0a010e
			public static int tvLabel = 2131362062;
			
			// aapt resource value: 0x7f0a007c
			public static int tvLeftButton = 2131361916;
			
			// aapt resource value: 0x7f0a00fd
			public static int tvLength = 2131362045;
			
			// aapt resource value: 0x7f0a00b7
			public static int tvLocation = 2131361975;
			
			// aapt resource value: 0x7f0a0170
			public static int tvMassSchemeName = 2131362160;
			
			// aapt resource value: 0x7f0a0078
			public static int tvMessage = 2131361912;
			
			// aapt resource value: 0x7f0a0219
			public static int tvMessageCount = 2131362329;
			
			// aapt resource value: 0x7f0a017e
			public static int tvMessageLabel = 2131362174;
			
			// aapt resource value: 0x7f0a01cd
			public static int tvNDW = 2131362253;
			
			// aapt resource value: 0x7f0a00e7
			public static int tvName = 2131362023;
			
			// aapt resource value: 0x7f0a0095
			public static int tvNotifJobCount = 2131361941;
			
			// aapt resource value: 0x7f0a0096
			public static int tvNotifJobs = 2131361942;
			
			// aapt resource value: 0x7f0a0097
			public static int tvNotifJobsUnread = 2131361943;
			
			// aapt resource value: 0x7f0a0098
			public static int tvNotifJobsUnreadCount = 2131361944;
			
			// aapt resource value: 0x7f0a01a7
			public static int tvNumberMatch = 2131362215;
			
			// aapt resource value: 0x7f0a0089
			public static int tvOffenseTitle = 2131361929;
			
			// aapt resource value: 0x7f0a006a
			public static int tvPassenger = 2131361898;
			
			// aapt resource value: 0x7f0a019f
			public static int tvPassengerDetails = 2131362207;
			
			// aapt resource value: 0x7f0a01a2
			public static int tvPassengerName = 2131362210;
			
			// aapt resource value: 0x7f0a01a8
			public static int tvPhoneNumber = 2131362216;
			
			// aapt resource value: 0x7f0a0247
			public static int tvPickupDate = 2131362375;
			
			// aapt resource value: 0x7f0a0246
			public static int tvPickupLabel = 2131362374;
			
			// aapt resource value: 0x7f0a0249
			public static int tvPickupState = 2131362377;
			
			// aapt resource value: 0x7f0a0248
			public static int tvPickupSuburb = 2131362376;
			
			// aapt resource value: 0x7f0a0054
			public static int tvPoints = 2131361876;
			
			// aapt resource value: 0x7f0a0055
			public static int tvPointsLabel = 2131361877;
			
			// aapt resource value: 0x7f0a01d6
			public static int tvQ = 2131362262;
			
			// aapt resource value: 0x7f0a006d
			public static int tvQuantity = 2131361901;
			
			// aapt resource value: 0x7f0a01d7
			public static int tvQuestion = 2131362263;
			
			// aapt resource value: 0x7f0a01d5
			public static int tvQuestionNumber = 2131362261;
			
			// aapt resource value: 0x7f0a00b5
			public static int tvReason = 2131361973;
			
			// aapt resource value: 0x7f0a00eb
			public static int tvRequired = 2131362027;
			
			// aapt resource value: 0x7f0a0080
			public static int tvRightButton = 2131361920;
			
			// aapt resource value: 0x7f0a00bd
			public static int tvRpm = 2131361981;
			
			// aapt resource value: 0x7f0a00bc
			public static int tvRpmTitle = 2131361980;
			
			// aapt resource value: 0x7f0a00be
			public static int tvRpmUnit = 2131361982;
			
			// aapt resource value: 0x7f0a0224
			public static int tvSatSignal = 2131362340;
			
			// aapt resource value: 0x7f0a0092
			public static int tvSpeed = 2131361938;
			
			// aapt resource value: 0x7f0a0093
			public static int tvSpeedUnit = 2131361939;
			
			// aapt resource value: 0x7f0a00f6
			public static int tvStartTime = 2131362038;
			
			// aapt resource value: 0x7f0a005a
			public static int tvStatus = 2131361882;
			
			// aapt resource value: 0x7f0a022a
			public static int tvStopWork = 2131362346;
			
			// aapt resource value: 0x7f0a022e
			public static int tvStopWorkDefects = 2131362350;
			
			// aapt resource value: 0x7f0a022f
			public static int tvStopWorkInstructions = 2131362351;
			
			// aapt resource value: 0x7f0a022d
			public static int tvStopWorkLoggedOut = 2131362349;
			
			// aapt resource value: 0x7f0a022c
			public static int tvStopWorkOrder = 2131362348;
			
			// aapt resource value: 0x7f0a00a1
			public static int tvSubTitle = 2131361953;
			
			// aapt resource value: 0x7f0a006f
			public static int tvSubtotal = 2131361903;
			
			// aapt resource value: 0x7f0a00c4
			public static int tvTempEng = 2131361988;
			
			// aapt resource value: 0x7f0a00c6
			public static int tvTempEngUnit = 2131361990;
			
			// aapt resource value: 0x7f0a00c5
			public static int tvTempLabelEng = 2131361989;
			
			// aapt resource value: 0x7f0a00c2
			public static int tvTempLabelOil = 2131361986;
			
			// aapt resource value: 0x7f0a00c1
			public static int tvTempOil = 2131361985;
			
			// aapt resource value: 0x7f0a00c3
			public static int tvTempOilUnit = 2131361987;
			
			// aapt resource value: 0x7f0a00c0
			public static int tvTempTitle = 2131361984;
			
			// aapt resource value: 0x7f0a00a4
			public static int tvText = 2131361956;
			
			// aapt resource value: 0x7f0a00b4
			public static int tvTime = 2131361972;
			
			// aapt resource value: 0x7f0a00fc
			public static int tvTimeDue = 2131362044;
			
			// aapt resource value: 0x7f0a0076
			public static int tvTitle = 2131361910;
			
			// aapt resource value: 0x7f0a020e
			public static int tvTo = 2131362318;
			
			// aapt resource value: 0x7f0a00d7
			public static int tvTopSpeed = 2131362007;
			
			// aapt resource value: 0x7f0a00d6
			public static int tvTopSpeedTitle = 2131362006;
			
			// aapt resource value: 0x7f0a00d8
			public static int tvTopSpeedUnit = 2131362008;
			
			// aapt resource value: 0x7f0a016c
			public static int tvTotalMass = 2131362156;
			
			// aapt resource value: 0x7f0a0110
			public static int tvUnit = 2131362064;
			
			// aapt resource value: 0x7f0a00e8
			public static int tvValue = 2131362024;
			
			// aapt resource value: 0x7f0a010a
			public static int tvValue1 = 2131362058;
			
			// aapt resource value: 0x7f0a010b
			public static int tvValue2 = 2131362059;
			
			// aapt resource value: 0x7f0a010c
			public static int tvValue3 = 2131362060;
			
			// aapt resource value: 0x7f0a0090
			public static int tvZoneFour = 2131361936;
			
			// aapt resource value: 0x7f0a0091
			public static int tvZoneFourLabel = 2131361937;
			
			// aapt resource value: 0x7f0a008a
			public static int tvZoneOne = 2131361930;
			
			// aapt resource value: 0x7f0a008b
			public static int tvZoneOneLabel = 2131361931;
			
			// aapt resource value: 0x7f0a008e
			public static int tvZoneThree = 2131361934;
			
			// aapt resource value: 0x7f0a008f
			public static int tvZoneThreeLabel = 2131361935;
			
			// aapt resource value: 0x7f0a008c
			public static int tvZoneTwo = 2131361932;
			
			// aapt resource value: 0x7f0a008d
			public static int tvZoneTwoLabel = 2131361933;
			
			// aapt resource value: 0x7f0a01c6
			public static int tvquestion = 2131362246;
			
			// aapt resource value: 0x7f0a0103
			public static int txtEndTime = 2131362051;
			
			// aapt resource value: 0x7f0a0101
			public static int txtStartTime = 2131362049;
			
			// aapt resource value: 0x7f0a025c
			public static int txtTimer = 2131362396;
			
			// aapt resource value: 0x7f0a025f
			public static int txtVehicleUsageStart = 2131362399;
			
			// aapt resource value: 0x7f0a025b
			public static int txtWarningText = 2131362395;
			
			// aapt resource value: 0x7f0a015b
			public static int userName = 2131362139;
			
			// aapt resource value: 0x7f0a00ed
			public static int viewBreakButtons = 2131362029;
			
			// aapt resource value: 0x7f0a00e9
			public static int viewFatigueBreak = 2131362025;
			
			// aapt resource value: 0x7f0a00ff
			public static int viewStartEndTime = 2131362047;
			
			// aapt resource value: 0x7f0a010d
			public static int viewSwitcher = 2131362061;
			
			// aapt resource value: 0x7f0a00f1
			public static int viewTimeControls = 2131362033;
			
			static Id() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Id() {
			}
		}
		
		public class Layout {
			
			// aapt resource value: 0x7f030000
			public static int AboutLayout = 2130903040;
			
			// aapt resource value: 0x7f030001
			public static int ActionBarLayout = 2130903041;
			
			// aapt resource value: 0x7f030002
			public static int AlertButtonLayout = 2130903042;
			
			// aapt resource value: 0x7f030003
			public static int AlertMessageFragmentLayout = 2130903043;
			
			// aapt resource value: 0x7f030004
			public static int BlankLayout = 2130903044;
			
			// aapt resource value: 0x7f030005
			public static int BusPassengerLayout = 2130903045;
			
			// aapt resource value: 0x7f030006
			public static int BusTicketLayout = 2130903046;
			
			// aapt resource value: 0x7f030007
			public static int BusTicketTitleLayout = 2130903047;
			
			// aapt resource value: 0x7f030008
			public static int ButtonLayout = 2130903048;
			
			// aapt resource value: 0x7f030009
			public static int ButtonsLayout = 2130903049;
			
			// aapt resource value: 0x7f03000a
			public static int CompletedPalletQuestionsFragmentLayout = 2130903050;
			
			// aapt resource value: 0x7f03000b
			public static int CompletedPalletSummaryFragmentLayout = 2130903051;
			
			// aapt resource value: 0x7f03000c
			public static int ConfirmDialogLayout = 2130903052;
			
			// aapt resource value: 0x7f03000d
			public static int ContainerJobDetailsFragmentLayout = 2130903053;
			
			// aapt resource value: 0x7f03000e
			public static int ContainerRequestJobFragmentLayout = 2130903054;
			
			// aapt resource value: 0x7f03000f
			public static int CreateNewJobFragmentLayout = 2130903055;
			
			// aapt resource value: 0x7f030010
			public static int DashboardLayout = 2130903056;
			
			// aapt resource value: 0x7f030011
			public static int DateTimeDialogLayout = 2130903057;
			
			// aapt resource value: 0x7f030012
			public static int DeclarationListFragmentLayout = 2130903058;
			
			// aapt resource value: 0x7f030013
			public static int DeclarationListItemLayout = 2130903059;
			
			// aapt resource value: 0x7f030014
			public static int DeclareCommentFragmentLayout = 2130903060;
			
			// aapt resource value: 0x7f030015
			public static int DeclareMassFragmentLayout = 2130903061;
			
			// aapt resource value: 0x7f030016
			public static int DefectAnswerItemLayout = 2130903062;
			
			// aapt resource value: 0x7f030017
			public static int DeliveryItemLayout = 2130903063;
			
			// aapt resource value: 0x7f030018
			public static int DisclaimerLayout = 2130903064;
			
			// aapt resource value: 0x7f030019
			public static int DrawerListItem = 2130903065;
			
			// aapt resource value: 0x7f03001a
			public static int DriverPointsDashFragmentLayout = 2130903066;
			
			// aapt resource value: 0x7f03001b
			public static int DriverPointsHistoryFragmentLayout = 2130903067;
			
			// aapt resource value: 0x7f03001c
			public static int DriverPointsListItemLayout = 2130903068;
			
			// aapt resource value: 0x7f03001d
			public static int DriverPointsRuleItemLayout = 2130903069;
			
			// aapt resource value: 0x7f03001e
			public static int EditPhoneBookItemLayout = 2130903070;
			
			// aapt resource value: 0x7f03001f
			public static int EngineDataLayout = 2130903071;
			
			// aapt resource value: 0x7f030020
			public static int EngineDataListItemLayout = 2130903072;
			
			// aapt resource value: 0x7f030021
			public static int FatigueBreakFragmentLayout = 2130903073;
			
			// aapt resource value: 0x7f030022
			public static int FatigueListItemLayout = 2130903074;
			
			// aapt resource value: 0x7f030023
			public static int FatigueRBStartEndTimeFragLayout = 2130903075;
			
			// aapt resource value: 0x7f030024
			public static int FatigueRetroBreakFragmentLayout = 2130903076;
			
			// aapt resource value: 0x7f030025
			public static int FatigueRetroBreakItemLayout = 2130903077;
			
			// aapt resource value: 0x7f030026
			public static int FatigueSummaryItemLayout = 2130903078;
			
			// aapt resource value: 0x7f030027
			public static int FuelLayout = 2130903079;
			
			// aapt resource value: 0x7f030028
			public static int FuelUsageLayout = 2130903080;
			
			// aapt resource value: 0x7f030029
			public static int GenericListFragmentLayout = 2130903081;
			
			// aapt resource value: 0x7f03002a
			public static int GenericTableFragmentLayout = 2130903082;
			
			// aapt resource value: 0x7f03002b
			public static int GenericTitleDetailItemLayout = 2130903083;
			
			// aapt resource value: 0x7f03002c
			public static int HotSpotItemLayout = 2130903084;
			
			// aapt resource value: 0x7f03002d
			public static int InputDialogLayout = 2130903085;
			
			// aapt resource value: 0x7f03002e
			public static int InspectionItemLayout = 2130903086;
			
			// aapt resource value: 0x7f03002f
			public static int JobItemLayout = 2130903087;
			
			// aapt resource value: 0x7f030030
			public static int JobsFragmentLayout = 2130903088;
			
			// aapt resource value: 0x7f030031
			public static int JobStateFragmentLayout = 2130903089;
			
			// aapt resource value: 0x7f030032
			public static int LegAssetItemLayout = 2130903090;
			
			// aapt resource value: 0x7f030033
			public static int LegDetailsFragmentLayout = 2130903091;
			
			// aapt resource value: 0x7f030034
			public static int LegItemLayout = 2130903092;
			
			// aapt resource value: 0x7f030035
			public static int LegOutOfSequenceFragmentLayout = 2130903093;
			
			// aapt resource value: 0x7f030036
			public static int LegsFragmentLayout = 2130903094;
			
			// aapt resource value: 0x7f030037
			public static int LegsListHeaderLayout = 2130903095;
			
			// aapt resource value: 0x7f030038
			public static int ListDialogLayout = 2130903096;
			
			// aapt resource value: 0x7f030039
			public static int ListFragmentLayout = 2130903097;
			
			// aapt resource value: 0x7f03003a
			public static int ListItemLayout = 2130903098;
			
			// aapt resource value: 0x7f03003b
			public static int ListLayout = 2130903099;
			
			// aapt resource value: 0x7f03003c
			public static int LoginDialogLayout = 2130903100;
			
			// aapt resource value: 0x7f03003d
			public static int LoginFragmentLayout = 2130903101;
			
			// aapt resource value: 0x7f03003e
			public static int MainLayout = 2130903102;
			
			// aapt resource value: 0x7f03003f
			public static int Mass1AxleGroupVSLayout = 2130903103;
			
			// aapt resource value: 0x7f030040
			public static int Mass2AxleGroupVSLayout = 2130903104;
			
			// aapt resource value: 0x7f030041
			public static int MassHistoryItemLayout = 2130903105;
			
			// aapt resource value: 0x7f030042
			public static int MassHistoryLayout = 2130903106;
			
			// aapt resource value: 0x7f030043
			public static int MassManagementFragmentLayout = 2130903107;
			
			// aapt resource value: 0x7f030044
			public static int MassSchemeLayout = 2130903108;
			
			// aapt resource value: 0x7f030045
			public static int MessageDialogLayout = 2130903109;
			
			// aapt resource value: 0x7f030046
			public static int MessageFragmentLayout = 2130903110;
			
			// aapt resource value: 0x7f030047
			public static int MessageNewFragmentLayout = 2130903111;
			
			// aapt resource value: 0x7f030048
			public static int MessageReceivedLayout = 2130903112;
			
			// aapt resource value: 0x7f030049
			public static int MessageSentLayout = 2130903113;
			
			// aapt resource value: 0x7f03004a
			public static int MessagesFragmentLayout = 2130903114;
			
			// aapt resource value: 0x7f03004b
			public static int MessagesPredefinedFragmentLayout = 2130903115;
			
			// aapt resource value: 0x7f03004c
			public static int MissedCallsFragmentLayout = 2130903116;
			
			// aapt resource value: 0x7f03004d
			public static int MissedCallsItemLayout = 2130903117;
			
			// aapt resource value: 0x7f03004e
			public static int NumericKeysLayout = 2130903118;
			
			// aapt resource value: 0x7f03004f
			public static int PalletDelayReasonFragmentLayout = 2130903119;
			
			// aapt resource value: 0x7f030050
			public static int PalletItemLayout = 2130903120;
			
			// aapt resource value: 0x7f030051
			public static int PalletItemsFragmentLayout = 2130903121;
			
			// aapt resource value: 0x7f030052
			public static int PalletItemsHeaderLayout = 2130903122;
			
			// aapt resource value: 0x7f030053
			public static int PassengerItemLayout = 2130903123;
			
			// aapt resource value: 0x7f030054
			public static int PassengerLayout = 2130903124;
			
			// aapt resource value: 0x7f030055
			public static int PhoneBookFragmentLayout = 2130903125;
			
			// aapt resource value: 0x7f030056
			public static int PhoneBookItemLayout = 2130903126;
			
			// aapt resource value: 0x7f030057
			public static int PhoneFragmentLayout = 2130903127;
			
			// aapt resource value: 0x7f030058
			public static int PickupPalletItemFragmentLayout = 2130903128;
			
			// aapt resource value: 0x7f030059
			public static int ProductItemLayout = 2130903129;
			
			// aapt resource value: 0x7f03005a
			public static int ProductLayout = 2130903130;
			
			// aapt resource value: 0x7f03005b
			public static int ProductsFragmentLayout = 2130903131;
			
			// aapt resource value: 0x7f03005c
			public static int ProfileCredentialDetailsLayout = 2130903132;
			
			// aapt resource value: 0x7f03005d
			public static int ProfileCredentialItemLayout = 2130903133;
			
			// aapt resource value: 0x7f03005e
			public static int ProfileCredentialsLayout = 2130903134;
			
			// aapt resource value: 0x7f03005f
			public static int ProfileDetailsLayout = 2130903135;
			
			// aapt resource value: 0x7f030060
			public static int ProfileItemLayout = 2130903136;
			
			// aapt resource value: 0x7f030061
			public static int QuestionBarCodeLayout = 2130903137;
			
			// aapt resource value: 0x7f030062
			public static int QuestionDateTimeLayout = 2130903138;
			
			// aapt resource value: 0x7f030063
			public static int QuestionFragmentLayout = 2130903139;
			
			// aapt resource value: 0x7f030064
			public static int QuestionMultiFragmentLayout = 2130903140;
			
			// aapt resource value: 0x7f030065
			public static int QuestionNDWDurationLayout = 2130903141;
			
			// aapt resource value: 0x7f030066
			public static int QuestionNumericLayout = 2130903142;
			
			// aapt resource value: 0x7f030067
			public static int QuestionPhotoLayout = 2130903143;
			
			// aapt resource value: 0x7f030068
			public static int QuestionQuantityLayout = 2130903144;
			
			// aapt resource value: 0x7f030069
			public static int QuestionsFragmentLayout = 2130903145;
			
			// aapt resource value: 0x7f03006a
			public static int QuestionSummaryItemLayout = 2130903146;
			
			// aapt resource value: 0x7f03006b
			public static int QuestionsWithButtonsFragmentLayout = 2130903147;
			
			// aapt resource value: 0x7f03006c
			public static int QuestionTakePhotoLayout = 2130903148;
			
			// aapt resource value: 0x7f03006d
			public static int QuestionTextLayout = 2130903149;
			
			// aapt resource value: 0x7f03006e
			public static int QuestionYesNoLayout = 2130903150;
			
			// aapt resource value: 0x7f03006f
			public static int RejectLoadFragmentLayout = 2130903151;
			
			// aapt resource value: 0x7f030070
			public static int RejectPalletItemFragmentLayout = 2130903152;
			
			// aapt resource value: 0x7f030071
			public static int RejectPalletItemsHeaderLayout = 2130903153;
			
			// aapt resource value: 0x7f030072
			public static int SafeJourneyPlanListFragmentLayout = 2130903154;
			
			// aapt resource value: 0x7f030073
			public static int SafeJourneyPlanTrailerItemLayout = 2130903155;
			
			// aapt resource value: 0x7f030074
			public static int SearchListFragmentLayout = 2130903156;
			
			// aapt resource value: 0x7f030075
			public static int SettingsLayout = 2130903157;
			
			// aapt resource value: 0x7f030076
			public static int SignatureLayout = 2130903158;
			
			// aapt resource value: 0x7f030077
			public static int SmsesFragmentLayout = 2130903159;
			
			// aapt resource value: 0x7f030078
			public static int SmsesItemLayout = 2130903160;
			
			// aapt resource value: 0x7f030079
			public static int SmsNewFragmentLayout = 2130903161;
			
			// aapt resource value: 0x7f03007a
			public static int SmsReplyFragmentLayout = 2130903162;
			
			// aapt resource value: 0x7f03007b
			public static int SmsViewFragmentLayout = 2130903163;
			
			// aapt resource value: 0x7f03007c
			public static int StatusBarLayout = 2130903164;
			
			// aapt resource value: 0x7f03007d
			public static int StopWorkLayout = 2130903165;
			
			// aapt resource value: 0x7f03007e
			public static int SummaryButtonLayout = 2130903166;
			
			// aapt resource value: 0x7f03007f
			public static int SummaryButtonsLayout = 2130903167;
			
			// aapt resource value: 0x7f030080
			public static int SummaryFragmentLayout = 2130903168;
			
			// aapt resource value: 0x7f030081
			public static int SummaryNotificationLayout = 2130903169;
			
			// aapt resource value: 0x7f030082
			public static int TrackableAssetsFragmentLayout = 2130903170;
			
			// aapt resource value: 0x7f030083
			public static int TrackableAssetsItemLayout = 2130903171;
			
			// aapt resource value: 0x7f030084
			public static int TreeListItemLayout = 2130903172;
			
			// aapt resource value: 0x7f030085
			public static int TripAnswerItem = 2130903173;
			
			// aapt resource value: 0x7f030086
			public static int VehicleSectionsFragmentLayout = 2130903174;
			
			// aapt resource value: 0x7f030087
			public static int VehicleUsageLayout = 2130903175;
			
			// aapt resource value: 0x7f030088
			public static int WaitDialogLayout = 2130903176;
			
			// aapt resource value: 0x7f030089
			public static int zxingscanneractivitylayout = 2130903177;
			
			// aapt resource value: 0x7f03008a
			public static int zxingscannerfragmentlayout = 2130903178;
			
			static Layout() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Layout() {
			}
		}
		
		public class Menu {
			
			// aapt resource value: 0x7f090000
			public static int MenuAboutLoggedIn = 2131296256;
			
			// aapt resource value: 0x7f090001
			public static int MenuAboutLoggedOut = 2131296257;
			
			// aapt resource value: 0x7f090002
			public static int MenuMain = 2131296258;
			
			// aapt resource value: 0x7f090003
			public static int MenuSettingsLoggedIn = 2131296259;
			
			// aapt resource value: 0x7f090004
			public static int MenuSettingsLoggedOut = 2131296260;
			
			// aapt resource value: 0x7f090005
			public static int MenuStandard = 2131296261;
			
			static Menu() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Menu() {
			}
		}
		
		public class String {
			
			// aapt resource value: 0x7f060000
			public static int ApplicationName = 2131099648;
			
			// aapt resource value: 0x7f060005
			public static int DrawerClose = 2131099653;
			
			// aapt resource value: 0x7f060004
			public static int DrawerOpen = 2131099652;
			
			// aapt resource value: 0x7f060001
			public static int MenuStandardItemAbout = 2131099649;
			
			// aapt resource value: 0x7f060003
			public static int MenuStandardItemLogout = 2131099651;
			
			// aapt resource value: 0x7f060002
			public static int MenuStandardItemProfiles = 2131099650;
			
			// aapt resource value: 0x7f060006
			public static int MenuStandardItemUnlock = 2131099654;
			
			static String() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private String() {
			}
		}
		
		public class Style {
			
			// aapt resource value: 0x7f080004
			public static int LogisticsTheme_ActionBar = 2131230724;
			
			// aapt resource value: 0x7f080005
			public static int LogisticsTheme_ActionBar_Text = 2131230725;
			
			// aapt resource value: 0x7f080002
			public static int LogisticsTheme_Dialog = 2131230722;
			
			// aapt resource value: 0x7f080003
			public static int LogisticsTheme_Light = 2131230723;
			
			// aapt resource value: 0x7f080001
			public static int LogisticsTheme_Main = 2131230721;
			
			// aapt resource value: 0x7f080000
			public static int LogisticsTheme_Splash = 2131230720;
			
			static Style() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
		

        /// <summary>
        /// Attributes that can be used with a PercentLayout.  These should be used inside  of a resource-file under a &lt;declare-styleable&gt; tag.
        /// </summary>
		public class Styleable {
			
			/// <summary>
			/// Attributes that can be used with a PercentLayout_Layout.
			///  These should be used inside  of a resource-file under a 
			///  &lt;declare-styleable&gt; tag for 
			/// android.support.percent.R.styleable.PercentLayout_Layout.
			/// </summary>
			public static int[] PercentLayout_Layout = new int[] {
					2130771968,
					2130771969,
					2130771970,
					2130771971,
					2130771972,
					2130771973,
					2130771974,
					2130771975,
					2130771976};
			
			/// <summary>
			/// The heightPercent attribute's value should be a fraction (expressed as a  percentage) of
			///  the height of the containing ViewGroup.
			///
			/// android.support.percent.R.attr.layout_heightPercent
			/// </summary>
			public static int PercentLayout_Layout_layout_heightPercent = 1;
			
			/// <summary>
			/// The standard marginBottom attribute should be overridden by this attribute being  set to
			///  a fraction (expressed as a percentage) of the height of the containing ViewGroup.
			///
			/// android.support.percent.R.attr.layout_marginBottomPercent
			/// </summary>
			public static int PercentLayout_Layout_layout_marginBottomPercent = 6;
			
			/// <summary>
			/// The standard marginEnd attribute should be overridden by this attribute being  set to a
			///  fraction (expressed as a percentage) of the width of the containing ViewGroup.
			///
			/// android.support.percent.R.attr.layout_marginEndPercent
			/// </summary>
			public static int PercentLayout_Layout_layout_marginEndPercent = 8;
			
			/// <summary>
			/// The standard marginLeft attribute should be overridden by this attribute being  set to a
			///  fraction (expressed as a percentage) of the width of the containing ViewGroup.
			///
			/// android.support.percent.R.attr.layout_marginLeftPercent
			/// </summary>
			public static int PercentLayout_Layout_layout_marginLeftPercent = 3;
			
			/// <summary>
			/// The standard margin attribute should be overridden by this attribute being set to a
			/// fraction (expressed as a percentage) of the width or height of the containing ViewGroup,
			/// along the dimension of each margin.
			///
			/// android.support.percent.R.attr.layout_marginPercent
			/// </summary>
			public static int PercentLayout_Layout_layout_marginPercent = 2;
			
			/// <summary>
			/// The standard marginRight attribute should be overridden by this attribute being  set to a
			///  fraction (expressed as a percentage) of the width of the containing ViewGroup.
			///
			/// android.support.percent.R.attr.layout_marginRightPercent
			/// </summary>
			public static int PercentLayout_Layout_layout_marginRightPercent = 5;
			
			/// <summary>
			/// The standard marginStart attribute should be overridden by this attribute being  set to
			///  a fraction (expressed as a percentage) of the width of the containing ViewGroup.
			///
			/// android.support.percent.R.attr.layout_marginStartPercent
			/// </summary>
			public static int PercentLayout_Layout_layout_marginStartPercent = 7;
			
			/// <summary>
			/// The standard marginTop attribute should be overridden by this attribute being  set to a
			///  fraction (expressed as a percentage) of the height of the containing ViewGroup.
			///
			/// android.support.percent.R.attr.layout_marginTopPercent
			/// </summary>
			public static int PercentLayout_Layout_layout_marginTopPercent = 4;
			
			/// <summary>
			/// The widthPercent attribute's value should be a fraction (expressed as a  percentage) of
			///  the width of the containing ViewGroup.
			///
			/// android.support.percent.R.attr.layout_widthPercent
			/// </summary>
			public static int PercentLayout_Layout_layout_widthPercent = 0;
			
			static Styleable() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Styleable() {
			}
		}
	}
}
#pragma warning restore 1591

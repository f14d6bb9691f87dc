namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	/// <summary>
	/// Cost Categories.
	/// </summary>
	public enum CostType
	{
		/// <summary>
		/// Implicit values: Part is 0 and Labour is 1.
		/// </summary>
		Part,
		Labour
	}

	/// <summary>
	/// Numbered from 0 in the order declared. Add new question kinds only at the end.
	/// </summary>
	public enum QuestionTypes
	{
		YesNo,

		Numeric,

		Text,

		Time,

		List,

		TimeLength,

		Quantity,

		BarCode,

		Photo,
		Unknown,
		// Other names the app's screens and models use for the types above.
		YESNO = YesNo,
		YesOrNo = YesNo,
		YesNoQuestion = YesNo,
		Confirm = YesNo,
		Confirmation = YesNo,
		OpenYorN = YesNo,
		Option = YesNo,
		Standard = YesNo,
		ListBoolean = YesNo,
		Number = Numeric,
		QuestionTypeNumber = Numeric,
		Decimal = Numeric,
		OpenDecimal = Numeric,
		IntegersOnly = Numeric,
		Distance = Numeric,
		ListNumber = Numeric,
		QuestionTypeText = Text,
		Comment = Text,
		FreeText = Text,
		OpenText = Text,
		AlphaNumericQuestion = Text,
		ListText = Text,
		Date = Time,
		DateTime = Time,
		LIST = List,
		QuestionTypeList = List,
		Custom = List,
		SingleChoice = List,
		Pickone = List,
		TYPE_LIST_CHOICE_SINGLE = List,
		SingleSelectCaptionsHorizontal = List,
		Multi = List,
		MultipleChoiceMany = List,
		MultipleSelectionMenu = List,
		DropDown = List,
		Dropdown = List,
		DropDownList = List,
		Enumeration = List,
		ListItem = List,
		StandAloneList = List,
		Standalone = List,
		StandaloneMenu = List,
		ListMultiSelect = List,
		TextBoxMultiline = List,
		TimeSpan = TimeLength,
		Barcode = BarCode,
		// The trip review (MultiSelect) and the questions screen (Memory, one line an answer) list a question's
		// answers as typed: only a barcode question keeps several typed answers (a list's are item ids).
		MultiSelect = BarCode,
		Memory = BarCode,
		Picture = Photo,
		Image = Photo,
		IMAGECAPTURE = Photo,
	}

	/// <summary>
	/// Every list kind is pinned explicitly. New kinds take the next free number, which is 47. A
	/// deprecated kind keeps its number and is not reused.
	/// </summary>
	public enum ListTypes
	{
		Unknown				= 0,

		Division			= 1,

		DelayReasons		= 2,

		RejectReasons		= 3,

		PredefinedMessages	= 4,

		PalletTypes			= 5,

		Trailers			= 6,

		VehicleUsages		= 7,

		FuelStations		= 8,

		Questions			= 9,

		FleetPhoneBook		= 10,

		DriverPhoneBook		= 11,

		FleetAddressBook	= 12,

		DriverAddressBook	= 13, // MT-20793 Fleet Address Book is deprecated.

		FleetEmailAddressBook	= 14,

		DriverEmailAddressBook	= 15, // MT-20793 Fleet Email Address Book is deprecated.

		DriverTypes				= 16,

		LoadTypes				= 17,

		LoginTypes				= 18,

		TransferStations		= 19,

		TagLocations			= 20,

		Customers				= 21,

		ActualProblem			= 22,

		ActionTaken				= 23,

		TowingService			= 24,

		Parts					= 25,

		Person					= 26,

		PassengerStop			= 27,

		/// <summary>
		/// Organisation - used to associate a customer with a form of identification and the jobs they create.
		/// </summary>
		Organisation = 28,

		JobTemplate				= 29,

		JobList					= 30,

		MassScheme				= 31,

		RuleSets				= 32,

		Products = 33,

		Category = 34,

		Poi						= 35,

		VehicleProfile = 36,

		/// <summary>
		/// Generic Asset e.g. 5040, TMU, Bin etc. component of XObject
		/// </summary>
		TrackableAsset = 37,

		WaypointCategory = 38,

		SjpTemplate = 39,

		DefectTemplate = 40,

		DefectType = 41,

		IncidentTemplate = 42,

		DefectSeverity = 43,

        PreTripTemplate = 44,

        PostTripTemplate = 45,

        FuelTypes = 46,
        PreTrip = 47,
        PreTripWithSafeJourney = 48,
        CustomersList = Customers,
        DefectItemsTemplate = DefectType,
        Divisions = Division,
        DriverAddresses = DriverAddressBook,
        DriverEmail = DriverEmailAddressBook,
        DriverEmailAccounts = DriverEmailAddressBook,
        FleetAddresses = FleetAddressBook,
        FleetEmail = FleetEmailAddressBook,
        FleetEmailAccounts = FleetEmailAddressBook,
        FuelType = FuelTypes,
        JobTemplateList = JobTemplate,
        JobTemplates = JobTemplate,
        Pallet = PalletTypes,
        PartList = Parts,
        PoiCategory = Category,
        PostTripTemplates = PostTripTemplate,
        PreTripTemplates = PreTripTemplate,
        Question = Questions,
        ReasonForDelayList = DelayReasons,
        TransferStation = TransferStations,
        VehicleUsage = VehicleUsages,
        VehicleUsageReasons = VehicleUsages,
	}

	/// <summary>
	/// Types of lists allowed for an asset.
	/// </summary>
	public enum TrackableAssetListTypes
	{
		/// <summary>
		/// Generic asset type...i.e.: 5040, TMU, generic bin
		/// </summary>
		Undefined = -1,

		/// <summary>
		/// Undefined is -1 and Generic is the 0 base.
		/// </summary>
		Generic = 0,

		Bin = 1,

		Container = 2,

		Trailer = 3,
	}

	/// <summary>
	/// Undefined is -1. PreTrip and PostTrip have the same names as EventType members, but the
	/// values differ, so do not cast between the two enums.
	/// </summary>
	public enum QuestionListTypes
	{
		Undefined = -1,

		Generic = 0,

		PreTrip = 1,

		PostTrip = 2,

		Pickup = 3,

		Delivery = 4,
		DeliveryQuestions = Delivery,
		PickupQuestions = Pickup,
	}

	/// <summary>
	/// Template Types.
	/// </summary>
	public enum TripTemplateTypes
	{
		/// <summary>
		/// Implicit values from 0 in the order declared.
		/// </summary>
		Questions,

		TrackableAssetDeclaration,

		Inspection,

		Signature,

		Incident,
		Question = Questions,
		AssetDec = TrackableAssetDeclaration,
		Association = TrackableAssetDeclaration,
	}

	/// <summary>
	/// Undefined is -1. The other categories are pinned from 0.
	/// </summary>
	public enum CategoryTypes
	{
		Undefined = -1,

		Farm = 0,

		Hazard = 1,

		LevelCrossing = 2,

		Mine = 3,

		RestStop = 4,

        FuelStation = 5,
        Fuel = FuelStation,
        Rest = RestStop,
	}

	/// <summary>
	/// Unknown is -1. The other members share names with ListTypes but have their own small values,
	/// so a cast between the enums gives the wrong kind.
	/// </summary>
	public enum ListFleetDefaultsMultiTypes
	{
		Unknown = -1,

		RuleSets = 0,

		Poi = 1,

		TrackableAsset = 2,
		TrackableAssetsLists = TrackableAsset,
	}

	/// <summary>
	/// The codes are pinned and are not in order of name. UNKNOWN is 21 and sits between the dolly
	/// and later semi codes. NO_SECTION, which is 0, means the section could not be determined. New
	/// sections take 34 and above.
	/// </summary>
	public enum MassVehicleSectionTypes
	{
		NO_SECTION = 0,           //!< Not a real section, used to denote we dont know section
		PRIME_1_1 = 1,
		PRIME_1_2 = 2,
		RIGID_1_1 = 3,
		RIGID_1_2 = 4,
		RIGID_1_3 = 5,
		RIGID_2_2 = 6,
		RIGID_2_3 = 7,
		PIG_1 = 8,
		PIG_2 = 9,
		PIG_3 = 10,
		DOG_1_1 = 11,
		DOG_1_2 = 12,
		DOG_2_2 = 13,
		SEMI_1 = 14,
		SEMI_2 = 15,
		SEMI_3 = 16,
		SEMI_2_5TH_WHEEL = 17,
		SEMI_3_5TH_WHEEL = 18,
		DOLLY_2 = 19,
		DOLLY_3 = 20,
		UNKNOWN = 21,            //!< Section that doesn't fit known criteria
		SEMI_4_5TH_WHEEL = 22,
		SEMI_4 = 23,
		PRIME_2_2 = 24,
		DOG_2_3 = 25,
		DOG_3_3 = 26,
		DOG_3_4 = 27,
		DOLLY_1 = 28,
		PRIME_1_1_COMBINED = 29,
		PRIME_1_2_COMBINED = 30,
		PRIME_2_2_COMBINED = 31,
		PRIME_2_3 = 32,
		PRIME_2_3_COMBINED = 33,
		PrimeMover1Dash1 = PRIME_1_1,
		PrimeMover1Dash2 = PRIME_1_2,
		PrimeMover2Dash2 = PRIME_2_2,
		PrimeMover2Dash3_TwinSteer = PRIME_2_3,
		PrimeMover1dash1_CombinedAxleGrp = PRIME_1_1_COMBINED,
		PrimeMover1Dash2_CombinedAxleGrp = PRIME_1_2_COMBINED,
		PrimeMover2Dash2_CombinedAxleGrp = PRIME_2_2_COMBINED,
		PrimeMover2Dash3_CombinedAxleGrp = PRIME_2_3_COMBINED,
		RigidTruck1Dash1 = RIGID_1_1,
		RigidTruck1Dash2 = RIGID_1_2,
		RigidTruck1Dash3 = RIGID_1_3,
		RigidTruck2Dash2 = RIGID_2_2,
		RigidTruck2Dash3 = RIGID_2_3,
		PigTrailer1 = PIG_1,
		PigTrailer2 = PIG_2,
		PigTrailer3 = PIG_3,
		DogTrailer1Dash1 = DOG_1_1,
		DogTrailer1Dash2 = DOG_1_2,
		DogTrailer2Dash2 = DOG_2_2,
		DogTrailer2Dash3 = DOG_2_3,
		DogTrailer3Dash3 = DOG_3_3,
		DogTrailer3Dash4 = DOG_3_4,
		SemiTrailer1 = SEMI_1,
		SemiTrailer2 = SEMI_2,
		SemiTrailer3 = SEMI_3,
		SemiTrailer4 = SEMI_4,
		SemiTrailer2_fifthWheel = SEMI_2_5TH_WHEEL,
		SemiTrailer3_fifthWheel = SEMI_3_5TH_WHEEL,
		SemiTrailer4_fifthWheel = SEMI_4_5TH_WHEEL,
		DolllyTrailer1 = DOLLY_1,
		Dolly2 = DOLLY_2,
		Dolly3 = DOLLY_3,
		PrimeOnePointOneOne = PRIME_1_1,
		PrimeOnePointOneOneCombined = PRIME_1_1_COMBINED,
		PrimeOnePointTwo = PRIME_1_2,
		PrimeTwoPointTwo = PRIME_2_2,
		PrimeTwoPointTwoCombined = PRIME_2_2_COMBINED,
		PrimeTwoPointThree = PRIME_2_3,
		PrimeTwoPointThreeCombined = PRIME_2_3_COMBINED,
		RigidOnePointOne = RIGID_1_1,
		RigidOnePointTwo = RIGID_1_2,
		RigidOnePointThree = RIGID_1_3,
		RigidTwoPointTwo = RIGID_2_2,
		RigidTwoPointThree = RIGID_2_3,
		PigOne = PIG_1,
		PigTwo = PIG_2,
		PigThree = PIG_3,
		Dog_1_1 = DOG_1_1,
		Dog_1_2 = DOG_1_2,
		Dog_2_2 = DOG_2_2,
		Dog_2_3 = DOG_2_3,
		Dog_3_3 = DOG_3_3,
		Dog_3_4 = DOG_3_4,
		SemiOne = SEMI_1,
		SemiTwo = SEMI_2,
		SemiThree = SEMI_3,
		SemiFour = SEMI_4,
		SemiTwo5thWheel = SEMI_2_5TH_WHEEL,
		SemiThree5thWheel = SEMI_3_5TH_WHEEL,
		SemiFour5thWheel = SEMI_4_5TH_WHEEL,
		DollyOne = DOLLY_1,
		DollyTwo = DOLLY_2,
		DollyThree = DOLLY_3,
	}

	/// <summary>
	/// The results of the rules.
	/// </summary>
	public enum RuleResult
	{
		/// <summary>
		/// Implicit values from 0: OK is 0, ACTION is 1 and AUTOMATIC is 2.
		/// </summary>
		OK,

		ACTION,

		AUTOMATIC
	}

	/// <summary>
	/// Required is 0, so a default or zero-filled value means a reference is required.
	/// </summary>
	public enum RefRequiredEnum
	{
		/// <summary>
		/// Ref/Docket Is required.
		/// </summary>
		Required,

		/// <summary>
		/// 'Optional'.
		/// </summary>
		Optional,

		/// <summary>
		/// Prevents user from seeing the field after the leg has arrived.
		/// </summary>
		Hidden
	}
}

/*
 * Maps Windows time zone names to short abbreviations and IANA locations through one fixed table
 * that is searched from the top. GetAbbreviation matches a name against both the standard and the
 * daylight column. On a miss it returns a name without spaces unchanged, or passes the name to
 * CAPViewTimeZone.CalcAbbreviation. GetLocation matches only the standard column and returns null
 * on a miss. Both lookups use ordinal, case-sensitive string equality, so a name must match a
 * table entry exactly, including letter case and spacing. Nothing in the table changes after
 * initialization, so the two lookups need no call order.
 */
using System;

namespace CAPViewInterface
{
	/// <summary>
	/// The Windows time zones: standard and daylight names with their abbreviations, and the
	/// location of each as its IANA zone id.
	/// </summary>
	internal static class Data
	{
		/// <summary>
		/// One row of the table: the Windows standard and daylight display names, the abbreviation
		/// shown for each, and the IANA zone id used as the location. Rows are built only inside
		/// the static initializer of Zones.
		/// </summary>
		private class Zone
		{
			/// <summary>
			/// These are public fields rather than properties, so the lookups read them directly.
			/// Nothing in the class writes to them after construction.
			/// </summary>
			public string StandardName, StandardAbbr, DaylightName, DaylightAbbr, Location;

			/// <summary>
			/// Arguments follow the order of the table columns: standard name, standard
			/// abbreviation, daylight name, daylight abbreviation, location. Swapping two string
			/// arguments still compiles, so a misordered row shows up only as a wrong lookup
			/// result.
			/// </summary>
			public Zone(string _StandardName, string _StandardAbbr, string _DaylightName, string _DaylightAbbr, string _Location)
			{
				StandardName = _StandardName;
				StandardAbbr = _StandardAbbr;
				DaylightName = _DaylightName;
				DaylightAbbr = _DaylightAbbr;
				Location = _Location;
			}
		}

		/// <summary>
		/// The table is searched linearly from the first row, so when a name appears twice the
		/// earlier row wins, and row order is part of the result. Several rows share a location:
		/// Etc/GMT+2 serves both UTC-02 and Mid-Atlantic, and Asia/Kamchatka serves both Russia TZ
		/// 11 and Kamchatka. Many rows share an abbreviation, such as CST for Central, Cuba, China
		/// and Taipei, so neither column can identify a row. The Etc ids use the IANA sign
		/// convention, which is the reverse of the usual offset: the UTC-11 row maps to Etc/GMT+11
		/// and UTC+12 maps to Etc/GMT-12.
		/// </summary>
		private static readonly Zone[] Zones = new Zone[]
		{
			new Zone("Dateline Standard Time", "BIT", "Dateline Daylight Time", "BIT", "Etc/GMT+12"),
			new Zone("UTC-11", "SST", "UTC-11", "SST", "Etc/GMT+11"),
			new Zone("Aleutian Standard Time", "HST", "Aleutian Daylight Time", "HDT", "America/Adak"),
			new Zone("Hawaiian Standard Time", "HST", "Hawaiian Daylight Time", "HDT", "Pacific/Honolulu"),
			new Zone("Marquesas Standard Time", "MART", "Marquesas Daylight Time", "MART", "Pacific/Marquesas"),
			new Zone("Alaskan Standard Time", "AKST", "Alaskan Daylight Time", "AKDT", "America/Anchorage"),
			new Zone("UTC-09", "GAMT", "UTC-09", "GAMT", "Etc/GMT+9"),
			new Zone("Pacific Standard Time (Mexico)", "PST", "Pacific Daylight Time (Mexico)", "PDT", "America/Tijuana"),
			new Zone("UTC-08", "PST", "UTC-08", "PST", "Etc/GMT+8"),
			new Zone("Pacific Standard Time", "PST", "Pacific Daylight Time", "PDT", "America/Los_Angeles"),
			new Zone("US Mountain Standard Time", "MST", "US Mountain Daylight Time", "MDT", "America/Phoenix"),
			new Zone("Mountain Standard Time (Mexico)", "MST", "Mountain Daylight Time (Mexico)", "MDT", "America/Chihuahua"),
			new Zone("Mountain Standard Time", "MST", "Mountain Daylight Time", "MDT", "America/Denver"),
			new Zone("Yukon Standard Time", "MST", "Yukon Daylight Time", "MST", "America/Whitehorse"),
			new Zone("Central America Standard Time", "CST", "Central America Daylight Time", "CDT", "America/Guatemala"),
			new Zone("Central Standard Time", "CST", "Central Daylight Time", "CDT", "America/Chicago"),
			new Zone("Easter Island Standard Time", "EAST", "Easter Island Daylight Time", "EASST", "Pacific/Easter"),
			new Zone("Central Standard Time (Mexico)", "CST", "Central Daylight Time (Mexico)", "CDT", "America/Mexico_City"),
			new Zone("Canada Central Standard Time", "CST", "Canada Central Daylight Time", "CDT", "America/Regina"),
			new Zone("SA Pacific Standard Time", "COT", "SA Pacific Daylight Time", "COST", "America/Bogota"),
			new Zone("Eastern Standard Time (Mexico)", "EST", "Eastern Daylight Time (Mexico)", "EDT", "America/Cancun"),
			new Zone("Eastern Standard Time", "EST", "Eastern Daylight Time", "EDT", "America/New_York"),
			new Zone("Haiti Standard Time", "EST", "Haiti Daylight Time", "EDT", "America/Port-au-Prince"),
			new Zone("Cuba Standard Time", "CST", "Cuba Daylight Time", "CDT", "America/Havana"),
			new Zone("US Eastern Standard Time", "EST", "US Eastern Daylight Time", "EDT", "America/Indianapolis"),
			new Zone("Turks And Caicos Standard Time", "EST", "Turks And Caicos Daylight Time", "EDT", "America/Grand_Turk"),
			new Zone("Paraguay Standard Time", "PYT", "Paraguay Daylight Time", "PYST", "America/Asuncion"),
			new Zone("Atlantic Standard Time", "AST", "Atlantic Daylight Time", "ADT", "America/Halifax"),
			new Zone("Venezuela Standard Time", "VET", "Venezuela Daylight Time", "VET", "America/Caracas"),
			new Zone("Central Brazilian Standard Time", "AMT", "Central Brazilian Daylight Time", "AMST", "America/Cuiaba"),
			new Zone("SA Western Standard Time", "BOT", "SA Western Daylight Time", "BOT", "America/La_Paz"),
			new Zone("Pacific SA Standard Time", "CLT", "Pacific SA Daylight Time", "CLST", "America/Santiago"),
			new Zone("Newfoundland Standard Time", "NST", "Newfoundland Daylight Time", "NDT", "America/St_Johns"),
			new Zone("Tocantins Standard Time", "BRT", "Tocantins Daylight Time", "BRT", "America/Araguaina"),
			new Zone("E. South America Standard Time", "BRT", "E. South America Daylight Time", "BRST", "America/Sao_Paulo"),
			new Zone("SA Eastern Standard Time", "GFT", "SA Eastern Daylight Time", "GFT", "America/Cayenne"),
			new Zone("Argentina Standard Time", "ART", "Argentina Daylight Time", "ARST", "America/Buenos_Aires"),
			new Zone("Greenland Standard Time", "WGT", "Greenland Daylight Time", "WGST", "America/Godthab"),
			new Zone("Montevideo Standard Time", "UYT", "Montevideo Daylight Time", "UYST", "America/Montevideo"),
			new Zone("Magallanes Standard Time", "CLT", "Magallanes Daylight Time", "CLT", "America/Punta_Arenas"),
			new Zone("Saint Pierre Standard Time", "PMST", "Saint Pierre Daylight Time", "PMDT", "America/Miquelon"),
			new Zone("Bahia Standard Time", "BRT", "Bahia Daylight Time", "BRST", "America/Bahia"),
			new Zone("UTC-02", "GST", "UTC-02", "GST", "Etc/GMT+2"),
			new Zone("Mid-Atlantic Standard Time", "GST", "Mid-Atlantic Daylight Time", "GST", "Etc/GMT+2"),
			new Zone("Azores Standard Time", "AZOT", "Azores Daylight Time", "AZOST", "Atlantic/Azores"),
			new Zone("Cape Verde Standard Time", "CVT", "Cape Verde Daylight Time", "CVT", "Atlantic/Cape_Verde"),
			new Zone("Coordinated Universal Time", "UTC", "Coordinated Universal Time", "UTC", "Etc/UTC"),
			new Zone("GMT Standard Time", "GMT", "GMT Daylight Time", "BST", "Europe/London"),
			new Zone("Greenwich Standard Time", "GMT", "Greenwich Daylight Time", "GMT", "Atlantic/Reykjavik"),
			new Zone("Sao Tome Standard Time", "GMT", "Sao Tome Daylight Time", "GMT", "Africa/Sao_Tome"),
			new Zone("Morocco Standard Time", "WET", "Morocco Daylight Time", "WEST", "Africa/Casablanca"),
			new Zone("W. Europe Standard Time", "CET", "W. Europe Daylight Time", "CEST", "Europe/Berlin"),
			new Zone("Central Europe Standard Time", "CET", "Central Europe Daylight Time", "CEST", "Europe/Budapest"),
			new Zone("Romance Standard Time", "CET", "Romance Daylight Time", "CEST", "Europe/Paris"),
			new Zone("Central European Standard Time", "CET", "Central European Daylight Time", "CEST", "Europe/Warsaw"),
			new Zone("W. Central Africa Standard Time", "WAT", "W. Central Africa Daylight Time", "WAT", "Africa/Lagos"),
			new Zone("Jordan Standard Time", "EET", "Jordan Daylight Time", "EEST", "Asia/Amman"),
			new Zone("GTB Standard Time", "EET", "GTB Daylight Time", "EEST", "Europe/Bucharest"),
			new Zone("Middle East Standard Time", "EET", "Middle East Daylight Time", "EEST", "Asia/Beirut"),
			new Zone("Egypt Standard Time", "EET", "Egypt Daylight Time", "EEST", "Africa/Cairo"),
			new Zone("E. Europe Standard Time", "EET", "E. Europe Daylight Time", "EEST", "Europe/Chisinau"),
			new Zone("Syria Standard Time", "EET", "Syria Daylight Time", "EEST", "Asia/Damascus"),
			new Zone("West Bank Standard Time", "EET", "West Bank Daylight Time", "EEST", "Asia/Hebron"),
			new Zone("South Africa Standard Time", "SAST", "South Africa Daylight Time", "SAST", "Africa/Johannesburg"),
			new Zone("FLE Standard Time", "EET", "FLE Daylight Time", "EEST", "Europe/Kiev"),
			new Zone("Israel Standard Time", "IST", "Israel Daylight Time", "IDT", "Asia/Jerusalem"),
			new Zone("South Sudan Standard Time", "CAT", "South Sudan Daylight Time", "CAT", "Africa/Juba"),
			new Zone("Kaliningrad Standard Time", "EET", "Kaliningrad Daylight Time", "EET", "Europe/Kaliningrad"),
			new Zone("Sudan Standard Time", "CAT", "Sudan Daylight Time", "CAT", "Africa/Khartoum"),
			new Zone("Libya Standard Time", "EET", "Libya Daylight Time", "EET", "Africa/Tripoli"),
			new Zone("Namibia Standard Time", "CAT", "Namibia Daylight Time", "CAT", "Africa/Windhoek"),
			new Zone("Arabic Standard Time", "AST", "Arabic Daylight Time", "ADT", "Asia/Baghdad"),
			new Zone("Turkey Standard Time", "TRT", "Turkey Daylight Time", "TRT", "Europe/Istanbul"),
			new Zone("Arab Standard Time", "AST", "Arab Daylight Time", "ADT", "Asia/Riyadh"),
			new Zone("Belarus Standard Time", "MSK", "Belarus Daylight Time", "MSK", "Europe/Minsk"),
			new Zone("Russian Standard Time", "MSK", "Russian Daylight Time", "MSD", "Europe/Moscow"),
			new Zone("E. Africa Standard Time", "EAT", "E. Africa Daylight Time", "EAT", "Africa/Nairobi"),
			new Zone("Volgograd Standard Time", "MSK", "Volgograd Daylight Time", "MSK", "Europe/Volgograd"),
			new Zone("Iran Standard Time", "IRST", "Iran Daylight Time", "IRDT", "Asia/Tehran"),
			new Zone("Arabian Standard Time", "GST", "Arabian Daylight Time", "GST", "Asia/Dubai"),
			new Zone("Astrakhan Standard Time", "SAMT", "Astrakhan Daylight Time", "SAMT", "Europe/Astrakhan"),
			new Zone("Azerbaijan Standard Time", "AZT", "Azerbaijan Daylight Time", "AZST", "Asia/Baku"),
			new Zone("Russia TZ 3 Standard Time", "SAMT", "Russia TZ 3 Daylight Time", "SAMT", "Europe/Samara"),
			new Zone("Mauritius Standard Time", "MUT", "Mauritius Daylight Time", "MUT", "Indian/Mauritius"),
			new Zone("Saratov Standard Time", "SAMT", "Saratov Daylight Time", "SAMT", "Europe/Saratov"),
			new Zone("Georgian Standard Time", "GET", "Georgian Daylight Time", "GET", "Asia/Tbilisi"),
			new Zone("Caucasus Standard Time", "AMT", "Caucasus Daylight Time", "AMST", "Asia/Yerevan"),
			new Zone("Afghanistan Standard Time", "AFT", "Afghanistan Daylight Time", "AFT", "Asia/Kabul"),
			new Zone("West Asia Standard Time", "UZT", "West Asia Daylight Time", "UZT", "Asia/Tashkent"),
			new Zone("Ekaterinburg Standard Time", "YEKT", "Ekaterinburg Daylight Time", "YEKST", "Asia/Yekaterinburg"),
			new Zone("Pakistan Standard Time", "PKT", "Pakistan Daylight Time", "PKST", "Asia/Karachi"),
			new Zone("Qyzylorda Standard Time", "QYZT", "Qyzylorda Daylight Time", "QYZT", "Asia/Qyzylorda"),
			new Zone("India Standard Time", "IST", "India Daylight Time", "IST", "Asia/Calcutta"),
			new Zone("Sri Lanka Standard Time", "SLST", "Sri Lanka Daylight Time", "SLST", "Asia/Colombo"),
			new Zone("Nepal Standard Time", "NPT", "Nepal Daylight Time", "NPT", "Asia/Katmandu"),
			new Zone("Central Asia Standard Time", "ALMT", "Central Asia Daylight Time", "ALMT", "Asia/Almaty"),
			new Zone("Bangladesh Standard Time", "BST", "Bangladesh Daylight Time", "BDST", "Asia/Dhaka"),
			new Zone("Omsk Standard Time", "OMST", "Omsk Daylight Time", "OMSST", "Asia/Omsk"),
			new Zone("Myanmar Standard Time", "MMT", "Myanmar Daylight Time", "MMT", "Asia/Rangoon"),
			new Zone("SE Asia Standard Time", "ICT", "SE Asia Daylight Time", "ICT", "Asia/Bangkok"),
			new Zone("Altai Standard Time", "KRAT", "Altai Daylight Time", "KRAT", "Asia/Barnaul"),
			new Zone("W. Mongolia Standard Time", "HOVT", "W. Mongolia Daylight Time", "HOVST", "Asia/Hovd"),
			new Zone("North Asia Standard Time", "KRAT", "North Asia Daylight Time", "KRAST", "Asia/Krasnoyarsk"),
			new Zone("N. Central Asia Standard Time", "NOVT", "N. Central Asia Daylight Time", "NOVST", "Asia/Novosibirsk"),
			new Zone("Tomsk Standard Time", "KRAT", "Tomsk Daylight Time", "KRAT", "Asia/Tomsk"),
			new Zone("China Standard Time", "CST", "China Daylight Time", "CDT", "Asia/Shanghai"),
			new Zone("North Asia East Standard Time", "IRKT", "North Asia East Daylight Time", "IRKST", "Asia/Irkutsk"),
			new Zone("Malay Peninsula Standard Time", "SGT", "Malay Peninsula Daylight Time", "SGT", "Asia/Singapore"),
			new Zone("W. Australia Standard Time", "AWST", "W. Australia Daylight Time", "AWDT", "Australia/Perth"),
			new Zone("Taipei Standard Time", "CST", "Taipei Daylight Time", "CDT", "Asia/Taipei"),
			new Zone("Ulaanbaatar Standard Time", "ULAT", "Ulaanbaatar Daylight Time", "ULAST", "Asia/Ulaanbaatar"),
			new Zone("Aus Central W. Standard Time", "ACWST", "Aus Central W. Daylight Time", "ACWST", "Australia/Eucla"),
			new Zone("Transbaikal Standard Time", "YAKT", "Transbaikal Daylight Time", "YAKT", "Asia/Chita"),
			new Zone("Tokyo Standard Time", "JST", "Tokyo Daylight Time", "JDT", "Asia/Tokyo"),
			new Zone("North Korea Standard Time", "KST", "North Korea Daylight Time", "KST", "Asia/Pyongyang"),
			new Zone("Korea Standard Time", "KST", "Korea Daylight Time", "KDT", "Asia/Seoul"),
			new Zone("Yakutsk Standard Time", "YAKT", "Yakutsk Daylight Time", "YAKST", "Asia/Yakutsk"),
			new Zone("Cen. Australia Standard Time", "ACST", "Cen. Australia Daylight Time", "ACDT", "Australia/Adelaide"),
			new Zone("AUS Central Standard Time", "ACST", "AUS Central Daylight Time", "ACDT", "Australia/Darwin"),
			new Zone("E. Australia Standard Time", "AEST", "E. Australia Daylight Time", "AEDT", "Australia/Brisbane"),
			new Zone("AUS Eastern Standard Time", "AEST", "AUS Eastern Daylight Time", "AEDT", "Australia/Sydney"),
			new Zone("West Pacific Standard Time", "ChST", "West Pacific Daylight Time", "ChST", "Pacific/Port_Moresby"),
			new Zone("Tasmania Standard Time", "AEST", "Tasmania Daylight Time", "AEDT", "Australia/Hobart"),
			new Zone("Vladivostok Standard Time", "VLAT", "Vladivostok Daylight Time", "VLAST", "Asia/Vladivostok"),
			new Zone("Lord Howe Standard Time", "LHST", "Lord Howe Daylight Time", "LHDT", "Australia/Lord_Howe"),
			new Zone("Bougainville Standard Time", "BST", "Bougainville Daylight Time", "BST", "Pacific/Bougainville"),
			new Zone("Russia TZ 10 Standard Time", "SRET", "Russia TZ 10 Daylight Time", "SRET", "Asia/Srednekolymsk"),
			new Zone("Magadan Standard Time", "MAGT", "Magadan Daylight Time", "MAGST", "Asia/Magadan"),
			new Zone("Norfolk Standard Time", "NFT", "Norfolk Daylight Time", "NFDT", "Pacific/Norfolk"),
			new Zone("Sakhalin Standard Time", "SAKT", "Sakhalin Daylight Time", "SAKT", "Asia/Sakhalin"),
			new Zone("Central Pacific Standard Time", "SBT", "Central Pacific Daylight Time", "SBT", "Pacific/Guadalcanal"),
			new Zone("Russia TZ 11 Standard Time", "PETT", "Russia TZ 11 Daylight Time", "PETT", "Asia/Kamchatka"),
			new Zone("New Zealand Standard Time", "NZST", "New Zealand Daylight Time", "NZDT", "Pacific/Auckland"),
			new Zone("UTC+12", "FJT", "UTC+12", "FJT", "Etc/GMT-12"),
			new Zone("Fiji Standard Time", "FJT", "Fiji Daylight Time", "FJST", "Pacific/Fiji"),
			new Zone("Kamchatka Standard Time", "PETT", "Kamchatka Daylight Time", "PETST", "Asia/Kamchatka"),
			new Zone("Chatham Islands Standard Time", "CHAST", "Chatham Islands Daylight Time", "CHADT", "Pacific/Chatham"),
			new Zone("UTC+13", "PHOT", "UTC+13", "PHOT", "Etc/GMT-13"),
			new Zone("Tonga Standard Time", "TOT", "Tonga Daylight Time", "TOST", "Pacific/Tongatapu"),
			new Zone("Samoa Standard Time", "WST", "Samoa Daylight Time", "WSDT", "Pacific/Apia"),
			new Zone("Line Islands Standard Time", "LINT", "Line Islands Daylight Time", "LINT", "Pacific/Kiritimati"),
		};

		/// <summary>
		/// Gives the abbreviation of a standard or daylight name. A one-word name is already an
		/// abbreviation and comes back as it is; any other unknown name is abbreviated by its
		/// initials.
		/// </summary>
		public static string GetAbbreviation(string TZName)
		{
			// Each row is checked against both name columns before the loop moves on, so the first
			// row that holds the name in either column decides the result.
			foreach(Zone z in Zones)
			{
				// The match is exact and case-sensitive. 'pacific standard time' matches no row
				// here, and because it contains spaces it falls through to the initials fallback
				// below.
				if(z.StandardName == TZName)
				{
					// Example: 'Mountain Standard Time' stops at its own row and returns MST
					// without reaching the later rows.
					return z.StandardAbbr;
				}
				// Rows such as UTC-11 have the same text in both name columns, so the standard
				// check above matches first. The result is the same here because both
				// abbreviations in those rows are also equal.
				if(z.DaylightName == TZName)
				{
					// Example: 'GMT Daylight Time' returns BST, although the standard abbreviation
					// in that row is GMT. Where a row gives the same abbreviation in both columns,
					// as Turkey does with TRT, the standard and daylight names both return it.
					return z.DaylightAbbr;
				}
			}
			// This is reached only when no row matched. TZName must not be null: the loop above
			// compares null without error, but this call would throw NullReferenceException.
			if(TZName.IndexOf(' ') < 0)
			{
				// A name with no space, such as 'UTC' or 'EST', is treated as an abbreviation
				// already and returned unchanged, even if no row lists it.
				return TZName;
			}
			// Any other unmatched name, for example 'Mars Standard Time', is passed to
			// CAPViewTimeZone.CalcAbbreviation, so the result for names outside the table depends
			// entirely on that method.
			return CAPViewTimeZone.CalcAbbreviation(TZName);
		}

		/// <summary>Gives the IANA location of a known standard name, else null.</summary>
		public static string GetLocation(string StandardName)
		{
			// Only the standard column is searched, so 'Pacific Daylight Time' returns null even
			// though its row has a location.
			foreach(Zone z in Zones)
			{
				// This uses the same exact, case-sensitive comparison as GetAbbreviation, and the
				// first matching row wins.
				if(z.StandardName == StandardName)
				{
					// Example: 'Dateline Standard Time' gives Etc/GMT+12, and 'Coordinated
					// Universal Time' gives Etc/UTC.
					return z.Location;
				}
			}
			// A null or unknown name gives null rather than a default zone, so callers must check
			// the result before using it as a zone id.
			return null;
		}
	}
}

/*
 * Describes a System.TimeZone as text: either a short label with hour offsets or an XML time-zone
 * element listing upcoming daylight-saving periods. Both outputs first decide whether daylight
 * saving applies this year. They then read the UTC offset just before and a day after the
 * transition starts, giving the standard and daylight bias. Abbreviations come from static lookups
 * that pass names to Data.
 */
using System;
using System.Text;
using System.Globalization;

namespace CAPViewInterface
{
	public class CAPViewTimeZone
	{
		/// <summary>
		/// Zone supplied at construction; instance methods read it and never change it.
		/// </summary>
		System.TimeZone TimeZone;

		public static string GetLocation(string StandardName)
		{
			return Data.GetLocation(StandardName);
		}

		public static string GetAbbreviation(string TZName)
		{
			return Data.GetAbbreviation(TZName);
		}

		public CAPViewTimeZone(System.TimeZone tz)
		{
			TimeZone = tz;
		}

		/// <summary>This method cannot always calc names well, use GetAbbreviation instead.</summary>
		/// <param name="FullName"></param>
		/// <returns></returns>
		internal static string CalcAbbreviation(string FullName)
		{
			// Empty entries are dropped, so each word has a first character; 'Eastern Standard
			// Time' gives 'EST'.
			string[] Words = FullName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			StringBuilder sb = new StringBuilder();
			foreach(string s in Words)
			{
				sb.Append(s[0]);
			}
			return sb.ToString();
		}

		/// <summary>Returns a user-friendly description of this TimeZone.</summary>
		/// <remarks>Example returned value is 'EST (-5)' or 'EST/EDT (-5/-4)'.</remarks>
		/// <returns></returns>
		public string ToDescription()
		{
			bool DaylightSavingsTimeValid = (TimeZone.DaylightName != null) && (TimeZone.DaylightName.Length > 0);
			System.Globalization.DaylightTime DstDelta = TimeZone.GetDaylightChanges(DateTime.Now.Year);
			// A transition year below 1000 means there are no usable dates for this year, so
			// daylight output is suppressed.
			if(DstDelta.Start.Year < 1000 || DstDelta.End.Year < 1000)
			{
				DaylightSavingsTimeValid = false;
			}

			DateTime Start = DstDelta.Start;
			// Both samples start from the transition start; when daylight saving is off they stay
			// equal, so both biases match.
			DateTime End   = DstDelta.Start;
			if(DaylightSavingsTimeValid)
			{
				// One minute before the change is still standard time; one day and a minute after
				// it is daylight time.
				Start = DstDelta.Start - new TimeSpan(0, 1, 0);
				End   = DstDelta.Start + new TimeSpan(1, 1, 0);
			}

			string StandardAbbr = GetAbbreviation(TimeZone.StandardName);
			string DaylightAbbr = DaylightSavingsTimeValid ? GetAbbreviation(TimeZone.DaylightName) : StandardAbbr;

			// Offsets are whole seconds, e.g. -18000 for five hours behind UTC.
			int StandardBias = (int) TimeZone.GetUtcOffset(Start).TotalSeconds;
			int DaylightBias = (int) TimeZone.GetUtcOffset(End).TotalSeconds;

			if(DaylightSavingsTimeValid)
			{
				// Biases are shown in hours, so -18000 s shows as -5 and +19800 s as 5.5.
				return StandardAbbr + "/" + DaylightAbbr + " (" + StandardBias/3600.0 + "/" + DaylightBias/3600.0 + ")";
			}
			return StandardAbbr + " (" + StandardBias/3600.0 + ")";
		}

		public override string ToString()
		{
			// The default output lists two years of daylight periods.
			return ToString(2);
		}

		public string ToString(int MaximumYears)
		{
			bool DaylightSavingsTimeValid = (TimeZone.DaylightName != null) && (TimeZone.DaylightName.Length > 0);
			System.Globalization.DaylightTime DstDelta = TimeZone.GetDaylightChanges(DateTime.Now.Year);
			if(DstDelta.Start.Year < 1000 || DstDelta.End.Year < 1000)
			{
				DaylightSavingsTimeValid = false;
			}

			DateTime Start = DstDelta.Start;
			DateTime End   = DstDelta.Start;
			if(DaylightSavingsTimeValid)
			{
				Start = DstDelta.Start - new TimeSpan(0, 1, 0);
				End   = DstDelta.Start + new TimeSpan(1, 1, 0);
			}

			string StandardAbbr = GetAbbreviation(TimeZone.StandardName);
			string DaylightAbbr = DaylightSavingsTimeValid ? GetAbbreviation(TimeZone.DaylightName) : StandardAbbr;

			int StandardBias = (int) TimeZone.GetUtcOffset(Start).TotalSeconds;
			int DaylightBias = (int) TimeZone.GetUtcOffset(End).TotalSeconds;

			StringBuilder sb = new StringBuilder();

			sb.Append(string.Format("<time-zone abbr=\"{0}\" dst-abbr=\"{1}\" bias=\"{2}\" dst-bias=\"{3}\">\n", StandardAbbr, DaylightAbbr, StandardBias, DaylightBias));

			if(DaylightSavingsTimeValid)
			{
				int CurrentYear = DateTime.Now.Year;
				// At most eight years are written, whatever MaximumYears asks; zero or a negative
				// value gives none.
				for(int I=0; I<8 && I<MaximumYears; I++)
				{
					DstDelta = TimeZone.GetDaylightChanges(CurrentYear);

					// Times are converted to UTC and written in round-trip 'o' format.
					sb.Append(string.Format("\t<dst-period start=\"{0}\" end=\"{1}\"/>\n", DstDelta.Start.ToUniversalTime().ToString("o"), DstDelta.End.ToUniversalTime().ToString("o")));

					CurrentYear++;
				}
			}

			sb.Append("</time-zone>");
			return sb.ToString();

		}

	}

}

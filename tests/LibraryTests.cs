/*
 * Unit tests for library helpers that need no attached device: time-zone descriptions and their
 * XML export, zone-name abbreviations and locations, word wrapping, path trimming, indentation,
 * elapsed-time and XML attribute helpers, and extraction of a device ID from a device path. Each
 * test builds its inputs directly and checks the returned strings or parsed XML, so the tests
 * share no state and can run in any order.
 */
using System;
using System.Globalization;
using System.Xml;
using CAPViewInterface;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        /// <summary>A zone at UTC-5, with daylight time at UTC-4 from March to November when Daylight is set.</summary>
        private class TestZone : TimeZone
        {
            /// <summary>
            /// When false, GetDaylightChanges returns a zero delta, which the base TimeZone treats
            /// as no daylight time, so every offset is -5 hours.
            /// </summary>
            private readonly bool Daylight;
            public TestZone(bool Daylight) { this.Daylight = Daylight; }
            /// <summary>
            /// With Daylight the full names are returned for the abbreviation lookup to shorten;
            /// without it StandardName is already short and DaylightName is empty, and the
            /// no-daylight test expects dst-abbr to repeat EST.
            /// </summary>
            public override string StandardName { get { return Daylight ? "Eastern Standard Time" : "EST"; } }
            public override string DaylightName { get { return Daylight ? "Eastern Daylight Time" : ""; } }
            public override DaylightTime GetDaylightChanges(int year)
            {
                if (!Daylight)
                    return new DaylightTime(DateTime.MinValue, DateTime.MinValue, TimeSpan.Zero);
                // Fixed dates each year, 8 March 02:00 to 1 November 02:00 with a one-hour shift,
                // so period start dates are predictable in the XML checks.
                return new DaylightTime(new DateTime(year, 3, 8, 2, 0, 0), new DateTime(year, 11, 1, 2, 0, 0), TimeSpan.FromHours(1));
            }
            public override TimeSpan GetUtcOffset(DateTime time)
            {
                // The base class's IsDaylightSavingTime consults GetDaylightChanges, so a July
                // time gives -4 hours and a January time -5.
                return TimeSpan.FromHours(IsDaylightSavingTime(time) ? -4 : -5);
            }
            /// <summary>
            /// Subtracting a negative offset adds hours: 12:00 in January at -5 becomes 17:00 UTC.
            /// </summary>
            public override DateTime ToUniversalTime(DateTime time) { return time - GetUtcOffset(time); }
        }

        [Fact]
        public void TimeZoneWithDaylightTime()
        {
            CAPViewTimeZone Zone = new CAPViewTimeZone(new TestZone(true));
            // The expected text pairs the standard and daylight abbreviations with their offsets
            // in whole hours.
            Assert.Equal("EST/EDT (-5/-4)", Zone.ToDescription());

            XmlDocument Doc = new XmlDocument();
            Doc.LoadXml(Zone.ToString(3));
            Assert.Equal("EST", Doc.DocumentElement.GetAttribute("abbr"));
            Assert.Equal("EDT", Doc.DocumentElement.GetAttribute("dst-abbr"));
            // Biases are in seconds: -5 hours is -18000 and -4 hours is -14400.
            Assert.Equal("-18000", Doc.DocumentElement.GetAttribute("bias"));
            Assert.Equal("-14400", Doc.DocumentElement.GetAttribute("dst-bias"));
            // An argument of 3 yields three dst-period elements, and the second is expected to
            // begin on 8 March of the year after the current one.
            Assert.Equal(3, Doc.GetElementsByTagName("dst-period").Count);
            Assert.StartsWith((DateTime.Now.Year + 1) + "-03-08T", ((XmlElement)Doc.GetElementsByTagName("dst-period")[1]).GetAttribute("start"));

            Doc.LoadXml(Zone.ToString(20));
            // An argument of 20 yields eight periods, so the argument is not simply the number of
            // periods.
            Assert.Equal(8, Doc.GetElementsByTagName("dst-period").Count);
        }

        [Fact]
        public void TimeZoneWithoutDaylightTime()
        {
            CAPViewTimeZone Zone = new CAPViewTimeZone(new TestZone(false));
            Assert.Equal("EST (-5)", Zone.ToDescription());
            // Without daylight time both abbreviations and both biases are equal and the element
            // has no dst-period children.
            Assert.Equal("<time-zone abbr=\"EST\" dst-abbr=\"EST\" bias=\"-18000\" dst-bias=\"-18000\">\n</time-zone>", Zone.ToString(2));
        }

        [Fact]
        public void AbbreviationsAndLocations()
        {
            // Known zone names map to fixed abbreviations, an already short name passes through,
            // and an unknown name falls back to the initials of its words, so Made Up Standard
            // Time gives MUST.
            Assert.Equal("EST", CAPViewTimeZone.GetAbbreviation("Eastern Standard Time"));
            Assert.Equal("CEST", CAPViewTimeZone.GetAbbreviation("W. Europe Daylight Time"));
            Assert.Equal("CET", CAPViewTimeZone.GetAbbreviation("CET"));
            Assert.Equal("MUST", CAPViewTimeZone.GetAbbreviation("Made Up Standard Time"));
            Assert.Equal("America/New_York", CAPViewTimeZone.GetLocation("Eastern Standard Time"));
            // Only a standard zone name maps to a location; its daylight name gives null.
            Assert.Null(CAPViewTimeZone.GetLocation("Eastern Daylight Time"));
        }

        [Fact]
        public void Wordwrap()
        {
            // With width 8, "one two" is 7 characters and fits, so "three" moves to the next line.
            Assert.Equal("one two\nthree", CIUtility.Wordwrap("one two three", 8, false));
            // When the last argument is true the existing break is kept; when false, as in the
            // next assertion, it becomes a space and the text fits in 20.
            Assert.Equal("one\ntwo three", CIUtility.Wordwrap("one\ntwo three", 9, true));
            Assert.Equal("one two three", CIUtility.Wordwrap("one\ntwo three", 20, false));
            // A word longer than the width gets a line of its own instead of being split.
            Assert.Equal("ab\nlongword\ncd", CIUtility.Wordwrap("ab longword cd", 4, false));
            // A width of zero is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => CIUtility.Wordwrap("text", 0, false));
        }

        [Fact]
        public void SmallUtilities()
        {
            // Trailing backslashes, slashes and spaces are all trimmed, so a string of only
            // backslashes becomes empty.
            Assert.Equal("E:", CIUtility.StripTrailingSlash(@"E:\ /"));
            Assert.Equal("", CIUtility.StripTrailingSlash(@"\\"));
            Assert.Equal("   ", CIUtility.Indent(3));
            // The start is a value from Environment.TickCount; a start 1000 ms in the past must
            // give between 1000 and 60000.
            Assert.InRange(CIUtility.ElapsedTicks(Environment.TickCount - 1000), 1000, 60000);
            XmlDocument Doc = new XmlDocument();
            // A null value is written as the literal text (null) instead of an empty attribute.
            Assert.Equal("(null)", CIUtility.CreateAttribute(Doc, "a", null).Value);
            Assert.Equal("v", CIUtility.CreateAttribute(Doc, "a", "v").Value);
        }

        [Fact]
        public void PNPDeviceIDFromDevicePath()
        {
            Assert.Equal("disk&ven_k&a&prod_cap-view&rev_0316", USBInterface.GetExpectedPNPString());
            // The path prefix and the final segment are dropped, and the remaining ID is kept only
            // when it names the camera's hardware string.
            Assert.Equal(@"usbstor#disk&ven_k&a&prod_cap-view&rev_0316#3e1900061aa4&0",
                CAPViewDevice.PNPDeviceIDFromPath(@"\\?\usbstor#disk&ven_k&a&prod_cap-view&rev_0316#3e1900061aa4&0#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}"));
            // A different vendor gives an empty string.
            Assert.Equal("", CAPViewDevice.PNPDeviceIDFromPath(@"\\?\usbstor#disk&ven_other&prod_x&rev_1#1#{guid}"));
            // An empty instance segment and, in the next assertion, a path lacking the final
            // segment also give an empty string.
            Assert.Equal("", CAPViewDevice.PNPDeviceIDFromPath(@"\\?\usbstor#disk&ven_k&a&prod_cap-view&rev_0316#"));
            Assert.Equal("", CAPViewDevice.PNPDeviceIDFromPath(@"\\?\usbstor#disk&ven_k&a&prod_cap-view&rev_0316#serial"));
        }
    }
}

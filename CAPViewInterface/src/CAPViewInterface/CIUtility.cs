using System;
using System.Xml;
using System.Text;

namespace CAPViewInterface
{
	public class CIUtility
	{
		/// <summary>
		/// Returns milliseconds since FromTick, also across the TickCount wrap from int.MaxValue to
		/// int.MinValue.
		/// </summary>
		public static int ElapsedTicks(int FromTick)
		{
			int Now = Environment.TickCount;

			int Elapsed = Now - FromTick;
			if(Elapsed < 0)
			{	//Wrap-around condition.
				return int.MaxValue - FromTick + (Now-int.MinValue);
			}
			return Elapsed;
		}

		public static string StripTrailingSlash(string From)
		{
			int Offset = From.Length;
			// Removes trailing spaces and both kinds of slash; for example "E:\ " gives "E:".
			while(Offset > 0 && (From[Offset-1] == ' ' || From[Offset-1]=='\\' || From[Offset-1]=='/'))
			{
				Offset--;
			}
			return From.Substring(0, Offset);
		}

		public static string Wordwrap(string Text, int MaxLine, bool RetainExisting)
		{
			// A negative MaxLine is not rejected here.
			if(MaxLine == 0)
			{
				throw new ArgumentException("MaxLine must be greater than zero.");
			}

			string ToWordwrap = Text;
			if(!RetainExisting)
			{
				ToWordwrap = Text.Replace('\n', ' ').Replace('\r', ' ');
			}

			StringBuilder sb = new StringBuilder(Text.Length + Text.Length/MaxLine);

			int End = 0;
			
			int NextEndIndex = ToWordwrap.IndexOf('\n');
			while(End < ToWordwrap.Length)
			{
				if((End + MaxLine) >= ToWordwrap.Length)
				{	//The rest of the string is smaller than one line.
					sb.Append(ToWordwrap.Substring(End));
					break;
				}

				int EndIndex = End + MaxLine;
				// An existing newline inside the next line ends that line there and is kept.
				if(RetainExisting && NextEndIndex >= End && NextEndIndex < EndIndex)
				{
					EndIndex = NextEndIndex;
					sb.Append(ToWordwrap.Substring(End, EndIndex-End+1));
					End = NextEndIndex+1;
					NextEndIndex = ToWordwrap.IndexOf('\n', End);
					continue;
				}


				while(EndIndex > End)
				{
					if(ToWordwrap[EndIndex] == ' ') //Found a right word wrap location.
					{
						break;
					}
					EndIndex--;
				}

				// No space was found within the line, so the word is kept whole and the break
				// moves to the next space or kept newline after it.
				if(EndIndex == End)
				{	//Infinite loop without a two-step solution.
					EndIndex = End+MaxLine; //Proceed to the end of the current word.
					for( ; EndIndex < ToWordwrap.Length ; EndIndex++)
					{
						if(ToWordwrap[EndIndex] == ' ' || EndIndex == NextEndIndex)
						{
							break;
						}
					}
					if(EndIndex >= ToWordwrap.Length)
					{
						sb.Append(ToWordwrap.Substring(End));
						break;
					}
				}

				sb.Append(ToWordwrap.Substring(End, EndIndex-End));
				sb.Append('\n');
				// The break character, a space or a kept newline, is skipped; the newline appended
				// above stands in its place.
				End = EndIndex+1; //Skip the space or newline.
				if(EndIndex == NextEndIndex)
				{
					NextEndIndex = ToWordwrap.IndexOf('\n', End);
				}
			}

			return sb.ToString();

		}

		public static string Indent(int Sp)
		{
			StringBuilder sb = new StringBuilder();
			for(int i=0; i < Sp; i++)
			{
				sb.Append(" ");
			}
			return sb.ToString();
		}

		public static XmlAttribute CreateAttribute(XmlDocument Doc, string Name, string Value)
		{
			XmlAttribute Att = Doc.CreateAttribute(Name);
			if(Value == null)
			{
				// A null value is written as the text "(null)" so the attribute is always present.
				Att.Value = "(null)";
			}
			else
			{
				Att.Value = Value;
			}
			return Att;

		}
	}
}

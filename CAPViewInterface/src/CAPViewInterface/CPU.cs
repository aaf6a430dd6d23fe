/*
 * Every member here has an empty body, so constructing, starting, ending or disposing does
 * nothing.
 */
using System;

namespace CAPViewInterface
{
	public class CPU
	{
		public CPU(string Label)
		{
		}

		public void Start()
		{
		}
		public void End()
		{
		}
	}

	public class Section : IDisposable
	{
	    #region IDisposable Members
		public Section(CPU cpu)
		{
		}
		public void Dispose()
		{
		}
		#endregion
	}
}

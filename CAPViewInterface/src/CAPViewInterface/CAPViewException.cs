/*
 * Exception for errors the device reports, optionally carrying its message.
 */
using System;

namespace CAPViewInterface
{
    public class CAPViewException : System.Exception
    {
		public CAPViewException()
		{
		}
		public CAPViewException(string Message) : base(Message)
		{
		}
	}
}

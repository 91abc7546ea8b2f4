/*
 * Wraps a SyleNexError in an exception whose message is that enum value's DescriptionAttribute
 * text, with an optional detail and inner exception. Every constructor funnels into the
 * four-argument one.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Evralix
{
	public class SyleNexException : Exception
	{
		#region SyleNexException.Constructors

		public SyleNexException(SyleNexError error) : this(error, null, null)
		{
		}

		public SyleNexException(SyleNexError error, Exception innerException) : this(error, null, innerException)
		{
		}

		public SyleNexException(SyleNexError error, string detail) : this(error, detail, null)
		{
		}

		// Message is the error's description, followed by the detail if any
		public SyleNexException(SyleNexError error, string detail, Exception innerException)
			: base(Describe(error) + (detail == null ? "" : ": " + detail), innerException)
		{
		}

		#endregion

		private static string Describe(SyleNexError error)
		{
			// Each SyleNexError value must be a single named member that carries a
			// DescriptionAttribute. Otherwise GetField or the attribute lookup gives null and this
			// line throws.
			return typeof(SyleNexError).GetField(error.ToString()).GetCustomAttribute<DescriptionAttribute>().Description;
		}
	}
}

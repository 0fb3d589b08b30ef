/*
 * Exception that wraps an inner exception; when no message is given, its text is the wrapper
 * type's name, a colon and the inner message.
 */
using System;

namespace TwoWaySync
{
	public class WrapperException : Exception
	{
		public WrapperException(Type wrapperType, Exception innerException, string message, object[] messageArgs) :
			base(message ?? wrapperType.Name + @": " + innerException.Message, innerException)
		{ }

		public WrapperException(string message) :
			base(message)
		{ }
	}
}

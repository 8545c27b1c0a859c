/*
 * An exception type that carries a message and, optionally, the exception that caused it, passing
 * both to the base Exception unchanged.
 */
using System;

namespace LormeDor.Front.Branorex.WaiterApi
{
	public class WaiterApiException : Exception
	{
		public WaiterApiException(string message)
			: base(message)
		{
		}

		public WaiterApiException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}

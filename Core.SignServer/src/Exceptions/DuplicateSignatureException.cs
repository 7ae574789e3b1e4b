/*
 * Exception with the fixed message "Duplicate signature" that wraps the cause passed in.
 */
using System;
namespace Core.SignServer.Exceptions
{
	public class DuplicateSignatureException : Exception
	{
		public DuplicateSignatureException(Exception innerException)
			: base("Duplicate signature", innerException)
		{
		}
	}
}

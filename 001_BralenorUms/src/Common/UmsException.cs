using System;

namespace Bralenor.Ums.Common
{
	/// <summary>
	/// UMS exception.
	/// </summary>
	internal sealed class UmsException : Exception
	{
		// Methods //////////////////////////////////////////////////

		/// <summary>
		/// Constructor.
		/// </summary>
		public UmsException(String message) : base(message) {}

		/// <summary>
		/// Constructor.
		/// </summary>
		public UmsException(String message, Exception innerException) : base(message, innerException) {}
	}
}

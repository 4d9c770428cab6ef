/*
 * Plain holder of message, code and reference; its Log method does nothing.
 */
using eDocument.Viewer.Common;

namespace Garnoto.Filters
{
	public class Error : IErrorInformation
	{
		public void Log()
		{
		}

		public string Message { get; set; }

		public string ErrorCode { get; set; }

		public string ErrorReference { get; set; }
	}
}

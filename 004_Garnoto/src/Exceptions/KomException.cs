/*
 * Application exception carrying an error code, a lazily created error reference and an optional
 * HTTP status and redirect URL. The message comes from resources or is given directly. Two
 * subclasses wrap service response objects instead. Their overridden members read code, reference
 * and message from the wrapped response and silently ignore writes. A shared mapper turns known
 * server error codes into 404 or 410 statuses.
 */
using System;
using eDocument.Viewer.Common;
using Garnoto.Common;
using Brevity;

namespace Garnoto.Exceptions
{
	[Serializable]
	public class KomException : Exception
	{
        private readonly string _errorCode;
	    private string _errorReference;

        public virtual string ErrorCode
	    {
	        get { return _errorCode; }
	    }

		public virtual string ErrorReference
		{
            // The first read of a null or empty reference generates a GUID and caches it. Later
            // reads return the same value, so logs and user-facing output can quote one matching
            // reference.
            get { if (string.IsNullOrEmpty(_errorReference)) _errorReference = Guid.NewGuid().ToString(); return _errorReference; }
			set { _errorReference = value; }
		}

		public virtual int? HttpStatusCode { get; set; }

	    public string RedirectToUrl { get; set; }

		public bool CreateJiraIssue { get; set; }

		public KomException()
		{
		}

	    /// <summary>
	    /// The message is resolved from resources by error code, with args formatted into it. The
	    /// inner exception is kept as the cause.
	    /// </summary>
	    public KomException(string errorCode, Exception innerException, params object[] args)
            : base(GetMessage(errorCode, args), innerException)
		{
	        _errorCode = errorCode;
		}

        /// <summary>
        /// This overload takes the message verbatim with no resource lookup. A call with three
        /// strings binds here rather than to the params overload, so the second string becomes the
        /// reference, not a format argument.
        /// </summary>
        public KomException(string errorCode, string errorReference, string message)
            : base(message)
	    {
            _errorCode = errorCode;
	        _errorReference = errorReference;
	    }

        public KomException(string errorCode, params object[] args)
            : base(GetMessage(errorCode, args))
	    {
            _errorCode = errorCode;
	    }

        /// <summary>
        /// Custom error resources are consulted first. Only when they yield null or empty does the
        /// lookup fall back to the general error resources.
        /// </summary>
        private static string GetMessage(string errorCode, object[] args)
        {
            var customErrorResources = new ResourceManager("CustomErrors");
            var message = customErrorResources.Get(errorCode);
	        if (string.IsNullOrEmpty(message))
	        {
                var errorResources = new ResourceManager("Errors");
                message = errorResources.Get(errorCode, "err");
	        }

            // Formatting runs only when arguments exist, so a message containing braces passes
            // through untouched when no args are given.
            if (args != null && args.Length > 0) message = message.FormatWith(args);
            return message;
        }
	}

    internal static class HttpStatusUtil
    {
        /// <summary>
        /// Codes for missing items map to 404. Codes for items that exist but are blocked, deleted,
        /// already submitted or outside their validity period map to 410. Any other code, including
        /// null, yields null.
        /// </summary>
        public static int? GetHttpStatus(string errorCode)
        {
            switch (errorCode)
            {
                case "EDOCSERVER-05": // Cannot find instance of schema with name X and version Y.
                case "EDOCSERVER-08": // Cannot find the specified ConsumerID [x]
                case "EDOCSERVER-11": // Cannot finn Consumer with username ‘x’.
                case "EDOCSERVER-21": // Cannot find specified document [x]
                case "EDOCSERVER-33": // Correspondence [x] of type [x] does not exist
                case "EDOCSERVER-38": // Cannot find specified Archive Document [x]
                case "EDOCSERVER-42": // Cannot find the specified NotificationID ' + @NotificationID|'
                    return 404;
                case "EDOCSERVER-14": // Schema [x] [x] is blocked and cannot be used to create new documents
                case "EDOCSERVER-27": // Current version of document has been deleted
                case "EDOCSERVER-30": // Document has already been submitted!
                case "EDOCSERVER-43": // Document is no longer valid. Current date not between 'Valid from' and 'Valid to'
                    return 410;
                default:
                    return null;
            }
        }
    }

    [Serializable]
    public class CoreServiceException : KomException
    {
        /// <summary>
        /// Every overridden member reads from this response, and the base constructor used is
        /// parameterless. The base class's own message and error code stay unset.
        /// </summary>
        private readonly eDocument.Core.Services.Service.Response _response;

        public override string ErrorCode
        {
            get { return _response.ErrorCode; }
        }

        public override int? HttpStatusCode
        {
            get { return HttpStatusUtil.GetHttpStatus(ErrorCode); }
            // The empty setter discards assignments, so the status always follows the response's
            // error code.
            set { }
        }

		public override string ErrorReference
		{
            get { return _response.ErrorReference; }
			set { }
		}

        public override string Message
        {
            get { return _response.Message; }
        }

        public CoreServiceException(eDocument.Core.Services.Service.Response proxyResponse)
	    {
            _response = proxyResponse;
	    }

        /// <summary>
        /// Lets a response be assigned or thrown where this exception type is expected, wrapping it
        /// in a new instance.
        /// </summary>
        public static implicit operator CoreServiceException(eDocument.Core.Services.Service.Response proxy)
        {
            return new CoreServiceException(proxy);
        }
    }

    [Serializable]
    public class ViewerServiceException : KomException
    {
        /// <summary>
        /// Same wrapping as the core variant, but over the viewer service's response type and
        /// without an implicit conversion.
        /// </summary>
        private readonly eDocument.Viewer.Services.Response _response;

        public override string ErrorCode
        {
            get { return _response.ErrorCode; }
        }

        public override int? HttpStatusCode
        {
            get { return HttpStatusUtil.GetHttpStatus(ErrorCode); }
            set { }
        }

		public override string ErrorReference
		{
            get { return _response.ErrorReference; }
			set { }
		}

        public override string Message
        {
            get { return _response.Message; }
        }

	    public ViewerServiceException(eDocument.Viewer.Services.Response response)
	    {
	        _response = response;
	    }
    }
}

/*
 * Test actions that throw each exception type the application handles, built from query values, so
 * the rescue handling inherited from the base controllers can be exercised. None of these actions
 * renders a view.
 */
using Castle.MonoRail.Framework;
using Garnoto.Exceptions;
using ViewerService = eDocument.Viewer.Services;
using CoreService = eDocument.Core.Services;
using Garnoto.Filters;

namespace Garnoto.Controllers
{
    [Filter(ExecuteWhen.BeforeAction, typeof(TraceFilter))]
    public class ErrorController : Controller
    {
        /// <summary>
        /// Dummy method for testing CoreService exceptions
        /// </summary>
        public void CoreServiceError(string errorCode, string message)
        {
            // The error code and message become a service Response, which the exception wraps.
            var response = new CoreService.Service.Response()
                {
                    ErrorCode = errorCode,
                    Message = message
                };
            throw new CoreServiceException(response);
        }

        /// <summary>
        /// Dummy method for testing ViewerService exceptions
        /// </summary>
        public void ViewerError(string errorCode, string message)
        {
            var response = new ViewerService.Response
            {
                ErrorCode = errorCode,
                Message = message
            };
            throw new ViewerServiceException(response);
        }
        
        /// <summary>
        /// Dummy method for testing web application exceptions
        /// </summary>
        public void ApplicationError(string errorCode, bool createJiraIssue)
        {
            // The boolean from the request is copied onto the exception unchanged.
            throw new KomException(errorCode) { CreateJiraIssue = createJiraIssue };
        }

        /// <summary>
        /// Dummy method for testing general exceptions
        /// </summary>
        public void Exception(string message)
        {
            throw new System.Exception(message);
        }
    }

}

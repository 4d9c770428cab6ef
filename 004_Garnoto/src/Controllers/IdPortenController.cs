/*
 * Hands login and logout requests to the AssertionConsumer and SingleLogout handlers, which write
 * the response. Only logout cancels the MonoRail view afterwards.
 */
using System.Web;
using SSP.MinID.Web.Handlers;
using Castle.MonoRail.Framework;
using Brevity;
using log4net;

namespace Garnoto.Controllers
{
    public class IdPortenController : Castle.MonoRail.Framework.Controller
    {
        public void LogIn()
        {
			new AssertionConsumer().ProcessRequest(HttpContext.Current);
        }

        public void LogOut()
        {
            new SingleLogout().ProcessRequest(HttpContext.Current);
            CancelView();
        }
    }
}

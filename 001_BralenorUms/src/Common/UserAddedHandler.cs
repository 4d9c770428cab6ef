/*
 * The signature of the event the data layer raises when a user row is added.
 */
using galneLin.Ums.Entities;

namespace Bralenor.Ums.Common
{
	internal delegate void UserAddedHandler(object sender, UmsDataSet.UserRow user);
}

/*
 * Authentication outcomes, numbered from 1 so that a default 0 matches none of them.
 */
namespace Garnoto.Models
{
    public enum AuthenticateValues
    {
        Authenticated = 1,
        NotAuthenticated = 2,
        UserDisabled = 3
    }
}

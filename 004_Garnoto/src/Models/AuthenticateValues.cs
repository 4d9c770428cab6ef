namespace Garnoto.Models
{
    /// <summary>
    /// Values start at 1, so 0 is not a defined member.
    /// </summary>
    public enum AuthenticateValues
    {
        Authenticated = 1,
        NotAuthenticated = 2,
        UserDisabled = 3
    }
}

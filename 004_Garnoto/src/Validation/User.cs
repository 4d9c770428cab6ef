using Castle.Components.Validator;
using Garnoto.Resources;

namespace Garnoto.Validation
{
    /// <summary>
    /// The length check runs on every validation run; the repeat check only on insert runs (new
    /// user), since log in has no repeat field.
    /// </summary>
    public class User {
        [ValidateNonEmpty(ErrorMessageKey = "EmailAddressRequired", ResourceType = typeof (Resource))]
        [ValidateEmail(ErrorMessageKey = "EmailAddressNotValid", ResourceType = typeof (Resource))]
        public string Email { get; set; }

        [ValidateNonEmpty(ErrorMessageKey = "PasswordRequired", ResourceType = typeof (Resource))]
        [ValidateLength(8, 50, ErrorMessageKey = "PasswordLengthMismatch", ResourceType = typeof (Resource), RunWhen = RunWhen.Everytime)]
        public string Password { get; set; }

        /// <summary>
        /// On insert RepeatPassword must be present and equal to Password, compared by property name.
        /// </summary>
        [ValidateNonEmpty(ErrorMessageKey = "RepeatPasswordRequired", ResourceType = typeof (Resource), RunWhen = RunWhen.Insert)]
        [ValidateSameAs("Password", ErrorMessageKey = "UnEqualPassword", ResourceType = typeof (Resource), RunWhen = RunWhen.Insert)]
        public string RepeatPassword { get; set; }

    }
}

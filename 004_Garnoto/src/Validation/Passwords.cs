using Castle.Components.Validator;
using Garnoto.Resources;

namespace Garnoto.Validation {
    /// <summary>
    /// OrigPassword is checked only on update runs (a change of a known password); Password must be 8 to 50 characters and
    /// RepeatPassword must equal it.
    /// </summary>
    public class Passwords {
        [ValidateNonEmpty(ErrorMessageKey = "PasswordRequired", ResourceType = typeof (Resource))]
        [ValidateLength(8, 50, ErrorMessageKey = "PasswordLengthMismatch", ResourceType = typeof (Resource))]
        public string Password { get; set; }

        [ValidateNonEmpty(ErrorMessageKey = "RepeatPasswordRequired", ResourceType = typeof (Resource))]
        [ValidateSameAs("Password", ErrorMessageKey = "UnEqualPassword", ResourceType = typeof (Resource))]
        public string RepeatPassword { get; set; }

        /// <summary>
        /// On update the old password is required and must differ from the new one.
        /// </summary>
        [ValidateNonEmpty(ErrorMessageKey = "OrigPasswordMissing", ResourceType = typeof (Resource), RunWhen = RunWhen.Update)]
        [ValidateNotSameAs("Password", ErrorMessageKey = "OrigPasswordSameAsNewPassword", ResourceType = typeof (Resource), RunWhen = RunWhen.Update)]
        public string OrigPassword { get; set; }

    }
}

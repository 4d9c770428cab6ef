using Castle.Components.Validator;
using Garnoto.Resources;

namespace Garnoto.Validation {
    /// <summary>
    /// OrigPassword is checked only on insert runs; Password must be 8 to 50 characters and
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
        /// On insert the old password is required and must differ from the new one.
        /// </summary>
        [ValidateNonEmpty(ErrorMessageKey = "OrigPasswordMissing", ResourceType = typeof (Resource), RunWhen = RunWhen.Insert)]
        [ValidateNotSameAs("Password", ErrorMessageKey = "OrigPasswordSameAsNewPassword", ResourceType = typeof (Resource), RunWhen = RunWhen.Insert)]
        public string OrigPassword { get; set; }

    }
}

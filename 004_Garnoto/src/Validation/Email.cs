/*
 * Holds one email address, which Castle validation requires to be non-empty and in valid email
 * format.
 */
using Castle.Components.Validator;
using Garnoto.Resources;

namespace Garnoto.Validation
{
    public class Email {
        /// <summary>
        /// Both error message keys are looked up in Resource, so each must exist there.
        /// </summary>
        [ValidateNonEmpty(ErrorMessageKey = "EmailAddressRequired", ResourceType = typeof (Resource))]
        [ValidateEmail(ErrorMessageKey = "EmailAddressNotValid", ResourceType = typeof (Resource))]
        public string EmailAddress { get; set; }
    }
}

/*
 * Provides the shared base for user add and edit forms: it wires the page's save and cancel links
 * and turns the form's inputs into a checked User object. Init must run before Release, because
 * Release detaches the handlers from the links that Init looked up. SetEmptyUser records the role
 * and the basic-edit flag, and GetValidUser reads both later to decide which selection checks run.
 * On save, the subclass's SaveAction runs first, and RedirectAction follows only when it returns
 * true. Cancel redirects at once.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public abstract class UserFormView : UserBasicView
    {
        /// <summary>
        /// Both are set in Init and read in Release, so calling Release on a view that was never
        /// initialised throws on these nulls.
        /// </summary>
        protected HtmlElement CancelLink = null;
        protected HtmlElement SaveLink = null;

        /// <summary>
        /// Returning true means the save succeeded and lets SaveLink_Click go on to RedirectAction.
        /// Returning false leaves the form on screen with its error marks.
        /// </summary>
        protected abstract bool SaveAction();

        /// <summary>
        /// Called after a successful save and on every cancel click.
        /// </summary>
        protected abstract void RedirectAction();

        /// <summary>
        /// Copied into every User that GetValidUser builds. It also decides whether the unit check
        /// (Employee) or the provider check (Provider) runs. Left at None, neither runs.
        /// </summary>
        private UserRole UserRole = UserRole.None;

        /// <summary>
        /// When true, GetValidUser skips the provider and status selections.
        /// </summary>
        private bool BasicEdit = false;

        /// <summary>
        /// base.Init runs before the lookups below. HtmlDocument.GetElementById returns null for an
        /// id that is not in the page, so a page without "cancel" or "save" throws when the handler
        /// is attached.
        /// </summary>
        public override void Init()
        {
            base.Init();
            CancelLink = HTMLView.Document.GetElementById("cancel");
            CancelLink.Click += CancelLink_Click;

            SaveLink = HTMLView.Document.GetElementById("save");
            SaveLink.Click += SaveLink_Click;

            LoadUnits();
            LoadProviders();
        }

        /// <summary>
        /// Same as the two-argument overload with basicEdit false. No form field is touched; only
        /// the role and flag are stored.
        /// </summary>
        protected void SetEmptyUser(UserRole role)
        {
            SetEmptyUser(role, false);
        }

        protected void SetEmptyUser(UserRole role, bool basicEdit)
        {
            UserRole = role;
            BasicEdit = basicEdit;
        }

        /// <summary>
        /// Undoes the two subscriptions made in Init after the base release.
        /// </summary>
        public override void Release()
        {
            base.Release();
            CancelLink.Click -= CancelLink_Click;
            SaveLink.Click -= SaveLink_Click;
        }

        private void SaveLink_Click(object sender, HtmlElementEventArgs e)
        {
            // Setting ReturnValue to false cancels the link's own navigation, so only the code
            // below decides where the view goes.
            e.ReturnValue = false;
            if (SaveAction())
            {
                RedirectAction();
            }
        }

        private void CancelLink_Click(object sender, HtmlElementEventArgs e)
        {
            // Leaves without saving and without running any validation.
            e.ReturnValue = false;
            RedirectAction();
        }

        protected bool GetValidUser(out User user)
        {
            // An id of 0 marks a new user, which makes the password field required in the
            // two-argument overload.
            return GetValidUser(out user, 0);
        }

        /// <summary>
        /// Every field check runs even after an earlier one fails, so every bad field gets its mark
        /// and message in one pass. A field that passes only loses the "is-invalid" class; its
        /// message text is not cleared. User is always assigned; when false is returned it may be
        /// only partly filled.
        /// </summary>
        protected bool GetValidUser(out User user, long userId)
        {
            bool valid = true;

            user = new User();
            user.Id = userId;
            user.Role = UserRole;
            user.Username = GetInputValueById("username").Trim();
            user.FirstName = GetInputValueById("first_name").Trim();
            user.LastName = GetInputValueById("last_name").Trim();
            user.Email = GetInputValueById("email").Trim();
            user.PhoneNumber = GetInputValueById("phone_number").Trim();
            string password = GetInputValueById("password").Trim();
            string confirmPassword = GetInputValueById("confirm_password").Trim();

            // Each field pairs its input with an element whose id ends in "_error" that holds the
            // message. A missing element would throw only when its branch writes to it.
            HtmlElement usernameInput = HTMLView.Document.GetElementById("username");
            HtmlElement usernameMessage = HTMLView.Document.GetElementById("username_error");

            HtmlElement firstNameInput = HTMLView.Document.GetElementById("first_name");
            HtmlElement firstNameMessage = HTMLView.Document.GetElementById("first_name_error");

            HtmlElement lastNameInput = HTMLView.Document.GetElementById("last_name");
            HtmlElement lastNameMessage = HTMLView.Document.GetElementById("last_name_error");

            HtmlElement emailInput = HTMLView.Document.GetElementById("email");
            HtmlElement emailMessage = HTMLView.Document.GetElementById("email_error");

            HtmlElement phoneInput = HTMLView.Document.GetElementById("phone_number");
            HtmlElement phoneMessage = HTMLView.Document.GetElementById("phone_number_error");

            HtmlElement unitInput = HTMLView.Document.GetElementById("unit");
            HtmlElement unitMessage = HTMLView.Document.GetElementById("unit_error");

            HtmlElement providerInput = HTMLView.Document.GetElementById("provider");
            HtmlElement providerMessage = HTMLView.Document.GetElementById("provider_error");

            HtmlElement statusInput = HTMLView.Document.GetElementById("status");
            HtmlElement statusMessage = HTMLView.Document.GetElementById("status_error");

            HtmlElement passwordInput = HTMLView.Document.GetElementById("password");
            HtmlElement passwordMessage = HTMLView.Document.GetElementById("password_error");

            HtmlElement confirmPasswordInput = HTMLView.Document.GetElementById("confirm_password");
            HtmlElement confirmPasswordMessage = HTMLView.Document.GetElementById("confirm_password_error");

            /* Username validation */
            if (user.Username.Length == 0)
            {
                // The username checks stop at the first failing rule, in this order: empty,
                // length, format, then an existence lookup on View.Connection that receives the
                // whole user, Id included.
                usernameInput.AddClass("is-invalid");
                usernameMessage.InnerText = View.ResourceManager.GetString("requiredError");
                valid = false;
            }
            else if (user.Username.Length < 5 || user.Username.Length > 20)
            {
                // Bounds are inclusive: "abcd" (4 characters) fails, "abcde" (5) passes, and 21
                // characters fails.
                usernameInput.AddClass("is-invalid");
                usernameMessage.InnerText = string.Format(View.ResourceManager.GetString("rangeOfTextLengthError"), 5, 20);
                valid = false;
            }
            else if (!Validator.IsValidUsername(user.Username))
            {
                usernameInput.AddClass("is-invalid");
                usernameMessage.InnerText = View.ResourceManager.GetString("invalidUsernameError");
                valid = false;
            }
            else if (Validator.IsUsernameExists(View.Connection, user))
            {
                usernameInput.AddClass("is-invalid");
                usernameMessage.InnerText = View.ResourceManager.GetString("usernameExistsError");
                valid = false;
            }
            else
            {
                usernameInput.RemoveClass("is-invalid");
            }

            /* First name validation */
            if (user.FirstName.Length == 0)
            {
                // First name must be 1 to 40 characters after trimming, e.g. 41 characters gives
                // the tooLongTextError message formatted with 40, before the format check runs.
                firstNameInput.AddClass("is-invalid");
                firstNameMessage.InnerText = View.ResourceManager.GetString("requiredError");
                valid = false;
            }
            else if (user.FirstName.Length > 40)
            {
                firstNameInput.AddClass("is-invalid");
                firstNameMessage.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 40);
                valid = false;
            }
            else if (!Validator.IsValidFirstName(user.FirstName))
            {
                firstNameInput.AddClass("is-invalid");
                firstNameMessage.InnerText = View.ResourceManager.GetString("invalidFirstNameError");
                valid = false;
            }
            else
            {
                firstNameInput.RemoveClass("is-invalid");
            }

            /* Last name validation */
            if (user.LastName.Length == 0)
            {
                // Last name follows the same rules as first name: required, at most 40 characters,
                // then the format check.
                lastNameInput.AddClass("is-invalid");
                lastNameMessage.InnerText = View.ResourceManager.GetString("requiredError");
                valid = false;
            }
            else if (user.LastName.Length > 40)
            {
                lastNameInput.AddClass("is-invalid");
                lastNameMessage.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 40);
                valid = false;
            }
            else if (!Validator.IsValidLastName(user.LastName))
            {
                lastNameInput.AddClass("is-invalid");
                lastNameMessage.InnerText = View.ResourceManager.GetString("invalidLastNameError");
                valid = false;
            }
            else
            {
                lastNameInput.RemoveClass("is-invalid");
            }

            /* Email validation */
            if (user.Email.Length == 0)
            {
                // Email is capped at 255 characters before the format check runs.
                emailInput.AddClass("is-invalid");
                emailMessage.InnerText = View.ResourceManager.GetString("requiredError");
                valid = false;
            }
            else if (user.Email.Length > 255)
            {
                emailInput.AddClass("is-invalid");
                emailMessage.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 255);
                valid = false;
            }
            else if (!Validator.IsValidEmail(user.Email))
            {
                emailInput.AddClass("is-invalid");
                emailMessage.InnerText = View.ResourceManager.GetString("emailError");
                valid = false;
            }
            else
            {
                emailInput.RemoveClass("is-invalid");
            }

            /* Phone number validation */
            if (user.PhoneNumber.Length == 0)
            {
                // Phone number has no length rule here; only emptiness and IsValidPhoneNumber are
                // checked.
                phoneInput.AddClass("is-invalid");
                phoneMessage.InnerText = View.ResourceManager.GetString("requiredError");
                valid = false;
            }
            else if (!Validator.IsValidPhoneNumber(user.PhoneNumber))
            {
                phoneInput.AddClass("is-invalid");
                phoneMessage.InnerText = View.ResourceManager.GetString("invalidPhoneNumberError");
                valid = false;
            }
            else
            {
                phoneInput.RemoveClass("is-invalid");
            }

            // txt and index are reused by the three selection checks below.
            string txt = string.Empty;
            int index;

            /* Unit validation */
            if (UserRole == UserRole.Employee)
            {
                // The select's value is an index into Units, not an id. With 3 units, "2" picks
                // Units[2], while "3", "-1", "" or "abc" all give noSelectionError. The else-if
                // below makes the unit and provider checks mutually exclusive.
                txt = GetInputValueById("unit").Trim();
                index = -1;
                if (txt.Length == 0 || !int.TryParse(txt, out index) || index < 0 || index >= Units.Count)
                {
                    unitInput.AddClass("is-invalid");
                    unitMessage.InnerText = View.ResourceManager.GetString("noSelectionError");
                    valid = false;
                }
                else
                {
                    user.Unit = Units[index];
                    unitInput.RemoveClass("is-invalid");
                }
            }

            /* Provider validation */
            else if (UserRole == UserRole.Provider && !BasicEdit)
            {
                // Runs only for providers outside basic edit, and uses the same index rule as the
                // unit check, against Providers.
                txt = GetInputValueById("provider").Trim();
                index = -1;
                if (txt.Length == 0 || !int.TryParse(txt, out index) || index < 0 || index >= Providers.Count)
                {
                    providerInput.AddClass("is-invalid");
                    providerMessage.InnerText = View.ResourceManager.GetString("noSelectionError");
                    valid = false;
                }
                else
                {
                    user.Provider = Providers[index];
                    providerInput.RemoveClass("is-invalid");
                }
            }

            /* Status validation */
            if (!BasicEdit)
            {
                // Skipped in basic edit, which leaves user.Status at the value a new User starts
                // with. Otherwise the value indexes User.StatusIds, and the id found there is cast
                // to UserStatus.
                txt = GetInputValueById("status").Trim();
                index = -1;
                if (txt.Length == 0 || !int.TryParse(txt, out index) || index < 0 || index >= User.StatusIds.Length)
                {
                    statusInput.AddClass("is-invalid");
                    statusMessage.InnerText = View.ResourceManager.GetString("noSelectionError");
                    valid = false;
                }
                else
                {
                    user.Status = (UserStatus)User.StatusIds[index];
                    statusInput.RemoveClass("is-invalid");
                }
            }

            /* Password validation */
            if (user.Id == 0 && password.Length == 0)
            {
                // A password is required only for a new user (Id 0). When editing, an empty
                // password skips every password check and SetPassword is never called.
                passwordInput.AddClass("is-invalid");
                passwordMessage.InnerText = View.ResourceManager.GetString("requiredError");
                valid = false;
            }
            else if (password.Length > 0)
            {
                // Length is 6 to 20 inclusive, and the password needs at least one digit and one
                // of ! @ # $ % ? . characters. For example, "abc123" fails for lack of a symbol,
                // while "abc12!" passes.
                if (password.Length < 6 || password.Length > 20)
                {
                    passwordInput.AddClass("is-invalid");
                    passwordMessage.InnerText = string.Format(View.ResourceManager.GetString("rangeOfTextLengthError"), 6, 20);
                    valid = false;
                }
                else if (!Regex.IsMatch(password, @"\d+") || !Regex.IsMatch(password, @"[\!\@\#\$\%\?\.]+"))
                {
                    passwordInput.AddClass("is-invalid");
                    passwordMessage.InnerText = View.ResourceManager.GetString("passwordIncorrectError");
                    valid = false;
                }
                else
                {
                    passwordInput.RemoveClass("is-invalid");

                    /* Confirm password validation */
                    if (confirmPassword.Length == 0)
                    {
                        // The confirmation is checked only after the password itself passed. If
                        // the password fails, the confirm field's mark is left as it was.
                        confirmPasswordInput.AddClass("is-invalid");
                        confirmPasswordMessage.InnerText = View.ResourceManager.GetString("requiredError");
                        valid = false;
                    }
                    else if (confirmPassword != password)
                    {
                        confirmPasswordInput.AddClass("is-invalid");
                        confirmPasswordMessage.InnerText = View.ResourceManager.GetString("differentRepeatedPasswordError");
                        valid = false;
                    }
                    else
                    {
                        confirmPasswordInput.RemoveClass("is-invalid");
                        // The password is stored only when both entries match.
                        user.SetPassword(password);
                    }
                }
            }

            // True only if no branch above set valid to false.
            return valid;
        }
    }
}

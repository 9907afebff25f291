/*
 * Base class for the provider add and edit pages. Init wires the Save and Cancel links, and
 * Release unhooks them again. Subclasses supply SaveAction and RedirectAction. GetValidProvider
 * reads the name and price from the page, marks each bad field with the is-invalid class and a
 * message, and reports whether both fields passed. Save redirects only when SaveAction returns
 * true, while Cancel always redirects.
 */
using System;
using System.Globalization;

using BrivoVel.Custom;

namespace BrivoVel.Core.Views
{
    public abstract class ProviderFormView : LayoutMainView
    {
        /// <summary>
        /// Kept as fields so that Release can remove the same handlers that Init attached.
        /// </summary>
        protected System.Windows.Forms.HtmlElement CancelLink;
        protected System.Windows.Forms.HtmlElement SaveLink;

        public override void Init()
        {
            base.Init();
            CancelLink = HTMLView.Document.GetElementById("cancel");
            CancelLink.Click += CancelLink_Click;
            SaveLink = HTMLView.Document.GetElementById("save");
            SaveLink.Click += SaveLink_Click;
        }

        public override void Release()
        {
            base.Release();
            CancelLink.Click -= CancelLink_Click;
            SaveLink.Click -= SaveLink_Click;
        }

        private void SaveLink_Click(object sender, System.Windows.Forms.HtmlElementEventArgs e)
        {
            // Setting ReturnValue to false stops the link's default navigation, so only the view's
            // own action runs.
            e.ReturnValue = false;
            if (SaveAction())
            {
                RedirectAction();
            }
        }

        private void CancelLink_Click(object sender, System.Windows.Forms.HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            RedirectAction();
        }

        protected abstract bool SaveAction();
        protected abstract void RedirectAction();

        protected bool GetValidProvider(out Classes.Provider provider)
        {
            bool valid = true;
            provider = new Classes.Provider();

            // The id from Tag is set before the name checks, which pass the whole provider to the
            // duplicate-name lookup. On add pages Tag is null and Id keeps its default.
            if (Tag != null)
            {
                provider.Id = (long)Tag;
            }
            
            provider.Name = GetInputValueById("name").Trim();

            System.Windows.Forms.HtmlElement nameField = HTMLView.Document.GetElementById("name");
            System.Windows.Forms.HtmlElement nameField_error = HTMLView.Document.GetElementById("name_error");

            // The name checks stop at the first failure, so only one message shows. The database
            // lookup runs only for a name that passed the length and format checks.
            if (provider.Name.Length == 0)
            {
                nameField.AddClass("is-invalid");
                nameField_error.InnerText = View.ResourceManager.GetString("requiredError");
                valid = false;
            }
            else if (provider.Name.Length > 100)
            {
                nameField.AddClass("is-invalid");
                // The limit is 100 characters after trimming, and the same number is inserted into
                // the message.
                nameField_error.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 100);
                valid = false;
            }
            else if (Classes.Validator.IsValidName(provider.Name) == false)
            {
                nameField.AddClass("is-invalid");
                nameField_error.InnerText = View.ResourceManager.GetString("invalidNameError");
                valid = false;
            }
            else if (Classes.Validator.IsProviderNameExists(View.Connection, provider))
            {
                nameField.AddClass("is-invalid");
                nameField_error.InnerText = View.ResourceManager.GetString("nameExistsError");
                valid = false;
            }
            else
            {
                nameField.RemoveClass("is-invalid");
            }

            string price = GetInputValueById("price").Trim();
            // Price is assigned only in the branch where both parsing and the range check succeed.
            decimal number = -1;

            System.Windows.Forms.HtmlElement priceField = HTMLView.Document.GetElementById("price");
            System.Windows.Forms.HtmlElement priceField_error = HTMLView.Document.GetElementById("price_error");

            if (price.Length == 0)
            {
                priceField.AddClass("is-invalid");
                priceField_error.InnerText = View.ResourceManager.GetString("requiredError");
                valid = false;
            }
            else if (Classes.Validator.IsValidDecimal(price, 10, 2) == false)
            {
                priceField.AddClass("is-invalid");
                priceField_error.InnerText = string.Format(View.ResourceManager.GetString("incorrectDecimalFormatError"), 10, 2);
                valid = false;
            }
            else if (
                        !(decimal.TryParse(price.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out number)
                        && number.CompareTo(0.01M) >= 0
                        && number.CompareTo(9999999999.99M) <= 0
                        )
                    )
            {
                // Reached when parsing fails or the value falls outside 0.01 to 9999999999.99
                // inclusive. A dot is first replaced by the current culture's decimal separator,
                // so "12.50" parses as 12.50 under a comma culture. An input of 0.00 fails here
                // and 0.01 passes.
                priceField.AddClass("is-invalid");
                priceField_error.InnerText = string.Format(
                                                            View.ResourceManager.GetString("rangeOfNumbersError"),
                                                            ToNumber(0.01M, 2),
                                                            ToNumber(9999999999.99M, 2)
                                                          );
                valid = false;
            }
            else
            {
                provider.Price = number;
                priceField.RemoveClass("is-invalid");
            }

            // Both fields are always checked, so name and price errors can show at the same time.
            return valid;
        }
    }
}

/*
 * Base class for the forms that add or edit a unit. Init finds the page's cancel and save links
 * and hooks their clicks, and Release unhooks them. Subclasses supply SaveAction and
 * RedirectAction. A save click redirects only when SaveAction returns true, while a cancel click
 * always redirects. GetValidUnit builds a Unit from Tag and the "name" input, and on the first
 * failed check it marks that field invalid with a resource message.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public abstract class UnitFormView : LayoutMainView
    {
        protected HtmlElement CancelLink;
        protected HtmlElement SaveLink;

        protected abstract bool SaveAction();
        protected abstract void RedirectAction();

        public override void Init()
        {
            base.Init();

            CancelLink = HTMLView.Document.GetElementById("cancel");
            CancelLink.Click += new HtmlElementEventHandler(CancelLink_Click);

            SaveLink = HTMLView.Document.GetElementById("save");
            SaveLink.Click += new HtmlElementEventHandler(SaveLink_Click);
        }

        public override void Release()
        {
            base.Release();
            CancelLink.Click -= new HtmlElementEventHandler(CancelLink_Click);
            SaveLink.Click -= new HtmlElementEventHandler(SaveLink_Click);
        }

        private void SaveLink_Click(object sender, HtmlElementEventArgs e)
        {
            // Setting ReturnValue to false stops the browser from following the link, so
            // navigation comes only from RedirectAction.
            e.ReturnValue = false;

            if (SaveAction())
            {
                RedirectAction();
            }
        }

        private void CancelLink_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            RedirectAction();
        }

        /// <summary>
        /// The checks run in order and stop at the first failure: empty, longer than 100
        /// characters, rejected by Validator.IsValidName, then already used. For example, a
        /// 101-character name fills name_error with tooLongTextError formatted with 100. The unit
        /// is returned through out even when the method returns false.
        /// </summary>
        protected bool GetValidUnit(out Unit unit)
        {
            var returnValue = true;
            unit = new Unit();
            if (Tag != null)
            {
                // When editing, Tag holds the unit id as a boxed long. Without a Tag, Id keeps the
                // Unit default, and that is the value the name-exists check receives.
                unit.Id = (long)Tag;
            }

            unit.Name = GetInputValueById("name").Trim();

            var unitName = HTMLView.Document.GetElementById("name");
            var unitNameError = HTMLView.Document.GetElementById("name_error");

            if (unit.Name.Length == 0)
            {
                unitName.AddClass("is-invalid");
                unitNameError.InnerText = View.ResourceManager.GetString("requiredError");
                returnValue = false;
            }
            else if (unit.Name.Length > 100)
            {
                unitName.AddClass("is-invalid");
                unitNameError.InnerText = string.Format(View.ResourceManager.GetString("tooLongTextError"), 100);
                returnValue = false;
            }
            else if (!Validator.IsValidName(unit.Name))
            {
                unitName.AddClass("is-invalid");
                unitNameError.InnerText = View.ResourceManager.GetString("invalidNameError");
                returnValue = false;
            }
            else if (Validator.IsUnitNameExists(View.Connection, unit))
            {
                unitName.AddClass("is-invalid");
                unitNameError.InnerText = View.ResourceManager.GetString("nameExistsError");
                returnValue = false;
            }
            else
            {
                // Only this branch removes the invalid class. The text already in name_error is
                // not changed here.
                unitName.RemoveClass("is-invalid");
            }

            return returnValue;
        }
    }
}

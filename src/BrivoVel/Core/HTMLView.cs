/*
 * Base class for views that render HTML into the shared browser document and build elements in it.
 * The static Init sets the temp folder and copies the font resources into it. The manager assigns
 * Document once the browser exists, and every element helper writes through it. A view produces
 * its page by replacing placeholders in a template with resources looked up by name, and navigates
 * by raising ChangeView. The Tag properties carry data into a view, and the Prev properties record
 * which view it came from.
 */
using BrivoVel.Core.DataClasses;
using System;
using System.Data.SQLite;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Windows.Forms;

namespace BrivoVel.Core
{
    public abstract class HTMLView : View
    {
        /// <summary>
        /// View names that are passed to ChangeView and matched by the manager's GetViewByName.
        /// </summary>
        public const string CreateFirstUserName = "create_first_user";
        public const string LoginName = "login";
        public const string LogoutName = "logout";
        public const string ProfileName = "profile";
        public const string ProfileEditName = "profile_edit";
        public const string DashboardName = "dashboard";
        public const string UserListName = "user_list";
        public const string UserAddName = "user_add";
        public const string UserEditName = "user_edit";
        public const string UserName = "user_view";
        public const string UnitListName = "unit_list";
        public const string UnitAddName = "unit_add";
        public const string UnitEditName = "unit_edit";
        public const string ProviderListName = "provider_list";
        public const string ProviderAddName = "provider_add";
        public const string ProviderEditName = "provider_edit";
        public const string CRListName = "cr_list";
        public const string CRAddName = "cr_add";
        public const string CREditName = "cr_edit";
        public const string CRName = "cr_view";
        public const string CRChangeStatusName = "cr_change_status";
        public const string CRValuationName = "cr_valuation";
        public const string CRArchivingName = "cr_archiving";
        public const string CRExportName = "cr_export";
        /// <summary>
        /// Must end with a separator, because file names are appended to it directly.
        /// </summary>
        protected static string TempPath;
        /// <summary>
        /// Shared by all views; the manager assigns it after the first page is written.
        /// </summary>
        public static HtmlDocument Document;

        public event ViewEvent ChangeView;
        public object Tag { get; set; }
        public object Tag2 { get; set; }
        public object Tag3 { get; set; }
        public string PrevName { get; set; }
        public object PrevTag { get; set; }
        public object PrevTag2 { get; set; }
        public object PrevTag3 { get; set; }

        /// <summary>
        /// The manager calls the instance Init after each page load, and calls Release on a view
        /// before replacing it.
        /// </summary>
        public virtual void Init() { }

        public virtual void Release() { }

        /// <summary>
        /// Calling this again only fills in files that are missing, because existing ones are kept.
        /// </summary>
        public static void Init(string tempPath)
        {
            TempPath = tempPath;

            if (!Directory.Exists(TempPath))
                Directory.CreateDirectory(TempPath);

            PrepareFont("datedropper.eot", "datedropper_eot");
            PrepareFont("datedropper.woff", "datedropper_woff");
            PrepareFont("datedropper.ttf", "datedropper_ttf");
            PrepareFont("datedropper.svg", "datedropper_svg");
            PrepareFont("rubik-bold-webfont.woff", "rubik_bold_webfont_woff");
            PrepareFont("rubik-bold-webfont.woff2", "rubik_bold_webfont_woff2");
            PrepareFont("rubik-medium-webfont.woff", "rubik_medium_webfont_woff");
            PrepareFont("rubik-medium-webfont.woff2", "rubik_medium_webfont_woff2");
            PrepareFont("rubik-regular-webfont.woff", "rubik_regular_webfont_woff");
            PrepareFont("rubik-regular-webfont.woff2", "rubik_regular_webfont_woff2");
        }

        /// <summary>
        /// Writes the resource bytes only when the file is absent, so a font already in the temp
        /// folder is never overwritten.
        /// </summary>
        private static void PrepareFont(string fileName, string resourceName)
        {
            string path = TempPath + fileName;
            if (!File.Exists(path))
            {
                byte[] byteArray = (byte[])ResourceManager.GetObject(resourceName);
                File.WriteAllBytes(path, byteArray);
            }
        }

        /// <summary>
        /// Returns to the view that opened this one, using the name and tags the manager stored in
        /// its Prev properties.
        /// </summary>
        protected void OnChangeView(HTMLView prevView)
        {
            OnChangeView(prevView.PrevName, prevView.PrevTag, prevView.PrevTag2, prevView.PrevTag3);
        }

        protected void OnChangeView(string name)
        {
            OnChangeView(name, null, null, null);
        }

        protected void OnChangeView(string name, object tag)
        {
            OnChangeView(name, tag, null, null);
        }

        /// <summary>
        /// Raises the event directly, with null as the third tag.
        /// </summary>
        protected void OnChangeView(string name, object tag, object tag2)
        {
            ChangeView(this, name, tag, tag2, null);
        }

        protected void OnChangeView(string name, object tag, object tag2, object tag3)
        {
            ChangeView(this, name, tag, tag2, tag3);
        }

        /// <summary>
        /// The base version returns an empty page; subclasses return the full HTML that the manager
        /// assigns to DocumentText.
        /// </summary>
        public virtual string GetContent()
        {
            return "";
        }

        /// <summary>
        /// __content__ is filled in first and __popup__ second, so a popup marker inside the view's
        /// content resource is replaced as well.
        /// </summary>
        protected string PrepareContentWithPopup(string content)
        {
            return PrepareContent(content, Name).Replace("__popup__", ResourceManager.GetString("popup"));
        }

        protected string PrepareContent(string content)
        {
            return PrepareContent(content, Name);
        }

        /// <summary>
        /// Every __content__ marker is replaced with the resource string whose key is name.
        /// </summary>
        protected string PrepareContent(string content, string name)
        {
            return content.Replace("__content__", ResourceManager.GetString(name));
        }

        protected string LoadImage(string name)
        {
            string imagePath = TempPath + name + ".png";

            if (!File.Exists(imagePath))
                ((Bitmap)ResourceManager.GetObject(name)).Save(imagePath);

            return "file://" + imagePath;
        }

        protected void AppendCell(HtmlElement tr, string text)
        {
            AppendCell(tr, text, string.Empty);
        }

        protected void AppendCell(HtmlElement tr, string text, string style)
        {
            var td = Document.CreateElement("td");
            td.InnerText = text;
            td.Style = style;
            tr.AppendChild(td);
        }

        protected void AppendCell(HtmlElement tr, string text, string id, string className, HtmlElementEventHandler clickEvent)
        {
            AppendCell(tr, text, id, className, clickEvent, string.Empty);
        }

        /// <summary>
        /// Builds a cell that holds a clickable link instead of plain text.
        /// </summary>
        protected void AppendCell(HtmlElement tr, string text, string id, string className, HtmlElementEventHandler clickEvent, string style)
        {
            var td = Document.CreateElement("td");
            td.Style = style;
            AppendButton(td, text, id, className, clickEvent);
            tr.AppendChild(td);
        }

        protected void AppendActionButton(HtmlElement parent, string text, string id, string className, HtmlElementEventHandler clickEvent)
        {
            AppendButton(parent, text, id, "btn btn-primary btn-sm d-block mb-2 " + className, clickEvent);
        }

        /// <summary>
        /// Buttons are anchors with href "#". The class is set through the DOM property name
        /// className, which is what this SetAttribute on the WinForms HtmlElement applies as the
        /// element's class.
        /// </summary>
        protected void AppendButton(HtmlElement parent, string text, string id, string className, HtmlElementEventHandler clickEvent)
        {
            var button = Document.CreateElement("a");
            button.Id = id;
            button.InnerText = text;
            button.SetAttribute("href", "#");
            button.SetAttribute("className", className);
            button.Click += clickEvent;
            parent.AppendChild(button);
        }

        protected HtmlElement AppendOption(HtmlElement select, string text, string value)
        {
            return AppendOption(select, text, value, false);
        }

        /// <summary>
        /// Adds the selected attribute only when asked, and returns the option so that callers can
        /// set further attributes on it.
        /// </summary>
        protected HtmlElement AppendOption(HtmlElement select, string text, string value, bool selected)
        {
            var option = Document.CreateElement("option");
            option.SetAttribute("value", value);
            if (selected)
                option.SetAttribute("selected", "selected");
            option.InnerText = text;
            select.AppendChild(option);
            return option;
        }

        /// <summary>
        /// Replaces the command text, so call it on the insert's own connection right after the
        /// insert. SQLite returns the row id as a 64-bit integer, which is why the result is cast
        /// to long.
        /// </summary>
        protected long GetLastInsertedId(SQLiteCommand command)
        {
            command.CommandText = "select last_insert_rowid()";
            return (long)command.ExecuteScalar();
        }

        protected void SetInputValueById(string name, int value)
        {
            SetInputValueById(name, value.ToString());
        }

        protected void SetInputValueById(string name, decimal value)
        {
            SetInputValueById(name, value.ToString());
        }

        /// <summary>
        /// The element must exist, since GetElementById returns null for an unknown id.
        /// </summary>
        protected void SetInputValueById(string name, string value)
        {
            Document.GetElementById(name).SetAttribute("value", value);
        }

        protected string GetInputValueById(string name)
        {
            return Document.GetElementById(name).GetAttribute("value");
        }

        protected HtmlElement AppendListElement(HtmlElement parent, string text)
        {
            var element = Document.CreateElement("span");
            element.SetAttribute("className", "text-muted d-block");
            element.InnerText = text;
            parent.AppendChild(element);
            return element;
        }

        protected long GetRowId(object sender)
        {
            return GetRowId(sender, 2);
        }

        /// <summary>
        /// Splits the element id on '_' and parses the part at index numberOfParts minus one. For
        /// example, "edit_42" with the default of 2 gives 42, and "cr_edit_7" with 3 gives 7. A
        /// missing part or a non-numeric part throws.
        /// </summary>
        protected long GetRowId(object sender, int numberOfParts)
        {
            string[] idParts = ((HtmlElement)sender).GetAttribute("id").Split('_');
            return long.Parse(idParts[numberOfParts - 1]);
        }
    }
}

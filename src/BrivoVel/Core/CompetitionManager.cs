/*
 * Runs an HTML interface inside a WinForms WebBrowser, backed by a local SQLite file, and polls
 * two web services. The constructor creates the database from a template resource when the file is
 * absent. It then hands the connection and resources to the view base classes and writes the first
 * view's HTML into the browser. Views navigate by raising ChangeView with a target name and up to
 * three tags; the manager releases the current view, builds the new one, records the previous name
 * and tags on it and rewrites the page, and DocumentCompleted then calls the new view's Init.
 * Identify and ping requests share one counter, so that overlapping calls produce a single Busy,
 * then Online or Offline, status change.
 */
using Custom.Net;
using BrivoVel.Core.DataClasses;
using BrivoVel.Core.Views;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows.Forms;

namespace BrivoVel.Core
{
    /// <summary>
    /// Signatures of the three public events: status changes come from OnChangeConnectionStatus,
    /// identify completion from Identify_Completed, and the end of a competition from End.
    /// </summary>
    public delegate void ManagerConnectionChangeStatusEvent(object sender, ConnectionStatus connectionStatus);
    public delegate void ManagerIdentifyCompletedEvent(object sender);
    public delegate void ManagerEndCompetitionEvent(object sender);
    public class CompetitionManager
    {
        /// <summary>
        /// GetViewById maps this id to CreateFirstUserView; it is the view shown at start-up and
        /// again after ResetData.
        /// </summary>
        private const uint FirstViewId = 1;

        private WebBrowser WebBrowser;
        private ResourceManager ResourceManager;
        private HTMLView CurrentView;
        private List<HTMLView> Views = new List<HTMLView>();
        /// <summary>
        /// The View base class gets this connection through View.Init, so replacing it, as
        /// ResetData does, requires calling View.Init again.
        /// </summary>
        private SQLiteConnection Connection;
        private string AppPath;
        private string DbPath;
        private APIServer ApiServer;

        /// <summary>
        /// Both requests are built when the object is created, so their addresses are those in
        /// Settings at that moment; UpdateWebServiceAddresses reads them again later.
        /// </summary>
        private WebServiceRequest wsrIdentify = new WebServiceRequest(Settings.GetWebServiceAddress("identify"), 60);
        private WebServiceRequest wsrPing = new WebServiceRequest(Settings.GetWebServiceAddress("ping"), 30);
        public bool CanSend = true;
        /// <summary>
        /// Number of requests that have been sent and have not yet completed. Request_BeforeSend
        /// adds one and ShowConnectionStatus removes one, and the status leaves Busy only when the
        /// count returns to zero.
        /// </summary>
        private int ConnectionCount;

        public event ManagerConnectionChangeStatusEvent ConnectionChangeStatus;
        /// <summary>
        /// Set to Offline in the constructor, then to every status passed through
        /// OnChangeConnectionStatus.
        /// </summary>
        public ConnectionStatus LastConnectionStatus { get; private set; }
        public event ManagerIdentifyCompletedEvent IdentifyCompleted;
        public event ManagerEndCompetitionEvent EndCompetition;

        public CompetitionManager(
            WebBrowser webBrowser,
            ResourceManager resourceManager,
            string appPath,
            int apiPort)
        {
            AppPath = appPath;
            // AppPath is joined without a separator, so it must end with one; for example "app\\"
            // gives "app\\brivovel.sqlite".
            DbPath = AppPath + "brivovel.sqlite";

            ResourceManager = resourceManager;
            Connection = new SQLiteConnection("Data Source=" + DbPath + "; Version=3;");
            // The schema is built only when the file does not exist; an existing database is used
            // as it is. The connection is closed again after the template script runs.
            if (!File.Exists(DbPath))
            {
                Connection.Open();
                var dbTemplateCommand = new SQLiteCommand(resourceManager.GetString("db_template"), Connection);
                dbTemplateCommand.ExecuteNonQuery();
                Connection.Close();
            }

            // Views read the resource manager and connection statically, so this must run before
            // GetViewById constructs the first view below.
            View.Init(resourceManager, Connection);

            // Creates the temp folder and copies the font files into it before any view content
            // that refers to them is produced.
            HTMLView.Init(appPath + "temp\\");

            CurrentView = GetViewById(FirstViewId);

            WebBrowser = webBrowser;
            // DocumentCompleted runs the current view's Init after the browser finishes loading
            // each written page.
            WebBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(DocumentCompleted);
            WebBrowser.PreviewKeyDown += new PreviewKeyDownEventHandler(WebBrowser_KeyDown);
            // Navigating to about:blank and writing an empty string gives the browser a Document
            // before DocumentText is set; that Document is captured for all views just below.
            WebBrowser.Navigate("about:blank");
            WebBrowser.Document.Write(string.Empty);
            WebBrowser.DocumentText = CurrentView.GetContent();
            // Every view creates and looks up elements through this single static document.
            HTMLView.Document = webBrowser.Document;

            LastConnectionStatus = ConnectionStatus.Offline;

            // If the API server cannot be created on the port, the exception is logged and a
            // message is shown using the apiError resource formatted with the port. Construction
            // still finishes, with ApiServer left null.
            try
            {
                ApiServer = new APIServer(apiPort);
            }
            catch (Exception exception)
            {
                LogFile.Write(exception);
                MessageBox.Show(string.Format(resourceManager.GetString("apiError"), apiPort));
            }
        }

        /// <summary>
        /// F5 rebuilds the current view from its id, carries over its three tags, and rewrites the
        /// page. Unlike ChangeView, the new instance gets no PrevName or Prev tags.
        /// </summary>
        private void WebBrowser_KeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
            {
                uint id = CurrentView.Id;
                object tag = CurrentView.Tag;
                object tag2 = CurrentView.Tag2;
                object tag3 = CurrentView.Tag3;
                CurrentView.Release();
                CurrentView = GetViewById(id);
                CurrentView.Tag = tag;
                CurrentView.Tag2 = tag2;
                CurrentView.Tag3 = tag3;
                WebBrowser.Navigate("about:blank");
                WebBrowser.Document.Write(string.Empty);
                WebBrowser.DocumentText = CurrentView.GetContent();
            }
        }

        /// <summary>
        /// Wipes all data by deleting the database file and recreating it from the template, then
        /// returns to the first view. Garbage collection and pending finalizers are forced after
        /// Dispose because System.Data.SQLite can keep the file open until unreferenced handles are
        /// finalized, which would make File.Delete fail.
        /// </summary>
        public void ResetData()
        {
            Connection.Dispose();
            Connection = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (File.Exists(DbPath))
                File.Delete(DbPath);

            Connection = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;");
            Connection.Open();
            var dbTemplateCommand = new SQLiteCommand(ResourceManager.GetString("db_template"), Connection);
            dbTemplateCommand.ExecuteNonQuery();
            Connection.Close();

            // The old connection was disposed, so views must be given the new one.
            View.Init(ResourceManager, Connection);

            HTMLView.Init(AppPath + "temp\\");
            CurrentView.Release();
            CurrentView = GetViewById(FirstViewId);
            WebBrowser.Navigate("about:blank");
            WebBrowser.Document.Write(string.Empty);
            WebBrowser.DocumentText = CurrentView.GetContent();
        }

        /// <summary>
        /// Attaches credentials, user parameters and handlers to the requests, and must run before
        /// StartWebServices. Calling it twice would attach every handler twice.
        /// </summary>
        public void InitWebServices()
        {
            wsrIdentify.SetCredentials("SERVICE_USER_PLACEHOLDER", "SERVICE_PASSWORD_PLACEHOLDER");
            wsrIdentify.Parameters.Add("identifier", Settings.User.Identifier);
            wsrIdentify.Parameters.Add("mac", Settings.User.MAC);
            wsrIdentify.Parameters.Add("phone_number", Settings.User.PhoneNumber);
            wsrIdentify.BeforeSend += new WebServiceRequestBeforeSendDelegate(Request_BeforeSend);
            wsrIdentify.Completed += new WebServiceRequestCompletedDelegate(Identify_Completed);

            // Ping is set up only for admins; for other users wsrPing gets no handlers and is
            // never started or stopped.
            if (Settings.User.IsAdmin)
            {
                wsrPing.SetCredentials("SERVICE_USER_PLACEHOLDER", "SERVICE_PASSWORD_PLACEHOLDER");
                wsrPing.Parameters.Add("identifier", Settings.User.Identifier);
                wsrPing.BeforeSend += new WebServiceRequestBeforeSendDelegate(Request_BeforeSend);
                wsrPing.Completed += new WebServiceRequestCompletedDelegate(Ping_Completed);
            }
        }

        /// <summary>
        /// Every user is identified; only admins, for whom InitWebServices set ping up, also ping.
        /// </summary>
        public void StartWebServices()
        {
            wsrIdentify.Start();
            if (Settings.User.IsAdmin)
            {
                wsrPing.Start();
            }
        }

        /// <summary>
        /// Matches StartWebServices: ping is stopped only for admins.
        /// </summary>
        public void StopWebServices()
        {
            wsrIdentify.Stop();
            if (Settings.User.IsAdmin)
            {
                wsrPing.Stop();
            }
        }

        /// <summary>
        /// Reloads both addresses from Settings; the credentials, parameters and handlers already
        /// on the requests stay as they are.
        /// </summary>
        public void UpdateWebServiceAddresses()
        {
            wsrIdentify.Url = new Uri(Settings.GetWebServiceAddress("identify"));
            wsrPing.Url = new Uri(Settings.GetWebServiceAddress("ping"));
        }

        /// <summary>
        /// Clears the in-progress flag and stops both requests before raising EndCompetition.
        /// Ping_Completed calls it when the server answers with status 0.
        /// </summary>
        public void End()
        {
            Settings.CompetitionInProgress = false;
            StopWebServices();
            EndCompetition(this);
        }

        private void OnChangeConnectionStatus(ConnectionStatus connectionStatus)
        {
            LastConnectionStatus = connectionStatus;
            ConnectionChangeStatus(this, connectionStatus);
        }

        /// <summary>
        /// Only the completion that brings the counter to zero reports a status. For example,
        /// identify and ping are both sent: the count goes 0 to 1 (Busy is raised), then to 2. The
        /// first reply brings it to 1 with no event, and the second brings it to 0 and raises
        /// Online or Offline from that last reply alone.
        /// </summary>
        private void ShowConnectionStatus(bool successful)
        {
            if (--ConnectionCount == 0)
            {
                if (successful)
                    OnChangeConnectionStatus(ConnectionStatus.Online);
                else
                    OnChangeConnectionStatus(ConnectionStatus.Offline);
            }
        }

        /// <summary>
        /// Only the first of several overlapping requests raises Busy.
        /// </summary>
        private void Request_BeforeSend(object sender)
        {
            if (ConnectionCount == 0)
                OnChangeConnectionStatus(ConnectionStatus.Busy);

            ConnectionCount++;
        }

        /// <summary>
        /// Expects a reply of the form pong|integer, split at the first '|' only. For example,
        /// "pong|1" counts as success, "pong|0" ends the competition and still counts as success,
        /// and "pong|x", errors or cancellation count as failure.
        /// </summary>
        private void Ping_Completed(object sender, WebServiceRequestCompletedArgs e)
        {
            bool successful = false;
            if (e.Error == null && !e.Cancelled)
            {
                string[] parts = e.Result.Split(new char[] { '|' }, 2);
                if (parts.Length == 2 &&
                    parts[0] == "pong" &&
                    int.TryParse(parts[1], out int status))
                {
                    if (status == 0)
                    {
                        End();
                    }
                    successful = true;
                }
            }
            ShowConnectionStatus(successful);
        }

        /// <summary>
        /// Expects ok|full name. On success it stops the identify request, stores the name and
        /// raises IdentifyCompleted. Only admins report the real outcome to the status counter; for
        /// other users false is always passed.
        /// </summary>
        private void Identify_Completed(object sender, WebServiceRequestCompletedArgs e)
        {
            bool successful = false;
            if (e.Error == null && !e.Cancelled)
            {
                string[] parts = e.Result.Split(new char[] { '|' }, 2);
                if (parts.Length == 2 && parts[0] == "ok")
                {
                    wsrIdentify.Stop();
                    successful = true;
                    Settings.User.FullName = parts[1];
                    IdentifyCompleted(this);
                }
            }

            if (Settings.User.IsAdmin)
                ShowConnectionStatus(successful);
            else
                ShowConnectionStatus(false);
        }

        /// <summary>
        /// Fires once the page written into DocumentText has loaded, so the view's Init can find
        /// the elements of the new page.
        /// </summary>
        private void DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            CurrentView.Init();
        }

        /// <summary>
        /// Maps ids 1 to 24 to view classes, in the same order as the name constants in HTMLView;
        /// an unknown id returns null. Each newly built view is subscribed to ChangeView so that it
        /// can start navigation.
        /// </summary>
        private HTMLView GetViewById(uint id)
        {
            HTMLView view = Views.FirstOrDefault(x => x.Id == id);
            if (view == null)
            {
                switch (id)
                {
                    case 1:
                        view = new CreateFirstUserView();
                        break;
                    case 2:
                        view = new LoginView();
                        break;
                    case 3:
                        view = new LogoutView();
                        break;
                    case 4:
                        view = new ProfileView();
                        break;
                    case 5:
                        view = new ProfileEditView();
                        break;
                    case 6:
                        view = new DashboardView();
                        break;
                    case 7:
                        view = new UserListView();
                        break;
                    case 8:
                        view = new UserAddView();
                        break;
                    case 9:
                        view = new UserEditView();
                        break;
                    case 10:
                        view = new UserView();
                        break;
                    case 11:
                        view = new UnitListView();
                        break;
                    case 12:
                        view = new UnitAddView();
                        break;
                    case 13:
                        view = new UnitEditView();
                        break;
                    case 14:
                        view = new ProviderListView();
                        break;
                    case 15:
                        view = new ProviderAddView();
                        break;
                    case 16:
                        view = new ProviderEditView();
                        break;
                    case 17:
                        view = new CRListView();
                        break;
                    case 18:
                        view = new CRAddView();
                        break;
                    case 19:
                        view = new CREditView();
                        break;
                    case 20:
                        view = new CRView();
                        break;
                    case 21:
                        view = new CRChangeStatusView();
                        break;
                    case 22:
                        view = new CRValuationView();
                        break;
                    case 23:
                        view = new CRArchivingView();
                        break;
                    case 24:
                        view = new CRExportView();
                        break;
                }

                if (view != null)
                    view.ChangeView += ChangeView;
            }
            return view;
        }

        /// <summary>
        /// Name-keyed counterpart of GetViewById, used by ChangeView; both switches have to be
        /// updated together when a view is added. An unmatched name returns null.
        /// </summary>
        private HTMLView GetViewByName(string name)
        {
            HTMLView view = Views.FirstOrDefault(x => x.Name == name);
            if (view == null)
            {
                switch (name)
                {
                    case HTMLView.CreateFirstUserName:
                        view = new CreateFirstUserView();
                        break;
                    case HTMLView.LoginName:
                        view = new LoginView();
                        break;
                    case HTMLView.LogoutName:
                        view = new LogoutView();
                        break;
                    case HTMLView.ProfileName:
                        view = new ProfileView();
                        break;
                    case HTMLView.ProfileEditName:
                        view = new ProfileEditView();
                        break;
                    case HTMLView.DashboardName:
                        view = new DashboardView();
                        break;
                    case HTMLView.UserListName:
                        view = new UserListView();
                        break;
                    case HTMLView.UserAddName:
                        view = new UserAddView();
                        break;
                    case HTMLView.UserEditName:
                        view = new UserEditView();
                        break;
                    case HTMLView.UserName:
                        view = new UserView();
                        break;
                    case HTMLView.UnitListName:
                        view = new UnitListView();
                        break;
                    case HTMLView.UnitAddName:
                        view = new UnitAddView();
                        break;
                    case HTMLView.UnitEditName:
                        view = new UnitEditView();
                        break;
                    case HTMLView.ProviderListName:
                        view = new ProviderListView();
                        break;
                    case HTMLView.ProviderAddName:
                        view = new ProviderAddView();
                        break;
                    case HTMLView.ProviderEditName:
                        view = new ProviderEditView();
                        break;
                    case HTMLView.CRListName:
                        view = new CRListView();
                        break;
                    case HTMLView.CRAddName:
                        view = new CRAddView();
                        break;
                    case HTMLView.CREditName:
                        view = new CREditView();
                        break;
                    case HTMLView.CRName:
                        view = new CRView();
                        break;
                    case HTMLView.CRChangeStatusName:
                        view = new CRChangeStatusView();
                        break;
                    case HTMLView.CRValuationName:
                        view = new CRValuationView();
                        break;
                    case HTMLView.CRArchivingName:
                        view = new CRArchivingView();
                        break;
                    case HTMLView.CRExportName:
                        view = new CRExportView();
                        break;
                }

                if (view != null)
                    view.ChangeView += ChangeView;
            }
            return view;
        }

        /// <summary>
        /// Handles every view's ChangeView event. The outgoing view's name and tags are read before
        /// Release and stored as the new view's Prev values, which lets the new view go back with
        /// OnChangeView(HTMLView).
        /// </summary>
        private void ChangeView(object sender, string name, object tag, object tag2, object tag3)
        {
            string prevName = CurrentView.Name;
            object prevTag = CurrentView.Tag;
            object prevTag2 = CurrentView.Tag2;
            object prevTag3 = CurrentView.Tag3;
            CurrentView.Release();
            CurrentView = GetViewByName(name);
            CurrentView.Tag = tag;
            CurrentView.Tag2 = tag2;
            CurrentView.Tag3 = tag3;
            CurrentView.PrevName = prevName;
            CurrentView.PrevTag = prevTag;
            CurrentView.PrevTag2 = prevTag2;
            CurrentView.PrevTag3 = prevTag3;
            WebBrowser.Navigate("about:blank");
            WebBrowser.Document.Write(string.Empty);
            WebBrowser.DocumentText = CurrentView.GetContent();
        }
    }
}

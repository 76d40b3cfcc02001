/*
 * Connects an embedded web panel to the host application. Script in the page calls
 * _JavascriptCallEvents by name, and it forwards each command or query to a method of
 * SharedViewsHostObject. The page also registers callback ids, which the host later invokes to
 * push login changes and panel refreshes back to it. Login details are read lazily from the login
 * manager into a cached AuthData object, which is emptied whenever the manager reports an auth
 * status change. Upload progress and completion reported by the page are written into sessions
 * looked up by id, and entitlement is answered by a licensing object built from two status-check
 * adaptors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Inventor;
using AddinNETFramework;
using Autodesk.Inventor.WebBrowser;
using Newtonsoft.Json;
using Autodesk.Inventor.Cgt;

namespace SharedViews
{
    /// <summary>
    /// Registered with the login manager under a fixed key in the constructor; Clear unregisters
    /// with the same key, so the two strings must stay identical.
    /// </summary>
    public class SharedViewsHostObject : A360LoginManager.ILoginEventsListener
    {
        /// <summary>
        /// Obtained once from GetInstance; the constructor, GetServerType and Clear check it for
        /// null before use.
        /// </summary>
        readonly A360LoginManager _loginMgr;
        /// <summary>
        /// Cache of the current user's login details; its own IsLoginValid flag, not the manager's,
        /// decides whether GotLoginData fetches fresh values.
        /// </summary>
        private readonly AuthData _authData;
        private SharedViewsWebView _webView = null;
        private _JavascriptCallEvents _Events;
        /// <summary>
        /// Callback ids handed over by the page through OnNotifyCallback; while a callback's id is
        /// still empty, the host never invokes that callback.
        /// </summary>
        private string _loginStatusChangeCallbackId = string.Empty;
        private string _refreshPanelCallbackId = string.Empty;
        public SharedViewsLicensing Licensing { get; private set; }
        /// <summary>
        /// Mutable holder filled by GotLoginData and reset by ClearLoginData; its fields are null
        /// until the first fill or reset.
        /// </summary>
        public class AuthData
        {
            public string User;
            public string Email;
            public string Id;
            public bool IsLoginValid;
            public string OAuth2Token;
        }

        /// <summary>
        /// Registration happens here, so constructing the object subscribes it to login changes
        /// until Clear is called.
        /// </summary>
        public SharedViewsHostObject(SharedViewsWebView webView)
        {
            _webView = webView;
            _authData = new AuthData();
            _loginMgr = A360LoginManager.GetInstance();
            if (_loginMgr != null)
                _loginMgr.Register("inventor-shared-views", this);
            Licensing = new SharedViewsLicensing(new EntitlementCheckAdaptor(), new SubscriptionCheckAdaptor());
        }

        void A360LoginManager.ILoginEventsListener.OnAuthStatusChanged(A360LoginManager.AuthStatusChangeReason reason)
        {
            // Clearing first resets IsLoginValid, so the following GotLoginData fetches a fresh
            // token and user instead of keeping the old ones; if the user is now signed out, the
            // cache stays empty.
            ClearLoginData();
            GotLoginData();
            // The page is notified only when it has registered a callback id and the browser
            // exists; the callback receives an empty string.
            if (!string.IsNullOrEmpty(_loginStatusChangeCallbackId) && _webView != null && _webView.WebBrowser != null)
            {
                _webView.WebBrowser.InvokeJavascriptCallback(_loginStatusChangeCallbackId, "");
            }
        }

        /// <summary>
        /// When signed in and a refresh callback is registered, the page refreshes itself through
        /// that callback with true; otherwise, including when signed out, the web view singleton is
        /// refreshed instead.
        /// </summary>
        public void RefreshPanel()
        {
            if (GotLoginData() && !string.IsNullOrEmpty(_refreshPanelCallbackId) && _webView != null && _webView.WebBrowser != null)
            {
                _webView.WebBrowser.InvokeJavascriptCallback(_refreshPanelCallbackId, true);
            }
            else
            {
                SharedViewsWebView.Instance.Refresh();
            }
        }

        /// <summary>
        /// Returns the cached name without querying the login manager, so it is null or empty until
        /// GotLoginData has run with a valid login.
        /// </summary>
        public string GetUserName()
        {
            return _authData?.User;
        }

        public string GetUserId()
        {
            return _authData?.Id;
        }

        /// <summary>
        /// Asks the login manager directly rather than the cache, so it can be true before the
        /// cached fields are filled.
        /// </summary>
        public bool GetIsLoggedIn()
        {
            return _loginMgr.IsLoginValid();
        }

        public void ErrorPageRefresh()
        {
            _webView.LoadShareViewUrl();
        }

        /// <summary>
        /// Handing out the token also marks the web view's panel UI as ready to execute; when
        /// nobody is signed in, the result is null and the flag is left untouched.
        /// </summary>
        public string GetOAuth2Token()
        {
            if (GotLoginData())
            {
                SharedViewsWebView.Instance.PanelUIReadyToExecute = true;
                return _authData.OAuth2Token;
            }
            return null;
        }

        /// <summary>
        /// Distinguishes between Staging and Production.
        /// </summary>
        /// <returns>
        /// 0 == LIVE
        /// 1 == STG
        /// </returns>
        public int GetServerType()
        {
            // The int cast exposes the enum's underlying value to the page, so changing that
            // enum's values would change what the page receives.
            if (_loginMgr != null)
                return (int)(_loginMgr.GetServer());
            return 0;
        }

        /// <summary>
        /// Resets to empty strings rather than null, so after the first status change GetUserName
        /// and GetUserId return "" while signed out.
        /// </summary>
        void ClearLoginData()
        {
            _authData.OAuth2Token = "";
            _authData.User = "";
            _authData.Id = "";
            _authData.IsLoginValid = false;
            _authData.Email = "";
        }

        /// <summary>
        /// Returns whether the manager reports a valid login, and copies the token, name, id and
        /// email only when the cache is marked invalid. Once the cache is filled, later calls reuse
        /// the same token until an auth status change clears it.
        /// </summary>
        private bool GotLoginData()
        {
            bool gotLoginInfo = false;
            if (_loginMgr.IsLoginValid())
            {
                if (!_authData.IsLoginValid)
                {
                    _authData.OAuth2Token = _loginMgr.GetOAuth2AccessToken();
                    _authData.User = _loginMgr.GetUserName();
                    _authData.Id = _loginMgr.GetUserId();
                    _authData.IsLoginValid = true;
                    _authData.Email = _loginMgr.GetUserEmail();
                }
                gotLoginInfo = true;
            }
            return gotLoginInfo;
        }

        /// <summary>
        /// Outside staging, the licensing status enum is returned as its integer value; in staging
        /// the licensing check is not run at all.
        /// </summary>
        public int GetIsEntitled()
        {
            if (!IsStaging())
            {
                return (int)Licensing.GetLicensingStatus();
            }
            return (int)SharedViewsLicensing.SVLicensingStatus.Entitled; //all good in staging
        }

        /// <summary>
        /// Returns true if environment uses staging endpoints.
        /// </summary>
        /// <returns></returns>
        public bool IsStaging()
        {
            return _loginMgr.GetServer() == A360LoginManager.ServerType.Staging;
        }

        /// <summary>
        /// Uses the cached login if there is one; otherwise it runs the interactive sign-on and, if
        /// that succeeds and the manager then reports a valid login, returns the new token. An
        /// empty string means no token was obtained.
        /// </summary>
        public string SignIn()
        {
            string token = string.Empty;
            if (GotLoginData())
            {
                token = _authData.OAuth2Token;
            }
            else if (SignOn() && GotLoginData())
            {
                token = _authData.OAuth2Token;
            }
            return token;
        }

        /// <summary>
        /// Passes the application object to the login manager's sign-on; OnQueryCall returns the
        /// boolean result to the page unchanged.
        /// </summary>
        public bool SignOn()
        {
            return _loginMgr.SignOn(SharedViewsAddInServer.Instance.InventorApplication);
        }

        public void StartCollaborationCommand()
        {
            SharedViewsAddInServer.Instance.AppMenuItem.FakeMenuItemOnExecute();
        }

        /// <summary>
        /// Optionally signs the url through the login manager, then opens it only when it parses as
        /// an absolute http or https address; other schemes and malformed strings are ignored
        /// without notice. Any exception, including one from signing, is shown to the user instead
        /// of propagating back into the browser call.
        /// </summary>
        public void LaunchBrowser(string url, bool sign)
        {
            try
            {
                if (sign)
                {
                    url = _loginMgr.SignUrlForBrowser(url, false);
                }
                // IsWellFormedUriString rejects strings with unescaped characters, TryCreate
                // requires an absolute form, and the scheme test limits shell execution to web
                // addresses.
                if (Uri.IsWellFormedUriString(url, UriKind.RelativeOrAbsolute)
                    && Uri.TryCreate(url, UriKind.Absolute, out Uri parsedUrl)
                    && (parsedUrl.Scheme == Uri.UriSchemeHttp || parsedUrl.Scheme == Uri.UriSchemeHttps))
                {
                    // Useful code snippet to launch a webpage and open it into the appropriate browser,
                    // depending on what the Windows defaults are
                    ProcessStartInfo sInfo = new ProcessStartInfo(url)
                    {
                        UseShellExecute = true
                    };
                    // With UseShellExecute the url is handed to the system's default handler
                    // rather than started as an executable path.
                    Process.Start(sInfo);
                }
            }
            catch (Exception ex)
            {
                SharedViewsAddInServer.Instance.ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Looks up the session by upload id and records the bytes uploaded so far. Any exception,
        /// such as dereferencing a null result from Find, is swallowed, so a progress message never
        /// raises an error back into the page.
        /// </summary>
        public void UpdateUploadProgress(string uploadId, long uploadedBytes, long totalBytes)
        {
            try
            {
                var session = SVxUploadingSessionManager.Instance.Find(uploadId);
                session.UploadedSize = uploadedBytes;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Status comparison ignores case, so "success" and "Success" both store the viewer link,
        /// while any other status than SUCCESS or ERROR only records the error code. A found
        /// session is disposed once completion is handled, whatever the status; an unknown id is
        /// ignored.
        /// </summary>
        public void UploadCompleted(string uploadId, string status, int errorCode, string errorMessage, string viewerLink)
        {
            var session = SVxUploadingSessionManager.Instance.Find(uploadId);
            if (session != null)
            {
                session.ErrorCode = errorCode;
                if (string.Equals(status, "SUCCESS", StringComparison.CurrentCultureIgnoreCase))
                {
                    session.UploadURL = viewerLink;
                }
                else if (string.Equals(status, "ERROR", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The failure is reported as a waypoint whose message attribute combines code
                    // and text, e.g. code 500 with "Timeout" gives "500 - Timeout".
                    var args = new Dictionary<string, string>();
                    args.Add(CIPUtil.CIPAttributeName.AUploadFailureMessage.ToString(), $"{errorCode} - {errorMessage}");
                    CIPUtil.CreateWaypoint(CIPUtil.CIPWaypointName.WSVShareUploadFailed, CIPUtil.CIPStateName.SSVSharedViews, args);
                }
                session.Dispose();
            }
        }

        public void LaunchHelp()
        {
            SharedViewsAddInServer.Instance.LaunchHelp(F1Help.Help_Topic.Share_Design);
        }

        /// <summary>
        /// Unregisters with the same key as the constructor; afterwards auth status changes no
        /// longer reach OnAuthStatusChanged.
        /// </summary>
        public void Clear()
        {
            if (_loginMgr != null)
            {
                _loginMgr.Unregister("inventor-shared-views");
            }
        }

        /// <summary>
        /// The handler object is created once and reused, so calling this again registers the same
        /// instance with the current browser; nothing is registered while the browser is missing.
        /// </summary>
        public void RegisterWebBrowserCallback()
        {
            if (_Events == null)
            {
                _Events = new _JavascriptCallEvents(this);
            }
            if (_webView != null && _webView.WebBrowser != null)
            {
                _webView.WebBrowser.RegisterCallHandler(_Events);
            }
        }

        /// <summary>
        /// Dispatches calls from page script by name, compared case-insensitively in the current
        /// culture; unknown names are ignored by OnCommandCall and answered with an empty string by
        /// OnQueryCall.
        /// </summary>
        private class _JavascriptCallEvents : IWebBrowserJavaScriptCallEvents //Note that this interface must be derived from ALL other web browser event interfaces
        {
            private SharedViewsHostObject _Owner;
            public _JavascriptCallEvents(SharedViewsHostObject owner)
            {
                _Owner = owner;
            }

            /// <summary>
            /// Parameters arrive as a JSON string and are parsed only for commands that need them.
            /// Values convert from the dynamic JSON at assignment, so a missing boolean or number,
            /// or a value that cannot convert, fails there before the owner method runs.
            /// </summary>
            public void OnCommandCall(string name, string jsonParameters)
            {
                if (string.Equals(name, "RefreshPanel", StringComparison.CurrentCultureIgnoreCase))
                {
                    _Owner.RefreshPanel();
                }
                else if (string.Equals(name, "ErrorPageRefresh", StringComparison.CurrentCultureIgnoreCase))
                {
                    _Owner.ErrorPageRefresh();
                }
                else if (string.Equals(name, "StartCollaborationCommand", StringComparison.CurrentCultureIgnoreCase))
                {
                    _Owner.StartCollaborationCommand();
                }
                else if (string.Equals(name, "LaunchBrowser", StringComparison.CurrentCultureIgnoreCase))
                {
                    dynamic json = JsonConvert.DeserializeObject(jsonParameters);
                    string url = json["url"];
                    bool sign = json["sign"];
                    _Owner.LaunchBrowser(url, sign);
                }
                else if (string.Equals(name, "UpdateUploadProgress", StringComparison.CurrentCultureIgnoreCase))
                {
                    dynamic json = JsonConvert.DeserializeObject(jsonParameters);
                    string uploadId = json["uploadId"];
                    long uploadedBytes = json["uploadedBytes"];
                    long totalBytes = json["totalBytes"];

                    _Owner.UpdateUploadProgress(uploadId, uploadedBytes, totalBytes);
                }
                else if (string.Equals(name, "UploadCompleted", StringComparison.CurrentCultureIgnoreCase))
                {
                    dynamic json = JsonConvert.DeserializeObject(jsonParameters);
                    string uploadId = json["uploadId"];
                    string status = json["status"];
                    int errorCode = json["errorCode"];
                    string errorMessage = json["errorMessage"];
                    string viewerLink = json["viewerLink"];

                    _Owner.UploadCompleted(uploadId, status, errorCode, errorMessage, viewerLink);
                }
                else if (string.Equals(name, "LaunchHelp", StringComparison.CurrentCultureIgnoreCase))
                {
                    _Owner.LaunchHelp();
                }
                else if (string.Equals(name, "Clear", StringComparison.CurrentCultureIgnoreCase))
                {
                    _Owner.Clear();
                }
            }

            /// <summary>
            /// Each answer is returned as object, so the page receives a string, boolean or integer
            /// depending on the query name.
            /// </summary>
            public object OnQueryCall(string name, string jsonParameters)
            {
                if (string.Equals(name, "GetUserName", StringComparison.CurrentCultureIgnoreCase))
                {
                    return _Owner.GetUserName();
                }
                if (string.Equals(name, "GetUserId", StringComparison.CurrentCultureIgnoreCase))
                {
                    return _Owner.GetUserId();
                }
                if (string.Equals(name, "GetIsLoggedIn", StringComparison.CurrentCultureIgnoreCase))
                {
                    return _Owner.GetIsLoggedIn();
                }
                if (string.Equals(name, "GetOAuth2Token", StringComparison.CurrentCultureIgnoreCase))
                {
                    return _Owner.GetOAuth2Token();
                }
                if (string.Equals(name, "GetServerType", StringComparison.CurrentCultureIgnoreCase))
                {
                    return _Owner.GetServerType();
                }
                if (string.Equals(name, "GetIsEntitled", StringComparison.CurrentCultureIgnoreCase))
                {
                    return _Owner.GetIsEntitled();
                }
                if (string.Equals(name, "IsStaging", StringComparison.CurrentCultureIgnoreCase))
                {
                    return _Owner.IsStaging();
                }
                if (string.Equals(name, "SignIn", StringComparison.CurrentCultureIgnoreCase))
                {
                    return _Owner.SignIn();
                }
                if (string.Equals(name, "SignOn", StringComparison.CurrentCultureIgnoreCase))
                {
                    return _Owner.SignOn();
                }
                return string.Empty;
            }

            /// <summary>
            /// Stores the id the page supplies for a named callback; a repeated notification
            /// replaces the previous id, and unknown names are ignored.
            /// </summary>
            public void OnNotifyCallback(string callbackName, string callbackId)
            {
                if (string.Equals(callbackName, "loginStatusChangeCallback", StringComparison.CurrentCultureIgnoreCase))
                {
                    _Owner._loginStatusChangeCallbackId = callbackId;
                }
                else if (string.Equals(callbackName, "refreshPanelCallback", StringComparison.CurrentCultureIgnoreCase))
                {
                    _Owner._refreshPanelCallbackId = callbackId;
                }
            }
        }

        /// <summary>
        /// Checks a plugin license silently under the restricted operate role and maps the result
        /// to just two states: not authorized, or active.
        /// </summary>
        private class EntitlementCheckAdaptor : ISubscriptionStatusCheck
        {
            public StatusEnum SubscriptionStatus
            {
                get
                {
                    var pLicManager = SharedViewsAddInServer.Instance.InventorApplication.TransientObjects.CreateNameValueMap();
                    pLicManager.Add("silentMode", true);
                    pLicManager.Add("licenseRole", LicenseRoleEnum.kRestrictedProductOperateRole);
                    var stat = SharedViewsAddInServer.Instance.InventorApplication.GetPluginLicenseManager2("svc0000086", pLicManager);

                    if (stat.IsAuthorized == false)
                        return StatusEnum.kLicenseNotAuthorizedStatus;
                    else
                        return StatusEnum.kSubscriptionActiveAtVersionStatus;
                }
            }
        }
        /// <summary>
        /// Passes the application's own subscription status straight through to the licensing
        /// object.
        /// </summary>
        private class SubscriptionCheckAdaptor : ISubscriptionStatusCheck
        {
            public StatusEnum SubscriptionStatus
            {
                get
                {
                    return SharedViewsAddInServer.Instance.InventorApplication.SubscriptionStatus;
                }
            }
        }
    }
}

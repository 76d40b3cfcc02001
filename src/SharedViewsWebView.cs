/*
 * Hosts the Shared Views page in an embedded browser and holds host-side work until the page is
 * ready. ShowCollaborationWebView attaches the browser and loads the page on first use.
 * LoadShareViewUrl builds the address from the server type, an optional mock server, the host
 * version and the theme, and clears readiness. Actions given to ExecuteWhenPanelUIReady run at
 * once when ready; otherwise they wait until the PanelUIReadyToExecute setter receives true.
 * Uploads and cancellations reach the page as JavaScript calls that carry JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AddinNETFramework;
using Autodesk.Inventor.WebBrowser;
using Inventor;
using Newtonsoft.Json;
using SharedViews.Diagnostic;

namespace SharedViews
{
    /// <summary>
    /// The Shared Views panel: the page in the host's browser, and the host object that answers it.
    /// </summary>
    public class SharedViewsWebView
    {
        // The page's addresses are not in these sources; these are placeholders.
        private const string ProductionUrl = "https://sharedviews.example.com/panel";
        /// <summary>
        /// Chosen over the production address only when the host object reports the staging server
        /// type.
        /// </summary>
        private const string StagingUrl = "https://sharedviews-staging.example.com/panel";

        /// <summary>
        /// Created on first use of Instance, so all callers share one browser and one host object.
        /// </summary>
        private static SharedViewsWebView _instance;
        private readonly SharedViewsHostObject _hostObject;
        private readonly List<Action> _actionsWhenPanelUIReady = new List<Action>();
        /// <summary>
        /// Set by the first load, so the browser is attached and the callback registered only once,
        /// and Refresh does nothing before any load.
        /// </summary>
        private bool _pageLoaded;
        private bool _panelUIReadyToExecute;

        public static SharedViewsWebView Instance => _instance ?? (_instance = new SharedViewsWebView());

        public EmbeddedBrowser WebBrowser { get; } = new EmbeddedBrowser();

        private SharedViewsWebView()
        {
            _hostObject = new SharedViewsHostObject(this);
        }

        /// <summary>
        /// True once the page has asked for the token; the actions that wait for it run then.
        /// </summary>
        public bool PanelUIReadyToExecute
        {
            get
            {
                return _panelUIReadyToExecute;
            }

            set
            {
                _panelUIReadyToExecute = value;
                if (value)
                {
                    // Copying and clearing before running lets an action queue more work without
                    // changing the list while it is enumerated, and each queued action runs once.
                    var actions = _actionsWhenPanelUIReady.ToArray();
                    _actionsWhenPanelUIReady.Clear();
                    foreach (var action in actions)
                    {
                        action();
                    }
                }
            }
        }

        /// <summary>
        /// Queued actions run in the order they were added.
        /// </summary>
        public void ExecuteWhenPanelUIReady(Action action)
        {
            if (PanelUIReadyToExecute)
            {
                action();
            }
            else
            {
                _actionsWhenPanelUIReady.Add(action);
            }
        }

        public SharedViewsHostObject GetHostObject()
        {
            return _hostObject;
        }

        public void ShowCollaborationWebView()
        {
            var sharedViewsUi = SharedViewsAddInServer.Instance.SharedViewsUi;
            if (!_pageLoaded)
            {
                sharedViewsUi.DockableWindow.AddChild(WebBrowser.Handle);
                _hostObject.RegisterWebBrowserCallback();
                LoadShareViewUrl();
            }
            sharedViewsUi.Show();
        }

        /// <summary>
        /// Sends the browser to the page, or to the mock server that SharedViews.config names; the
        /// page is not ready until it asks for the token again.
        /// </summary>
        public void LoadShareViewUrl()
        {
            var url = new UriBuilder(_hostObject.GetServerType() == (int)A360LoginManager.ServerType.Staging ? StagingUrl : ProductionUrl);
            var mockServer = SharedViewsConfiguration.GetMockServerConfiguration();
            if (mockServer != null && !string.IsNullOrEmpty(mockServer.Host))
            {
                url.Scheme = mockServer.Scheme;
                url.Host = mockServer.Host;
                // A null mock port becomes -1, the UriBuilder default for the scheme, so an http
                // mock gets port 80, which is left out of the address.
                url.Port = mockServer.Port ?? -1;
            }
            var addIn = SharedViewsAddInServer.Instance;
            var theme = addIn.ActiveTheme == ApplicationFrameColorTypeEnum.kDarkFrameColor ? "dark" : "light";
            // The result looks like version=<host version>&theme=dark, and it replaces any query
            // in the base address.
            url.Query = $"version={addIn.GetInventorVersion()}&theme={theme}";

            _pageLoaded = true;
            // Cleared before navigating, so work queued during a reload waits for the new page and
            // does not run against the old one.
            PanelUIReadyToExecute = false;
            WebBrowser.Navigate(url.Uri.AbsoluteUri);
        }

        public void Refresh()
        {
            // Before the first show no page exists, so nothing is reloaded.
            if (_pageLoaded)
            {
                LoadShareViewUrl();
            }
        }

        /// <summary>
        /// Hands the upload to the page; true when handed on.
        /// </summary>
        public bool StartUpload(SVxUploadingSession session, string filePath)
        {
            // Any exception gives false, for example the FileNotFoundException that
            // FileInfo.Length throws for a missing file.
            return TryCatchHelper.TryCatch(delegate
            {
                // The property names become the JSON keys that startUpload receives, and filePath
                // keeps its variable name.
                var upload = new
                {
                    uploadId = session.Id,
                    displayName = session.DisplayName,
                    filePath,
                    fileSize = new FileInfo(filePath).Length,
                    thumbnailFile = session.ThumbnailFile
                };
                WebBrowser.ExecuteJavaScript($"startUpload({JsonConvert.SerializeObject(upload)})");
                return true;
            }, false);
        }

        public void CancelUpload(SVxUploadingSession session)
        {
            if (session != null)
            {
                // The id is serialized as a JSON string, so it reaches the page quoted and
                // escaped. A null session sends nothing.
                WebBrowser.ExecuteJavaScript($"cancelUpload({JsonConvert.SerializeObject(session.Id)})");
            }
        }
    }
}

/*
 * Drives the panel's page handler as the page itself would. A notify call registers a callback
 * that sign-in changes answer, queries read the current sign-in, and the token query also releases
 * actions waiting for the panel.
 */
using AddinNETFramework;
using Autodesk.Inventor.WebBrowser;
using Xunit;

namespace SharedViews.Tests
{
    [Collection("Add-in singletons")]
    public class SharedViewsPanelTests
    {
        /// <summary>The handler the host object gives the browser, through which the page calls.</summary>
        internal static IWebBrowserJavaScriptCallEvents Page()
        {
            // Registering through the host object hands the browser its call handler, which is
            // read back so that tests call in exactly as the page does.
            SharedViewsWebView.Instance.GetHostObject().RegisterWebBrowserCallback();
            return SharedViewsWebView.Instance.WebBrowser.CallHandler;
        }

        [Fact]
        public void PageQueriesAnswerFromTheSignInThatItsCallbackHearsOf()
        {
            var page = Page();
            var signIn = A360LoginManager.GetInstance();
            page.OnNotifyCallback("loginStatusChangeCallback", "login-changed");
            signIn.SignOn(null);
            page.OnQueryCall("GetOAuth2Token", "{}");
            // The first sign-on and token query happen before this count, so the callback at this
            // index comes only from the second sign-on.
            var callbacksBefore = SharedViewsWebView.Instance.WebBrowser.Callbacks.Count;

            signIn.SignOn(null);

            Assert.Equal("login-changed", SharedViewsWebView.Instance.WebBrowser.Callbacks[callbacksBefore].Key);
            Assert.Equal(true, page.OnQueryCall("GetIsLoggedIn", "{}"));
            Assert.Equal(signIn.GetUserName(), page.OnQueryCall("GetUserName", "{}"));
            // Each SignOn makes a new token, so a match shows the query reads the current sign-in
            // rather than an earlier one.
            Assert.Equal(signIn.GetOAuth2AccessToken(), page.OnQueryCall("GetOAuth2Token", "{}"));
            Assert.Equal(string.Empty, page.OnQueryCall("NoSuchQuery", "{}"));
        }

        [Fact]
        public void QueuedActionWaitsUntilThePageAsksForTheToken()
        {
            var page = Page();
            A360LoginManager.GetInstance().SignOn(null);
            // Not ready makes the next action wait; the token query then runs it once, and later
            // actions run at once.
            SharedViewsWebView.Instance.PanelUIReadyToExecute = false;
            var runs = 0;

            SharedViewsWebView.Instance.ExecuteWhenPanelUIReady(() => runs++);
            Assert.Equal(0, runs);
            page.OnQueryCall("GetOAuth2Token", "{}");
            Assert.Equal(1, runs);
            SharedViewsWebView.Instance.ExecuteWhenPanelUIReady(() => runs++);
            Assert.Equal(2, runs);
        }
    }
}

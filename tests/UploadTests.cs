/*
 * Plays the page's upload reports into the add-in and checks what reaches the session. A session
 * is registered with the session manager under its Id, and JSON reports naming that Id update it.
 * A completion report sets the session's result and removes it from the manager, after which
 * reports no longer reach it. A failure is also checked in the trace output, and error codes are
 * checked against their resource messages.
 */
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace SharedViews.Tests
{
    [Collection("Add-in singletons")]
    public class UploadTests
    {
        /// <summary>
        /// Serializes an anonymous object into the JSON text the page passes as parameters.
        /// </summary>
        private static string Report(object parameters) => JsonConvert.SerializeObject(parameters);

        [Fact]
        public void PageReportsReachTheSessionUntilTheUploadSucceeds()
        {
            var page = SharedViewsPanelTests.Page();
            var session = new SVxUploadingSession { DisplayName = "Bracket.collaboration" };
            SVxUploadingSessionManager.Instance.Add(session.Id, session);
            // GetTempFileName creates an empty file on disk, so StartUpload gets a real path,
            // which is deleted at the end.
            var file = Path.GetTempFileName();

            Assert.True(SharedViewsWebView.Instance.StartUpload(session, file));
            // The last script sent to the browser must contain the session Id.
            Assert.Contains(session.Id, SharedViewsWebView.Instance.WebBrowser.Scripts[SharedViewsWebView.Instance.WebBrowser.Scripts.Count - 1]);
            page.OnCommandCall("UpdateUploadProgress", Report(new { uploadId = session.Id, uploadedBytes = 512, totalBytes = 1024 }));
            Assert.Equal(512, session.UploadedSize);
            page.OnCommandCall("UploadCompleted", Report(new { uploadId = session.Id, status = "SUCCESS", errorCode = 0, errorMessage = "", viewerLink = "https://viewer.example.com/v/1" }));

            Assert.Equal("https://viewer.example.com/v/1", session.UploadURL);
            Assert.Null(SVxUploadingSessionManager.Instance.Find(session.Id));
            // After completion the Id is no longer in the manager, so this 1024-byte report leaves
            // UploadedSize at 512.
            page.OnCommandCall("UpdateUploadProgress", Report(new { uploadId = session.Id, uploadedBytes = 1024, totalBytes = 1024 }));
            Assert.Equal(512, session.UploadedSize);
            File.Delete(file);
        }

        private class Recorder : TraceListener
        {
            public string Text = "";
            public override void Write(string message) => Text += message;
            public override void WriteLine(string message) => Text += message + "\n";
        }

        [Fact]
        public void FailedUploadKeepsItsCodeAndRecordsTheFailure()
        {
            var page = SharedViewsPanelTests.Page();
            var session = new SVxUploadingSession();
            SVxUploadingSessionManager.Instance.Add(session.Id, session);
            var recorder = new Recorder();
            // The recorder is attached only around the one completion call, so its text holds what
            // that call traces.
            Trace.Listeners.Add(recorder);

            page.OnCommandCall("UploadCompleted", Report(new { uploadId = session.Id, status = "error", errorCode = 4, errorMessage = "Forbidden", viewerLink = "" }));
            Trace.Listeners.Remove(recorder);

            Assert.Equal(4, session.ErrorCode);
            Assert.Null(session.UploadURL);
            // The trace joins code and message as "4 - Forbidden".
            Assert.Contains("WSVShareUploadFailed SSVSharedViews AUploadFailureMessage=4 - Forbidden", recorder.Text);
            Assert.Null(SVxUploadingSessionManager.Instance.Find(session.Id));
        }

        [Fact]
        public void ErrorCodesHaveTheirMessages()
        {
            Assert.Equal(Properties.Resources.NoInternet, SVxErrorCodes.CodeToMessage(SVxErrorCodes.ErrorNoInternet));
            Assert.Equal(Properties.Resources.SVsErrorCode7_UploadCanceled, SVxErrorCodes.CodeToMessage(SVxErrorCodes.UploadCanceled));
            Assert.Equal("", SVxErrorCodes.CodeToMessage(SVxErrorCodes.NoError));
            Assert.Contains("4", SVxErrorCodes.CodeToMessage(SVxErrorCodes.S3DirectUploadFailed));
        }
    }
}

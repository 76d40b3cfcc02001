/*
 * Binds the window to one upload session. Setting UploadSession subscribes to the session's
 * property changes and draws its state at once, and every later change is redrawn on the window's
 * thread. While the error code says uploading, only the uploaded size is shown. Any other code
 * hides the progress bar, disables Cancel and shows either the viewer link or the message for that
 * code.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Navigation;

namespace SharedViews
{
    /// <summary>
    /// Shows how an upload goes: its name and progress, then the viewer link or what went wrong.
    /// </summary>
    public partial class Window_ShowUploadingStatus : Window
    {
        private SVxUploadingSession _uploadSession;

        public Window_ShowUploadingStatus()
        {
            InitializeComponent();
        }

        public SVxUploadingSession UploadSession
        {
            get
            {
                return _uploadSession;
            }

            set
            {
                // The previous session is unhooked so its later changes no longer redraw this
                // window.
                if (_uploadSession != null)
                {
                    _uploadSession.PropertyChanged -= UploadSession_PropertyChanged;
                }
                _uploadSession = value;
                // The value must be non-null, because it is dereferenced straight away.
                _uploadSession.PropertyChanged += UploadSession_PropertyChanged;
                DisplayName_Text.Text = _uploadSession.DisplayName;
                ShowStatus();
            }
        }

        private void UploadSession_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Invoke runs ShowStatus on the window's thread and waits for it, so a change raised
            // on another thread can still update the controls.
            Dispatcher.Invoke(ShowStatus);
        }

        private void ShowStatus()
        {
            if (_uploadSession.ErrorCode == SVxErrorCodes.Uploading)
            {
                Status_Text.Text = string.Format(Properties.Resources.UploadingStatus, _uploadSession.UploadedSize);
                return;
            }

            Upload_Progress.Visibility = Visibility.Collapsed;
            Cancel_Button.IsEnabled = false;
            // A non-empty URL counts as success whatever the code. new Uri throws
            // UriFormatException for a string that is not an absolute URI.
            if (!string.IsNullOrEmpty(_uploadSession.UploadURL))
            {
                Status_Text.Text = Properties.Resources.UploadCompletedStatus;
                Viewer_Link.NavigateUri = new Uri(_uploadSession.UploadURL);
                Viewer_Link_Run.Text = _uploadSession.UploadURL;
                Viewer_Link_Text.Visibility = Visibility.Visible;
            }
            else
            {
                Status_Text.Text = SVxErrorCodes.CodeToMessage(_uploadSession.ErrorCode);
            }
        }

        private void Viewer_Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link is opened through the web view's host object rather than by WPF's own
            // navigation.
            SharedViewsWebView.Instance.GetHostObject().LaunchBrowser(e.Uri.AbsoluteUri, false);
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only passes the session on; the window updates when the session's code
            // changes.
            SharedViewsWebView.Instance.CancelUpload(UploadSession);
        }

        private void Close_Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

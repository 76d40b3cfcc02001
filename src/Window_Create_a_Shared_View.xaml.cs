/*
 * Drives the share dialog for the open Inventor document. The user names the shared view and sets
 * the hide-names and hide-properties options. Pressing Share turns the document into a file in a
 * per-session temp folder, off the UI thread: a DWG for drawings, a collaboration file for
 * everything else. If that file exists, an upload session is registered and a status dialog is
 * shown; with a connection, the dialog is hidden, a thumbnail is captured and the upload is handed
 * to the web view. Translation failure instead reveals a report-or-back panel, and Escape or the
 * title-bar button closes the dialog at any point.
 */
#undef DEBUG

using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Configuration;
using System.IO;
using System.Windows.Media;
using Inventor;
using Autodesk.InventorAddins.Common;
using System.Threading.Tasks;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace SharedViews
{
    public partial class Window_Create_a_Shared_View : Window
    {
        /// <summary>
        /// Persisted dialog options; every handler that touches it tolerates null, and its values
        /// are written back to the configuration each time Publish runs.
        /// </summary>
        PublishDialogConfiguration pdc = null;

        private string OutputFilePath { get; set; }
        private string SharedFileDisplayName { get; set; }
        /// <summary>
        /// The document being shared, captured at construction; both translators and the default
        /// name read from it.
        /// </summary>
        private Document doc = null;

        /// <summary>
        /// Chosen once in the constructor and never changed, it selects the DWG path over the
        /// collaboration-file path in Publish and the thumbnail background option.
        /// </summary>
        private bool _isDrawing;

        /// <summary>
        /// Translator add-in looked up lazily on the first non-drawing translation and reused for
        /// later ones.
        /// </summary>
        private TranslatorAddIn SVFTrans = null;

        /// <summary>
        /// New GUID per Share click; it names the temp subfolder that holds the outputs and is also
        /// passed to the translator.
        /// </summary>
        string sessionId;

        /// <summary>
        /// Both flags are copied from the checkboxes in Publish before translation starts, because
        /// the translator runs on a worker thread and reads these fields instead of the controls.
        /// </summary>
        bool m_ExportFileProperties;
        bool m_ObfuscateLabels;

        /// <summary>
        /// Created once per window and reused, so CloseWindow and CancelUploading reach the same
        /// dialog and session that Publish set up.
        /// </summary>
        Window_ShowUploadingStatus m_uploadStatusDialog = null;
        EscapeKeyChecker m_ekc = null;

        public Window_Create_a_Shared_View(Inventor.Document document)
        {
            doc = document;

            InitializeComponent();
            m_uploadStatusDialog = new Window_ShowUploadingStatus();

            _isDrawing = false;
            // Drawings hide the option controls because those two options only feed the
            // non-drawing translator.
            if (document != null && document.DocumentType == DocumentTypeEnum.kDrawingDocumentObject)
            {
                _isDrawing = true;
                Shared_View_Options.Visibility = Visibility.Collapsed;
                CheckBox_HideComponentNames.Visibility = Visibility.Collapsed;
                TextBlock_HideComponentNames.Visibility = Visibility.Collapsed;
                CheckBox_HidePartProperties.Visibility = Visibility.Collapsed;
                TextBlock_HidePartProperties.Visibility = Visibility.Collapsed;
            }

            pdc = SharedViewsConfiguration.GetPublishDialogConfiguration();
            // Setting IsChecked here raises the Checked/Unchecked handlers, which write the same
            // values back into pdc.
            initializePublishOptions(pdc);

            // Assigning Text raises TextChanged, so the default name is validated at once; for
            // example "C:\Parts\Bracket.ipt" yields "Bracket".
            Shared_View_Name_Input_Box.Text = System.IO.Path.GetFileNameWithoutExtension(doc.FullFileName);
            PreviewKeyDown += new KeyEventHandler(Create_a_Shared_View__KeyDown);
        }

        void initializePublishOptions(PublishDialogConfiguration pdc)
        {
            if (pdc == null)
            {
                return;
            }

            CheckBox_HideComponentNames.IsChecked = pdc.IsHideComponentNames;
            CheckBox_HidePartProperties.IsChecked = pdc.IsHidePartProperties;
        }

        private void Create_a_Shared_View_WindowTitleBar_CloseButton__Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// This handler and the three below keep pdc in step with the checkboxes so
        /// SavePublishOptions persists the latest choices.
        /// </summary>
        private void CheckBox_HideComponentNames_Checked(object sender, RoutedEventArgs e)
        {
            if (pdc == null)
            {
                return;
            }
            pdc.IsHideComponentNames = true;
        }

        private void CheckBox_HideComponentNames_Unchecked(object sender, RoutedEventArgs e)
        {
            if (pdc == null)
            {
                return;
            }

            pdc.IsHideComponentNames = false;
        }
        private void CheckBox_HidePartProperties_Checked(object sender, RoutedEventArgs e)
        {
            if (pdc == null)
            {
                return;
            }

            pdc.IsHidePartProperties = true;
        }
        private void CheckBox_HidePartProperties_Unchecked(object sender, RoutedEventArgs e)
        {
            if (pdc == null)
            {
                return;
            }

            pdc.IsHidePartProperties = false;
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            SharedViewsAddInServer.Instance.LaunchHelp(F1Help.Help_Topic.Share_Design);
        }

        /// <summary>
        /// Attached to PreviewKeyDown, so Escape closes the window even when a child control has
        /// focus.
        /// </summary>
        private void Create_a_Shared_View__KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Saves only modified settings; any exception from the save is swallowed so a failed save
        /// does not stop the share.
        /// </summary>
        private void SavePublishOptions(PublishDialogConfiguration pdc)
        {
            if (pdc == null)
            {
                return;
            }

            try
            {
                pdc.CurrentConfiguration.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception)
            {
            }
        }

        private string GetGuidString()
        {
            return System.Guid.NewGuid().ToString();
        }

        private void CreateSessionId()
        {
            sessionId = GetGuidString();
        }

        private string GetSessionId()
        {
            return sessionId;
        }

        /// <summary>
        /// Depends on sessionId having been set by CreateSessionId; each Share click therefore gets
        /// a fresh folder under the temp path.
        /// </summary>
        private String GetSessionDirectory()
        {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), GetSessionId());
        }
        /// <summary>
        /// A new session id is made before every publish, so a retry after a failure writes into a
        /// new folder.
        /// </summary>
        private async void Create_a_Shared_View_ShareButton__Click(object sender, RoutedEventArgs e)
        {
            CreateSessionId();
            await Publish();
        }

        /// <summary>
        /// Order matters here: options and output paths are set before the translation task starts,
        /// the escape check follows the translation, and the checker is disposed in finally on
        /// every path.
        /// </summary>
        internal async Task Publish()
        {
            // Shows the processing hint and starts the escape watcher that is queried after
            // translation.
            Processing_Press_ESC_To_Cancel.Visibility = Visibility.Visible;
            m_ekc = new EscapeKeyChecker(this);
            try
            {
                // Save options and parameters from Publish dialog
                SavePublishOptions(pdc);
                // The checkbox is a hide option, so it is inverted: checking Hide Part Properties
                // makes ExportFileProperties false.
                m_ExportFileProperties = !CheckBox_HidePartProperties.IsChecked.Value;
                m_ObfuscateLabels = CheckBox_HideComponentNames.IsChecked.Value;

                string shared_view_name = Shared_View_Name_Input_Box.Text;
                bool hasTranslatedFile = false;
                if (_isDrawing)
                {
                    // The display name takes its extension from the active document, e.g.
                    // "Bracket" plus ".idw" gives "Bracket.idw", while the file on disk gets a
                    // fresh GUID name in the session folder.
                    SharedFileDisplayName = shared_view_name + Path.GetExtension(InventorApiHelper.GetActiveDocumentFullFileName());
                    OutputFilePath = Path.Combine(GetSessionDirectory(), System.Guid.NewGuid().ToString() + "." + Extension.dwg);
                    hasTranslatedFile = await AsyncTranslateDrawing();
                }
                else
                {
                    // Non-drawings use the collaboration extension for both the display name and
                    // the GUID-named output file.
                    SharedFileDisplayName = shared_view_name + "." + Extension.collaboration;
                    OutputFilePath = Path.Combine(GetSessionDirectory(), System.Guid.NewGuid().ToString() + "." + Extension.collaboration);
                    hasTranslatedFile = await AsyncTranslate();
                }

                // If Escape ended processing, the window closes and nothing is uploaded, even when
                // a file was produced.
                if (m_ekc.IsTerminatedByEscapeKey())
                {
                    this.Close();
                    return;
                }

                // Start uploading
                if (hasTranslatedFile)
                {
                    // The session is registered with the manager under its id before the status
                    // dialog receives it.
                    SVxUploadingSession svxUploadingSession = new SVxUploadingSession();
                    svxUploadingSession.DisplayName = SharedFileDisplayName;


                    SVxUploadingSessionManager.Instance.Add(svxUploadingSession.Id, svxUploadingSession);

                    m_uploadStatusDialog.UploadSession = svxUploadingSession;

                    if (!SharedViewsAddInServer.IsConnectionAvailable())
                    {
                        // When there is no connection, the session is marked with ErrorNoInternet and the
                        // status dialog is shown without any upload being queued.
                        svxUploadingSession.ErrorCode = SVxErrorCodes.ErrorNoInternet;
                        WpfUtilities.SetOwnerWindow(m_uploadStatusDialog, new IntPtr(SharedViewsAddInServer.Instance.InventorApplication.MainFrameHWND));
                        m_uploadStatusDialog.Show();
                    }
                    else
                    {
                        // With a connection, this window is hidden rather than closed so
                        // CloseWindow and CancelUploading can still reach the status dialog
                        // through it.
                        HideWindow();
                        WpfUtilities.SetOwnerWindow(m_uploadStatusDialog, new IntPtr(SharedViewsAddInServer.Instance.InventorApplication.MainFrameHWND));
                        m_uploadStatusDialog.Show();

                        // The thumbnail is taken after the window is hidden, from the
                        // application's active view.
                        svxUploadingSession.ThumbnailFile = _GetBitmapImageFileName(_isDrawing);

                        enqueueUpload(svxUploadingSession);
                    }
                }
                else
                {
                    // Translation produced no file, so the processing hint is swapped for the
                    // report-or-back panel and the window stays open.
                    Processing_Press_ESC_To_Cancel.Visibility = Visibility.Collapsed;
                    Report_To_Autodesk_Or_Back.Visibility = Visibility.Visible;
                }

                // Waits out any time the escape checker reports as remaining before disposing it.
                if (m_ekc.HasRemainingTime())
                {
                    await Task.Delay(m_ekc.GetRemainingTime());
                }

            }
            catch (AggregateException ae)
            {
                SharedViewsAddInServer.Instance.ShowErrorMessage(ae.InnerException);
                return;
            }
            catch (Exception ex)
            {
                SharedViewsAddInServer.Instance.ShowErrorMessage(ex);
                return;
            }
            finally
            {
                m_ekc.Dispose();
            }
        }

        /// <summary>
        /// Closes the status dialog first, then this window, which raises Window_Closed and
        /// unregisters it.
        /// </summary>
        public void CloseWindow()
        {
            m_uploadStatusDialog.Close();
            this.Close();
        }

        // Hide the window, but keep the window instance in memory.
        private void HideWindow()
        {
            this.Hide();
            // Passing a zero handle clears the owner link that the hidden window had.
            WpfUtilities.SetOwnerWindow(this, new IntPtr(0));
        }

        /// <summary>
        /// Runs the translation on a thread-pool thread so the dialog stays responsive; the bool is
        /// true only if the output file exists.
        /// </summary>
        private Task<bool> AsyncTranslate()
        {
            return Task.Run(() =>
            {
                return TranslateNonDrawing();
            });
        }

        private Task<bool> AsyncTranslateDrawing()
        {
            return Task.Run(() =>
            {
                return TranslateDrawing();
            });
        }

        /// <summary>
        /// Silent operation is switched on for the save and restored in finally to whatever it was
        /// before, even on failure.
        /// </summary>
        private bool TranslateNonDrawing()
        {
            bool preSilentOperation = SharedViewsAddInServer.Instance.InventorApplication.SilentOperation;
            try
            {
                if (SVFTrans == null)
                {
                    // Looks up the translator add-in by its id string and caches it in SVFTrans.
                    SVFTrans = (TranslatorAddIn)SharedViewsAddInServer.Instance.InventorApplication.ApplicationAddIns.ItemById["{C200B99B-B7DD-4114-A5E9-6557AB5ED8EC}"];
                }

                SharedViewsAddInServer.Instance.InventorApplication.SilentOperation = true;

                string sessionDir = GetSessionDirectory();

                TranslationContext context = SharedViewsAddInServer.Instance.InventorApplication.TransientObjects.CreateTranslationContext();
                context.Type = IOMechanismEnum.kFileBrowseIOMechanism;

                NameValueMap options = SharedViewsAddInServer.Instance.InventorApplication.TransientObjects.CreateNameValueMap();
                options.Value["EnableExpressTranslation"] = true;
                options.Value["ExportFileProperties"] = m_ExportFileProperties;
                options.Value["ObfuscateLabels"] = m_ObfuscateLabels;
                // The output folder and session id go to the translator, and the data medium names
                // the GUID output file inside that folder.
                options.Value["SVFFileOutputDir"] = sessionDir;
                options.Value["SessionId"] = GetSessionId();

                DataMedium dataMedium = SharedViewsAddInServer.Instance.InventorApplication.TransientObjects.CreateDataMedium();
                dataMedium.FileName = OutputFilePath;

                // The session folder is created and the copy is saved only when the translator
                // reports it has save options for this document, context and option set.
                if (SVFTrans.get_HasSaveCopyAsOptions(doc, context, options))
                {
                    Directory.CreateDirectory(GetSessionDirectory());
                    SVFTrans.SaveCopyAs(doc, context, options, dataMedium);
                }

                // Success is judged by the output file existing, not by SaveCopyAs returning; any
                // exception also yields false.
                return File.Exists(OutputFilePath);
            }
            catch
            {
                return false;
            }
            finally
            {
                SharedViewsAddInServer.Instance.InventorApplication.SilentOperation = preSilentOperation;   // Restore
            }
        }

        /// <summary>
        /// Same silent-operation save and restore as the non-drawing path, but it saves through the
        /// drawing document's own DWG export.
        /// </summary>
        private bool TranslateDrawing()
        {
            bool preSilentOperation = SharedViewsAddInServer.Instance.InventorApplication.SilentOperation;
            try
            {
                DrawingDocument drawingDoc = doc as DrawingDocument;
                if (drawingDoc != null)
                {
                    // The query-style suffix goes only to the save call; the existence check below
                    // uses the plain OutputFilePath.
                    string runUrl = OutputFilePath + "?clientname=cloudtranslation";
                    Directory.CreateDirectory(GetSessionDirectory());
                    SharedViewsAddInServer.Instance.InventorApplication.SilentOperation = true;
                    drawingDoc.SaveAsInventorDWG(runUrl, true);
                }

                // A document that is not a DrawingDocument skips the save and ends here with false
                // unless the file already exists.
                if (File.Exists(OutputFilePath))
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                SharedViewsAddInServer.Instance.InventorApplication.SilentOperation = preSilentOperation;
            }
        }

        /// <summary>
        /// Cancels whichever session the status dialog currently holds.
        /// </summary>
        public void CancelUploading()
        {
            SharedViewsWebView.Instance.CancelUpload(m_uploadStatusDialog.UploadSession);
        }


        /// <summary>
        /// Writes the option again and again until reading it back gives the requested value, and
        /// returns early if the add-in instance or application is null.
        /// </summary>
        private void _MakeSureShow3DIndicatorIs(bool show3DIndicator)
        {
            if (SharedViewsAddInServer.Instance == null) return;

            Inventor.Application app = SharedViewsAddInServer.Instance.InventorApplication;
            if (app == null) return;

            while (app.GeneralOptions.Show3DIndicator != show3DIndicator)
            {
                app.GeneralOptions.Show3DIndicator = show3DIndicator;
            }
        }

        /// <summary>
        /// Captures a 120 by 120 PNG of the active view into a GUID-named temp file and returns its
        /// path for the upload session.
        /// </summary>
        private string _GetBitmapImageFileName(bool isDrawing)
        {
            NameValueMap options = SharedViewsAddInServer.Instance.InventorApplication.TransientObjects.CreateNameValueMap();
            string tempImageFile = Path.GetTempPath() + "\\" + System.Guid.NewGuid().ToString() + "." + Extension.png;

            if (!isDrawing)
            {
                // Drawings get no option here, so only parts and assemblies request a transparent
                // background.
                options.Value["TransparentBackground"] = true; //set Transparent is on for assembly and part
            }

            // Turn the 3DIndicator off while saving the snapshot
            bool show3DIndicator = SharedViewsAddInServer.Instance.InventorApplication.GeneralOptions.Show3DIndicator;
            _MakeSureShow3DIndicatorIs(false);

            SharedViewsAddInServer.Instance.InventorApplication.ActiveView.SaveAsBitmapWithOptions(
                tempImageFile, 120, 120, options);

            // Puts back the 3D indicator setting that was read before the capture.
            _MakeSureShow3DIndicatorIs(show3DIndicator);

            return tempImageFile;
        }
        /// <summary>
        /// Starts the upload of the translated file at OutputFilePath; the result is returned but
        /// Publish does not use it.
        /// </summary>
        private bool enqueueUpload(SVxUploadingSession session)
        {
            return SharedViewsWebView.Instance.StartUpload(session, OutputFilePath);
        }

        private void Create_a_Shared_View_WindowTitleBar__MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Hides the report panel and leaves the dialog open for another attempt.
        /// </summary>
        private void Create_a_Shared_View_BackButton__Click(object sender, RoutedEventArgs e)
        {
            Report_To_Autodesk_Or_Back.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens a fixed web page in a browser through the web view host, then closes this dialog.
        /// </summary>
        private void Create_a_Shared_View_ReportToAutodeskButton__Click(object sender, RoutedEventArgs e)
        {
            string runUrl = "https://forums.autodesk.com/t5/inventor-forum/bd-p/78";
            SharedViewsWebView.Instance.GetHostObject().LaunchBrowser(runUrl, true);

            this.Close();
        }

        /// <summary>
        /// The checks run in a fixed order: forbidden characters, then length over 255, then empty,
        /// and the first that fails sets its message and disables Share. For example "A/B" fails
        /// the first check and a 256-character name the second, while a name of only spaces passes
        /// all three.
        /// </summary>
        private void Shared_View_Name_Input_Box__TextChanged(object sender, TextChangedEventArgs e)
        {

            if (Shared_View_Name_Input_Box.Text.IndexOfAny(new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) != -1)
            {
                Shared_View_Name_Error_Message_Content.Visibility = Visibility.Visible;
                Shared_View_Name_Input_Box.BorderBrush = new BrushConverter().ConvertFromString("#ee4444") as Brush;
                Shared_View_Name_Error_Message.Text = Properties.Resources.Resource_SharedViewNameErrorMessage_InvalidChar_Text;
                Shared_View_Name_Input_Box.Background = new BrushConverter().ConvertFromString("#f3f3f3") as Brush;
                Share_Button.IsEnabled = false;
                return;

            }

            if (Shared_View_Name_Input_Box.Text.Length > 255)
            {
                Shared_View_Name_Error_Message_Content.Visibility = Visibility.Visible;
                Shared_View_Name_Input_Box.BorderBrush = new BrushConverter().ConvertFromString("#ee4444") as Brush;
                Shared_View_Name_Error_Message.Text = Properties.Resources.Resource_SharedViewNameErrorMessage_TooLong_Text;
                Shared_View_Name_Input_Box.Background = new BrushConverter().ConvertFromString("#f3f3f3") as Brush;
                Share_Button.IsEnabled = false;
                return;
            }

            if (Shared_View_Name_Input_Box.Text.Length == 0)
            {
                Shared_View_Name_Error_Message_Content.Visibility = Visibility.Visible;
                Shared_View_Name_Input_Box.BorderBrush = new BrushConverter().ConvertFromString("#ee4444") as Brush;
                Shared_View_Name_Error_Message.Text = Properties.Resources.Resource_SharedViewNameErrorMessage_TooShort_Text;
                Shared_View_Name_Input_Box.Background = new BrushConverter().ConvertFromString("#f3f3f3") as Brush;
                Share_Button.IsEnabled = false;
                return;
            }

            // A valid name hides the message, enables Share and restores the normal border and
            // background.
            Shared_View_Name_Error_Message_Content.Visibility = Visibility.Hidden;
            Share_Button.IsEnabled = true;
            Shared_View_Name_Input_Box.BorderBrush = new BrushConverter().ConvertFromString("#999999") as Brush;
            Shared_View_Name_Input_Box.Background = new BrushConverter().ConvertFromString("#ffffff") as Brush;

        }

        /// <summary>
        /// Focuses and selects the default name so typing replaces it straight away.
        /// </summary>
        private void Create_a_Shared_View__Loaded(object sender, RoutedEventArgs e)
        {
            CIPUtil.CreateWaypoint(CIPUtil.CIPWaypointName.WSVDialogOpened);
            Shared_View_Name_Input_Box.Focus();
            Shared_View_Name_Input_Box.SelectAll();
        }

        /// <summary>
        /// Pairs with Window_Initialized so the add-in server tracks this window only while it
        /// exists.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            SharedViewsAddInServer.Instance.UnregisterShareViewWindow(this);
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            SharedViewsAddInServer.Instance.RegisterShareViewWindow(this);
        }
    }
}

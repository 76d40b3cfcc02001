/*
 * Adds a Share entry to the host's File menu with a Share View child button, and runs the
 * shared-view flow when that child executes. AddButton creates both button definitions, sets icons
 * to match the theme, wires the execute handler and the option-change event, then calls Enable.
 * RemoveButton unhooks both and deletes controls and definitions; the finalizer deletes whatever
 * is still held. On execute, the active command is stopped, the document and environment are
 * verified, the user signs on, the collaboration web view is shown, and for entitled or staging
 * users the create dialog opens once the panel is ready.
 */
using System.IO;
using System.Windows.Forms;
using SharedViews.Properties;
using Inventor;
using System;
using Autodesk.InventorAddins.Common;

namespace SharedViews
{
    /// <summary>
    /// Command that publishes the active document as a shared view.
    /// </summary>
    public class PublishViewShareCommand
    {
        /// <summary>
        /// Only stores the host application; no UI exists until AddButton is called.
        /// </summary>
        public PublishViewShareCommand(Inventor.Application invApp)
        {
            this.InvApp = invApp;
        }

        /// <summary>
        /// DeleteControls nulls each field it deletes, so after RemoveButton this finds nothing
        /// left to delete.
        /// </summary>
        ~PublishViewShareCommand()
        {
            this.DeleteControls();
        }
        
        /// <summary>
        /// Internal names under which the two button definitions are registered with the command
        /// manager.
        /// </summary>
        private static string CmdPublishViewShare = "cmdPublishViewShare";
        private static string CmdCreateViewShare = "cmdCreateViewShare";

        /// <summary>
        /// Kept in a field so RemoveButton can detach the same delegate instance that AddButton
        /// attached.
        /// </summary>
        private Inventor.ButtonDefinitionSink_OnExecuteEventHandler _btnDefCreateShare_OnExecute_Delegate;

        private ButtonDefinition _btnDefPublish;
        private ButtonDefinition _btnDefCreateShare;
        private CommandControl _cmdCtrlPublish;

        /// <summary>
        /// Keyboard key tips: K for the File menu entry, SV for its Share View child (set in
        /// Enable).
        /// </summary>
        private const string ShareFileMenuKeyTip = "K";
        private const string ShareViewButtonKeyTip = "SV";
        /// <summary>
        /// Static, so they are shared by all instances; WasDarkTheme holds the value captured
        /// before an option change, and OnApplicationOptionChange compares the two to skip
        /// reloading icons when the theme did not flip.
        /// </summary>
        public static bool IsDarkTheme { get; private set; }
        public static bool WasDarkTheme { get; private set; }

        /// <summary>Our Inventor Application</summary>
        public Inventor.Application InvApp { get; private set; }
        /// <summary>
        /// Executes the create-share definition only after verification passes; the definition's
        /// command is the one AddButton bound, ButtonDefinition_OnExecute, which verifies again.
        /// </summary>
        public void FakeMenuItemOnExecute()
        {
            if (SharedViewsAddInServer.Instance.ShareVerifier.VerifyDocumentAndEnvironment())
            {
                _btnDefCreateShare.Execute();
            }
        }

        /// <summary>Function to enable or disable the regular command</summary>
        /// <param name="enable">If true, it will enable; if false, it will disable; if none is passed in, it will decide based on current conditions whether to enable or disable.</param>
        public void Enable(bool? enable = null)
        {
            // An explicit argument wins; with none, the verifier decides. For example,
            // Enable(false) disables the button whatever document is open.
            bool enableCmd = enable != null ? (bool)enable : SharedViewsAddInServer.Instance.ShareVerifier.IsValidDocumentTypeAndEnvironment();

            // Host collections are 1-based, so index 1 is the first child: the create-share button.
            if (_cmdCtrlPublish != null && _cmdCtrlPublish.ChildControls.Count > 0)
            {
                var cmdCtrlCreateViewShare = _cmdCtrlPublish.ChildControls[1];
                cmdCtrlCreateViewShare.KeyTip = ShareViewButtonKeyTip;
                if (cmdCtrlCreateViewShare != null)
                {
                    // Enabled is set on the control's definition, so the state follows that
                    // definition rather than just this one control.
                    cmdCtrlCreateViewShare.ControlDefinition.Enabled = enableCmd;
                }
            }
        }

        /// <summary>Button definition OnExecute function for the regular command</summary>
        /// <param name="context">Context argument defined for OnExecute command that was transferred from ExecuteWithArguments.</param>
        protected virtual void ButtonDefinition_OnExecute(NameValueMap context)
        {
            // Any exception from the whole flow is shown as a message box instead of propagating
            // into the host.
            try
            {
                // Ends any running command before this one opens its own UI.
                SharedViewsAddInServer.Instance.InventorApplication.CommandManager.StopActiveCommand();

                if (SharedViewsAddInServer.Instance.ShareVerifier.VerifyDocumentAndEnvironment())
                {
                    var hostObject = SharedViewsWebView.Instance.GetHostObject();
                    // If sign-on fails, nothing further happens and no web view is shown.
                    if (hostObject.SignOn())
                    {
                        // Every signed-on user gets the web view; only the dialog below depends on
                        // licensing or staging.
                        SharedViewsWebView.Instance.ShowCollaborationWebView();

                        if (hostObject.Licensing.GetLicensingStatus() == LicensingStatus.EntitledSubscriptionUser || hostObject.IsStaging())
                        {
                            // The dialog waits until the panel UI reports ready; the lambda reads
                            // InvApp.ActiveDocument at that later moment, not at click time.
                            SharedViewsWebView.Instance.ExecuteWhenPanelUIReady(() =>
                            {
                                var shareView = new Window_Create_a_Shared_View(InvApp.ActiveDocument);
                                // The host main frame handle becomes the dialog's owner;
                                // ShowDialog then blocks until the dialog closes.
                                WpfUtilities.SetOwnerWindow(shareView, new IntPtr(InvApp.MainFrameHWND));
                                shareView.ShowDialog();
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SharedViewsAddInServer.Instance.ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Add button: the File menu's Share entry, with Share View as its child
        /// </summary>
        public void AddButton()
        {
            var clientId = SharedViewsAddInServer.Instance.AddInClsidString;
            var controlDefinitions = InvApp.CommandManager.ControlDefinitions;
            // Both definitions get the same description twice and no icons here; icons come from
            // SetIcons below, which needs both fields already assigned.
            _btnDefPublish = controlDefinitions.AddButtonDefinition(Resources.Share, CmdPublishViewShare, CommandTypesEnum.kQueryOnlyCmdType,
                clientId, Resources.ShareViewDescription, Resources.ShareViewDescription, null, null);
            _btnDefCreateShare = controlDefinitions.AddButtonDefinition(Resources.ShareView, CmdCreateViewShare, CommandTypesEnum.kNonShapeEditCmdType,
                clientId, Resources.ShareViewDescription, Resources.ShareViewDescription, null, null);
            // The theme counts as dark when its name contains "Dark"; Contains is case-sensitive,
            // so only that exact capitalization matches.
            IsDarkTheme = InvApp.ThemeManager.ActiveTheme.Name.Contains("Dark");
            this.SetIcons();

            _btnDefCreateShare_OnExecute_Delegate = new ButtonDefinitionSink_OnExecuteEventHandler(this.ButtonDefinition_OnExecute);
            _btnDefCreateShare.OnExecute += _btnDefCreateShare_OnExecute_Delegate;

            // The parent goes into the file browser controls and the child is added under it,
            // which Enable relies on when it reads child index 1.
            _cmdCtrlPublish = InvApp.UserInterfaceManager.FileBrowserControls.AddButton(_btnDefPublish);
            _cmdCtrlPublish.KeyTip = ShareFileMenuKeyTip;
            _cmdCtrlPublish.ChildControls.AddButton(_btnDefCreateShare);

            // Option changes are watched so the icons can follow a theme change.
            InvApp.ApplicationEvents.OnApplicationOptionChange += this.OnApplicationOptionChange;
            this.Enable();
        }

        /// <summary>
        /// Remove button
        /// </summary>
        public void RemoveButton()
        {
            // Unhooks before DeleteControls, while _btnDefCreateShare is still set, because
            // DeleteControls nulls it.
            InvApp.ApplicationEvents.OnApplicationOptionChange -= this.OnApplicationOptionChange;

            if (_btnDefCreateShare!= null)
            {
                _btnDefCreateShare.OnExecute -= _btnDefCreateShare_OnExecute_Delegate;
            }

            this.DeleteControls();
        }

        /// <summary>
        /// It will delete controls and button definitions
        /// </summary>
        private void DeleteControls()
        {
            // The control is deleted before the definitions it shows; each field is nulled after
            // deletion, so repeated calls do nothing.
            if (_cmdCtrlPublish != null)
            {
                _cmdCtrlPublish.Delete();
                _cmdCtrlPublish = null;
            }

            if (_btnDefCreateShare != null)
            {
                _btnDefCreateShare.Delete();
                _btnDefCreateShare = null;
            }

            if (_btnDefPublish != null)
            {
                _btnDefPublish.Delete();
                _btnDefPublish = null;
            }
        }

        /// <summary>
        /// Returns true unless the active document is a drawing saved with a dwg extension that has
        /// a model-space sheet, has another sheet holding blocks, and the user cancels the warning.
        /// Any other document type returns true without checks.
        /// </summary>
        public bool ValidatedForSharing()
        {
            if (InvApp.ActiveDocument.DocumentType == DocumentTypeEnum.kDrawingDocumentObject)
            {
                var doc = InvApp.ActiveDocument as DrawingDocument;
                if (doc != null)
                {
                    string fullFileName = doc.FullFileName;
                    string ext = System.IO.Path.GetExtension(fullFileName);
                    // GetExtension yields text like ".DWG"; EndsWith with case ignored matches it,
                    // while a name with no extension gives an empty string and fails.
                    if (ext.EndsWith(Extension.dwg, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The first loop only decides whether a model-space sheet exists; the
                        // block check below runs only if one does.
                        var hasModelSpaceSheet = false;
                        var sheets = doc.Sheets;
                        foreach (Sheet sheet in sheets)
                        {
                            if (sheet.IsModelSpaceSheet)
                            {
                                hasModelSpaceSheet = true;
                                break; // Break out of the loop
                            }
                        }

                        if (hasModelSpaceSheet)
                        {
                            // The warning can appear once per qualifying sheet: OK moves on to the
                            // next sheet, Cancel returns false at once.
                            foreach (Sheet sheet in sheets)
                            {
                                if (!sheet.IsModelSpaceSheet)
                                {
                                    if (sheet.AutoCADBlocks.Count > 0)
                                    {
                                        if (MessageBox.Show(Resources.ShareWithAutoCAD,
                                                    Resources.ShareWithAutoCADTitle,
                                                    MessageBoxButtons.OKCancel,
                                                    MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Cancel)
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        #region Event Handlers

        /// <summary>
        /// Runs for every option change, not just theme changes, and always reports not handled so
        /// the host proceeds with the change.
        /// </summary>
        private void OnApplicationOptionChange(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode)
        {
            HandlingCode = HandlingCodeEnum.kEventNotHandled;

            // Before the change happens, get a copy of what the theme was before the user has changed the theme.
            if (BeforeOrAfter == EventTimingEnum.kBefore)
            {
                WasDarkTheme = IsDarkTheme;
            }
            // After the user has changed the theme change the icons to match the new theme.
            else if (BeforeOrAfter == EventTimingEnum.kAfter)
            {
                var theme = SharedViewsAddInServer.Instance.InventorApplication.ThemeManager.ActiveTheme;
                IsDarkTheme = theme.Name.Contains("Dark");

                // Example: switching from one light theme to another leaves both flags false, so
                // the icons are kept.
                if (WasDarkTheme == IsDarkTheme)
                {
                    return;
                }

                this.SetIcons();
            }
        }

        /// <summary>
        /// Gives both definitions the icons of the current theme.
        /// </summary>
        private void SetIcons()
        {
            // Each icon picks the dark or light resource from IsDarkTheme; both definitions must
            // be non-null, so this only works between AddButton and DeleteControls.
            _btnDefPublish.StandardIcon = PictureDispConverter.ToIPictureDisp(IsDarkTheme ? Resources.Share_16_dark : Resources.Share_16);
            _btnDefPublish.LargeIcon = PictureDispConverter.ToIPictureDisp(IsDarkTheme ? Resources.Share_32_dark : Resources.Share_32);

            _btnDefCreateShare.StandardIcon = PictureDispConverter.ToIPictureDisp(IsDarkTheme ? Resources.Launch_icon_16_dark : Resources.Launch_icon_16);
            _btnDefCreateShare.LargeIcon = PictureDispConverter.ToIPictureDisp(IsDarkTheme ? Resources.Launch_icon_32_dark : Resources.Launch_icon_32);
        }
        #endregion
    }
}

/*
 * Add-in entry point that the host loads and unloads through Activate and Deactivate. Activate
 * first publishes the static Instance, which other classes use to reach the application, verifier
 * and error display, then returns early when a registry setting turns collaboration off. Otherwise
 * it builds the verifier, UI, File-menu command and ribbon button, and subscribes to ribbon resets
 * so the button is placed again. Deactivate closes any open create-shared-view windows, then uses
 * a null ShareVerifier as the sign that Activate returned early, and otherwise undoes the rest.
 */
using Autodesk.Inventor.Automation;
using Microsoft.Win32;
using SharedViews.Diagnostic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SharedViews
{
    /// <summary>
    /// The constructor reads this GUID back by reflection to build AddInClsidString, which is the
    /// client id given to button definitions.
    /// </summary>
    [Guid("71C28F1E-B01A-430A-96DD-2C36EA4C29BE")]
    public class SharedViewsAddInServer : Inventor.ApplicationAddInServer
    {
        #region fields

        /// <summary>
        /// Kept so Deactivate can detach it.
        /// </summary>
        private InventorEventHandler _inventorEventHandler;

        /// <summary>
        /// Owns the ribbon button definition; BindRibbonButton and DeleteRibbonButton find placed
        /// controls by its InternalName.
        /// </summary>
        private ShowSharedViewsPanelCmd ShowSharedViewsPanelCmdObject;

        #endregion

        #region properties

        /// <summary>
        /// Assigned in Activate; other classes reach the add-in through it, so it is null before
        /// the first Activate.
        /// </summary>
        public static SharedViewsAddInServer Instance { get; private set; }
        public Inventor.Application InventorApplication { get; private set; }
        public SharedViewsUi SharedViewsUi { get; private set; }
        public CollaborationVerifier ShareVerifier { get; private set; }
        public Inventor.HelpManager InventorHelpManager { get; private set; }
        internal string AddInClsidString { get; }

        private Inventor.ApplicationFrameColorTypeEnum _ActiveTheme;
        /// <summary>
        /// The setter refreshes the web view only when the value actually changes; assigning the
        /// same value does nothing.
        /// </summary>
        public Inventor.ApplicationFrameColorTypeEnum ActiveTheme
        {
            get
            {
                return _ActiveTheme;
            }

            set
            {
                if (value != _ActiveTheme)
                {
                    _ActiveTheme = value;
                    SharedViewsWebView.Instance.Refresh();
                }
            }
        }

        public PublishViewShareCommand AppMenuItem { get; private set; }
        #endregion

        #region const
        /// <summary>
        /// Two tab and panel pairs where the ribbon button is placed; both are tried in
        /// BindRibbonButton and DeleteRibbonButton.
        /// </summary>
        private const string AutodeskA360RibbonTabId = "id_OnlineTab";
        private const string AutodeskA360PanelId = "id_Panel_OnlineDocument";
        private const string ModelBasedAnnotationsRibbonTabId = "id_TabAdskMBD";
        private const string ModelBasedAnnotationsPanelId = "id_PanelAdskMBDExport";
        private const string SharedViewsRibbonButtonKeyTip = "VI";
        #endregion

        private readonly string SharedViewsHelpNamespace = "SharedViewsHelp";

        /// <summary>
        /// Open create-shared-view dialogs, kept so Deactivate can cancel and close them.
        /// </summary>
        private List<Window_Create_a_Shared_View> create_a_shared_view_windows = new List<Window_Create_a_Shared_View>();

        public SharedViewsAddInServer()
        {
            GuidAttribute attribute = (GuidAttribute)Attribute.GetCustomAttribute(typeof(SharedViewsAddInServer), typeof(GuidAttribute));
            // Wraps the attribute value in braces, e.g. "71C28F1E-..." becomes "{71C28F1E-...}".
            this.AddInClsidString = "{" + attribute.Value + "}";

            // Stays null when Activate returns early; Deactivate checks this.
            this.ShareVerifier = null;
        }

        /// <summary>
        /// Reads the current version name from the user hive, then looks under that version in the
        /// machine hive; returns true only when EnableCollaboration exists there and equals 0. A
        /// missing version key or value counts as online.
        /// </summary>
        private bool OnOfflineMode()
        {
            using (var registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Autodesk\\Inventor\\Current Version"))
            {
                var inventorVersionString = (string)registryKey.GetValue("RegistryVersion");
                var subKeyString = "SOFTWARE\\Autodesk\\Inventor\\" + inventorVersionString;

                using (var versionKey = Registry.LocalMachine.OpenSubKey(subKeyString))
                {
                    if (versionKey != null)
                    {
                        var value = versionKey.GetValue("EnableCollaboration");
                        return value != null && 0 == (int)value;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Bind ribbon button to HighlightNew functionality (bolder envelope icon)
        /// Also sets key tip for ribbon button
        /// Add side menu item to Autodesk A360 ribbon panel
        /// </summary>
        private void BindRibbonButton()
        {
            // This function add the shared views button to a command control bar
            void AddRibbonTabButton(string TabId, string PanelId)
            {
                // Walks every ribbon; a ribbon without the tab throws ArgumentException and is
                // skipped, and a tab without the panel is skipped on any exception.
                foreach (Inventor.Ribbon ribbon in this.InventorApplication.UserInterfaceManager.Ribbons)
                {
                    if (ribbon != null)
                    {
                        if (ribbon.RibbonTabs.Count > 0)
                        {
                            Inventor.RibbonTab ribbonTab;
                            try
                            {
                                ribbonTab = ribbon.RibbonTabs[TabId];
                            }
                            catch (System.ArgumentException)
                            {
                                continue;
                            }

                            if (ribbonTab != null)
                            {
                                Inventor.RibbonPanel ribbonPanel;
                                try
                                {
                                    ribbonPanel = ribbonTab.RibbonPanels[PanelId];
                                }
                                catch (Exception)
                                {
                                    continue;
                                }

                                if (ribbonPanel != null)
                                {
                                    // Create a new button control instance and add it to the panel 
                                    var match = ribbonPanel.CommandControls.Cast<Inventor.CommandControl>()
                                        .Any(commandControl => commandControl.InternalName == ShowSharedViewsPanelCmdObject.ButtonDefinition.InternalName);
                                    if (!match)
                                    {
                                        var newButton = ribbonPanel.CommandControls.AddButton(this.ShowSharedViewsPanelCmdObject.ButtonDefinition, true, true, "", false);
                                        if (newButton != null)
                                        {
                                            // Only a control that was actually added gets the VI
                                            // key tip and the highlight setup.
                                            newButton.KeyTip = SharedViewsRibbonButtonKeyTip;
                                            HighlightNew.SetupControl(newButton);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Both placements share one try, so a failure in the first skips the second and the
            // highlight refresh and is shown as a message.
            try
            {
                AddRibbonTabButton(AutodeskA360RibbonTabId, AutodeskA360PanelId);
                AddRibbonTabButton(ModelBasedAnnotationsRibbonTabId, ModelBasedAnnotationsPanelId);
                HighlightNew.Refresh(this.InventorApplication);
            }
            catch (Exception ex)
            {
                this.ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Remove the shared views button from the ribbon panels it was added to
        /// </summary>
        private void DeleteRibbonButton()
        {
            // This function remove the shared views button from a command control bar
            void RemoveRibbonTabButton(string TabId, string PanelId)
            {
                foreach (Inventor.Ribbon ribbon in this.InventorApplication.UserInterfaceManager.Ribbons)
                {
                    // Unlike the add path, each ribbon has its own try, so one failure is reported
                    // and the loop moves on to the next ribbon.
                    try
                    {
                        if (ribbon != null)
                        {
                            if (ribbon.RibbonTabs.Count > 0)
                            {
                                Inventor.RibbonTab ribbonTab;
                                try
                                {
                                    ribbonTab = ribbon.RibbonTabs[TabId];
                                }
                                catch (System.ArgumentException)
                                {
                                    continue;
                                }

                                if (ribbonTab != null)
                                {
                                    Inventor.RibbonPanel ribbonPanel;
                                    try
                                    {
                                        ribbonPanel = ribbonTab.RibbonPanels[PanelId];
                                    }
                                    catch (Exception)
                                    {
                                        continue;
                                    }

                                    if (ribbonPanel != null)
                                    {
                                        var match = ribbonPanel.CommandControls.Cast<Inventor.CommandControl>()
                                            .Any(commandControl => commandControl.InternalName == ShowSharedViewsPanelCmdObject.ButtonDefinition.InternalName);
                                        if (match)
                                        {
                                            // Deletes by indexing the control collection with the
                                            // definition's internal name.
                                            ribbonPanel.CommandControls[this.ShowSharedViewsPanelCmdObject.ButtonDefinition.InternalName].Delete();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.ShowErrorMessage(ex);
                    }
                }
            }

            RemoveRibbonTabButton(AutodeskA360RibbonTabId, AutodeskA360PanelId);
            RemoveRibbonTabButton(ModelBasedAnnotationsRibbonTabId, ModelBasedAnnotationsPanelId);
        }

        /// <summary>
        /// Execute when user resets their ribbon interface to the default
        /// </summary>
        /// <param name="Context"></param>
        private void UserInterfaceEvents_OnResetRibbonInterface(Inventor.NameValueMap Context)
        {
            // Placement runs again after a reset to defaults; BindRibbonButton skips panels that
            // already hold the button.
            this.BindRibbonButton();
        }

        /// <summary>
        /// Show an error message for the given exception
        /// </summary>
        /// <param name="e">exception</param>
        public void ShowErrorMessage(Exception e)
        {
            // Only the exception message is shown, not its type or stack.
            MessageBox.Show(e.Message);
        }

        /// <summary>
        /// Gets the Inventor Version
        /// </summary>
        /// <returns> Inventor Release Version </returns>
        public string GetInventorVersion()
        {

            // Keeps only the text before the first dot: "25.1" becomes "25"; with no dot the whole
            // string is returned.
            var inventorDisplayVersion = this.InventorApplication.SoftwareVersion.DisplayVersion;

            // Parse out the release version.
            int dotIndex = inventorDisplayVersion.IndexOf(".");
            if (dotIndex >= 0)
            {
                inventorDisplayVersion = inventorDisplayVersion.Remove(dotIndex, inventorDisplayVersion.Length - dotIndex);
            }
            return inventorDisplayVersion;
        }

        /// <summary>
        /// Launch the Inventor Help Context
        /// </summary>
        /// <param name="context">target help context</param>
        public void LaunchHelp(int context = 1)
        {
            // Does nothing if Activate has not yet set the help manager.
            if (this.InventorHelpManager != null)
            {
                this.InventorHelpManager.DisplayHelpContext(this.SharedViewsHelpNamespace, context);
            }
        }

        /// <summary>
        /// Reachability test: true if a read stream on a fixed external URL opens, false on any
        /// exception. Nothing is read; the stream is disposed at once.
        /// </summary>
        public static bool IsConnectionAvailable()
        {
            try
            {
                using (var client = new WebClient())
                using (var stream = client.OpenRead(new Uri("https://www.gstatic.com/generate_204")))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public bool RegisterShareViewWindow(Window_Create_a_Shared_View window)
        {
            // The list allows duplicates, so registering the same window twice adds two entries.
            return TryCatchHelper.TryCatch(delegate
            {
                create_a_shared_view_windows.Add(window);
                return create_a_shared_view_windows.Contains(window);
            }, false);
        }

        public bool UnregisterShareViewWindow(Window_Create_a_Shared_View window)
        {
            return TryCatchHelper.TryCatch(delegate
            {
                // Remove drops only the first occurrence, so a window registered twice is still
                // present and this returns false.
                create_a_shared_view_windows.Remove(window);
                return !create_a_shared_view_windows.Contains(window);
            }, false);
        }

        /// <summary>
        /// The loop ends only when the list empties. Each pass removes the window through
        /// UnregisterShareViewWindow, even when cancelling its upload or closing it throws.
        /// </summary>
        private void terminateShareViewWindows()
        {
            while (create_a_shared_view_windows.Count > 0)
            {
                // Always takes the head; the unregister below removes it, so the list shrinks each
                // pass.
                var window = create_a_shared_view_windows[0];

                TryCatchHelper.TryCatch(delegate
                {
                    // Upload is cancelled before the window closes.
                    window.CancelUploading();
                    window.CloseWindow();

                    return true;
                }, false);
                UnregisterShareViewWindow(window);
            }
        }

        [Obsolete("This method is now obsolete, you should use the ControlDefinition functionality for implementing commands.", true)]
        public void ExecuteCommand(int commandId) { }

        #region ApplicationAddInServer Members

        /// <summary>
        /// Called by the host when it loads the add-in. Offline, the add-in adds nothing.
        /// </summary>
        public void Activate(Inventor.ApplicationAddInSite addInSiteObject, bool firstTime)
        {
            // Instance is set before the offline check, so it exists even when nothing else is
            // built.
            Instance = this;
            this.InventorApplication = addInSiteObject.Application;
            this.InventorHelpManager = this.InventorApplication.HelpManager;

            if (this.OnOfflineMode())
            {
                return;
            }

            // Order matters: the verifier must exist before AddButton, whose Enable call reads
            // ShareVerifier through Instance, and the panel command before BindRibbonButton, which
            // reads its ButtonDefinition.
            this.ShareVerifier = new CollaborationVerifier(this.InventorApplication);
            this.SharedViewsUi = new SharedViewsUi(this.InventorApplication, this.AddInClsidString);
            this.AppMenuItem = new PublishViewShareCommand(this.InventorApplication);
            this.AppMenuItem.AddButton();
            this.ShowSharedViewsPanelCmdObject = new ShowSharedViewsPanelCmd(this.InventorApplication, this.AddInClsidString);
            this.BindRibbonButton();
            this.InventorApplication.UserInterfaceManager.UserInterfaceEvents.OnResetRibbonInterface += this.UserInterfaceEvents_OnResetRibbonInterface;
            _inventorEventHandler = new InventorEventHandler(this.InventorApplication);
            // Assigned last; through the setter, the web view refreshes only if the frame color
            // differs from the field's default value.
            this.ActiveTheme = this.InventorApplication.GeneralOptions.FrameColor;
        }

        /// <summary>
        /// Called by the host when it unloads the add-in: undoes Activate.
        /// </summary>
        public void Deactivate()
        {
            // Windows are closed first, even offline, because the list does not depend on the
            // offline check.
            this.terminateShareViewWindows();

            // Offline, Activate set nothing up.
            if (this.ShareVerifier == null)
            {
                return;
            }

            // The reset event is unhooked before the ribbon button is removed, so a reset cannot
            // place it again during teardown.
            this.InventorApplication.UserInterfaceManager.UserInterfaceEvents.OnResetRibbonInterface -= this.UserInterfaceEvents_OnResetRibbonInterface;
            _inventorEventHandler.Detach();
            this.DeleteRibbonButton();
            this.AppMenuItem.RemoveButton();
            this.ShowSharedViewsPanelCmdObject.Remove();
            this.SharedViewsUi.Delete();
            // The web view host object is cleared last, after all UI is gone.
            SharedViewsWebView.Instance.GetHostObject().Clear();
        }

        /// <summary>
        /// No automation object is exposed to the host.
        /// </summary>
        public object Automation => null;
        #endregion
    }
}

/*
 * Registers a query-only button definition in the host at construction, with small and large icons
 * converted for the host. Each time the button is executed, the collaboration web view opens.
 */
using Autodesk.InventorAddins.Common;
using Inventor;
using SharedViews.Properties;

namespace SharedViews
{
    /// <summary>
    /// The ribbon button that shows the Shared Views panel.
    /// </summary>
    internal class ShowSharedViewsPanelCmd
    {
        private const string CmdShowSharedViewsPanel = "cmdShowSharedViewsPanel";

        public ButtonDefinition ButtonDefinition { get; }

        public ShowSharedViewsPanelCmd(Inventor.Application application, string clientId)
        {
            ButtonDefinition = application.CommandManager.ControlDefinitions.AddButtonDefinition(Resources.SharedViews, CmdShowSharedViewsPanel,
                CommandTypesEnum.kQueryOnlyCmdType, clientId, Resources.SharedViewsDescription, Resources.SharedViewsDescription,
                PictureDispConverter.ToIPictureDisp(Resources.Share_16), PictureDispConverter.ToIPictureDisp(Resources.Share_32));
            ButtonDefinition.OnExecute += ButtonDefinition_OnExecute;
        }

        private void ButtonDefinition_OnExecute(NameValueMap Context)
        {
            SharedViewsWebView.Instance.ShowCollaborationWebView();
        }

        public void Remove()
        {
            // The handler is unhooked before the definition is deleted, so that definition keeps
            // no delegate pointing at this object.
            ButtonDefinition.OnExecute -= ButtonDefinition_OnExecute;
            ButtonDefinition.Delete();
        }
    }
}

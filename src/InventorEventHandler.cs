/*
 * Subscribes to the host's document and option events when constructed, and Detach removes the
 * same handlers, so it should be called before this object is dropped. After each document
 * activation or deactivation, the add-in's menu item is asked to enable itself again. After an
 * option change, the host's frame colour is copied into the add-in's ActiveTheme.
 */
using Inventor;

namespace SharedViews
{
    /// <summary>
    /// Follows the host's events: Share View is enabled only while a valid document is active,
    /// and the panel follows the host's frame colour.
    /// </summary>
    internal class InventorEventHandler
    {
        private readonly Inventor.Application _application;

        public InventorEventHandler(Inventor.Application application)
        {
            _application = application;
            _application.ApplicationEvents.OnActivateDocument += ApplicationEvents_OnDocumentChange;
            // Activation and deactivation share one handler, because either can change which
            // document is active.
            _application.ApplicationEvents.OnDeactivateDocument += ApplicationEvents_OnDocumentChange;
            _application.ApplicationEvents.OnApplicationOptionChange += ApplicationEvents_OnApplicationOptionChange;
        }

        public void Detach()
        {
            _application.ApplicationEvents.OnActivateDocument -= ApplicationEvents_OnDocumentChange;
            _application.ApplicationEvents.OnDeactivateDocument -= ApplicationEvents_OnDocumentChange;
            _application.ApplicationEvents.OnApplicationOptionChange -= ApplicationEvents_OnApplicationOptionChange;
        }

        private void ApplicationEvents_OnDocumentChange(Document DocumentObject, EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode)
        {
            // The out parameter must be set on every path, and this handler never marks the event
            // as handled.
            HandlingCode = HandlingCodeEnum.kEventNotHandled;
            // Before-events are ignored. By the kAfter call the host's active document has already
            // changed, so Enable sees the new state.
            if (BeforeOrAfter == EventTimingEnum.kAfter)
            {
                SharedViewsAddInServer.Instance.AppMenuItem.Enable();
            }
        }

        private void ApplicationEvents_OnApplicationOptionChange(EventTimingEnum BeforeOrAfter, NameValueMap Context, out HandlingCodeEnum HandlingCode)
        {
            HandlingCode = HandlingCodeEnum.kEventNotHandled;
            if (BeforeOrAfter == EventTimingEnum.kAfter)
            {
                SharedViewsAddInServer.Instance.ActiveTheme = _application.GeneralOptions.FrameColor;
            }
        }
    }
}

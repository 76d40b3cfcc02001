/*
 * Creates the add-in's dockable window in the host at construction, under the caller's client id
 * and a fixed internal name. Show makes it visible and Delete takes it out of the host.
 */
using SharedViews.Properties;

namespace SharedViews
{
    /// <summary>
    /// The panel's dockable window in the host.
    /// </summary>
    public class SharedViewsUi
    {
        private const string DockableWindowInternalName = "SharedViewsPanel";

        public Inventor.DockableWindow DockableWindow { get; }

        public SharedViewsUi(Inventor.Application application, string clientId)
        {
            DockableWindow = application.UserInterfaceManager.DockableWindows.Add(clientId, DockableWindowInternalName, Resources.SharedViews);
        }

        public void Show()
        {
            DockableWindow.Visible = true;
        }

        public void Delete()
        {
            DockableWindow.Delete();
        }
    }
}

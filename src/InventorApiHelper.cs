/*
 * Returns the full file name of the host's active document, found through the add-in's singleton.
 */
namespace SharedViews
{
    internal static class InventorApiHelper
    {
        public static string GetActiveDocumentFullFileName()
        {
            return SharedViewsAddInServer.Instance.InventorApplication.ActiveDocument.FullFileName;
        }
    }
}

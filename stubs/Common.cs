// Stand-ins for the host's helper libraries: the subscription check (Autodesk.Inventor.Cgt), the
// WPF and icon helpers (Autodesk.InventorAddins.Common) and the "new" highlight of ribbon buttons
// (Autodesk.Inventor.Automation). Only what the add-in calls.
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;

namespace Autodesk.Inventor.Cgt
{
    public enum StatusEnum { kLicenseNotAuthorizedStatus, kSubscriptionActiveAtVersionStatus }

    public interface ISubscriptionStatusCheck
    {
        StatusEnum SubscriptionStatus { get; }
    }
}

namespace Autodesk.InventorAddins.Common
{
    public static class WpfUtilities
    {
        public static void SetOwnerWindow(Window window, IntPtr owner)
        {
            new WindowInteropHelper(window).Owner = owner;
        }
    }

    public static class PictureDispConverter
    {
        /// <summary>The stand-in host takes the image itself as an icon.</summary>
        public static object ToIPictureDisp(Image image) => image;
    }
}

namespace Autodesk.Inventor.Automation
{
    /// <summary>The stand-in host draws no "new" highlight on its buttons.</summary>
    public static class HighlightNew
    {
        public static void SetupControl(global::Inventor.CommandControl control)
        {
        }

        public static void Refresh(global::Inventor.Application application)
        {
        }
    }
}

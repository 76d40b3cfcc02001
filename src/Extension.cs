/*
 * Holds shared extension and keyword strings; dwg is matched against drawing file names.
 */
namespace SharedViews
{
    internal static class Extension
    {
        public static string png = "png";
        public static string dwg = "dwg";
        public static string collaboration = "collaboration";
    }
}

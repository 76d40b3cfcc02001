using System;

namespace SharedViews.Diagnostic
{
    internal static class TryCatchHelper
    {
        /// <summary>
        /// Returns what func returns, or fallback when func throws.
        /// </summary>
        public static T TryCatch<T>(Func<T> func, T fallback)
        {
            try
            {
                return func();
            }
            catch
            {
                return fallback;
            }
        }
    }
}

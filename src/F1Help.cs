namespace SharedViews
{
    internal static class F1Help
    {
        public static class Help_Topic
        {
            /// <summary>The help context of the Share View dialog.</summary>
            public const int Share_Design = 1;
        }
    }
}

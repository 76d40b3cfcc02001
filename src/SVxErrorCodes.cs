namespace SharedViews
{
    /// <summary>
    /// Definition of the error codes
    /// </summary>
    internal static class SVxErrorCodes
    {
        public const int NoError = 0;
        public const int CreateUploadSessionFailed = 1;
        public const int GenerateSignedURLFailed = 2;
        public const int RetrieveLocalFileFailed = 3;
        public const int S3DirectUploadFailed = 4;
        public const int CompleteOSSUploadFailed = 5;
        public const int CreateShareFailed = 6;
        public const int UploadCanceled = 7;

        /// <summary>
        /// Negative values are client-side states, not server errors; Uploading marks an upload
        /// still in progress, not a failure.
        /// </summary>
        public const int Uploading = -1;
        
        // Error codes that don't come from the APS api and are client generated should be negative.
        public const int ErrorNoInternet = -100;


        /// <summary>
        /// Only NoInternet, UploadCanceled and NoError have their own text; NoError gives an empty
        /// string. Every other code, including Uploading, goes into the generic internal-error
        /// format.
        /// </summary>
        public static string CodeToMessage(int errorCode)
        {
            switch (errorCode)
            {
                case ErrorNoInternet:
                    return Properties.Resources.NoInternet;

                case UploadCanceled:
                    return Properties.Resources.SVsErrorCode7_UploadCanceled;

                case NoError:
                    return "";
            }

            return string.Format(Properties.Resources.InternalError, errorCode);
        }
    }
}

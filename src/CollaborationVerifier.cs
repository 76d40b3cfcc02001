using System.Windows.Forms;
using Inventor;
using SharedViews.Properties;

namespace SharedViews
{
    /// <summary>
    /// Decides whether the active document can be shared.
    /// </summary>
    public class CollaborationVerifier
    {
        private readonly Inventor.Application _application;

        public CollaborationVerifier(Inventor.Application application)
        {
            _application = application;
        }

        /// <summary>
        /// True while the host has an active part, assembly or drawing.
        /// </summary>
        public bool IsValidDocumentTypeAndEnvironment()
        {
            var document = _application.ActiveDocument;
            return document != null
                && (document.DocumentType == DocumentTypeEnum.kPartDocumentObject
                    || document.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject
                    || document.DocumentType == DocumentTypeEnum.kDrawingDocumentObject);
        }

        /// <summary>
        /// Tells the user when the active document can't be shared; otherwise the answer is the
        /// AutoCAD warning's.
        /// </summary>
        public bool VerifyDocumentAndEnvironment()
        {
            if (!IsValidDocumentTypeAndEnvironment())
            {
                MessageBox.Show(Resources.InvalidDocument, Resources.ShareView, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return SharedViewsAddInServer.Instance.AppMenuItem.ValidatedForSharing();
        }
    }
}

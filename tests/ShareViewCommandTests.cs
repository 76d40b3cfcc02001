/*
 * Checks two decisions: when the share command asks before sharing a drawing, and when licensing
 * counts a user as entitled. A drawing is built in memory with a model sheet and a layout sheet
 * holding one AutoCAD block, and ValidatedForSharing runs while a form timer answers any box it
 * opens. Each test checks both how many boxes appeared and what the command returned. The
 * licensing theory gives two status checks and expects entitlement when either one reports an
 * active subscription.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.Inventor.Cgt;
using Inventor;
using Xunit;

namespace SharedViews.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so they cannot race on the add-in's
    /// shared instances.
    /// </summary>
    [Collection("Add-in singletons")]
    public class ShareViewCommandTests
    {
        private static PublishViewShareCommand CommandOn(string fullFileName)
        {
            var drawing = new DrawingDocument { FullFileName = fullFileName };
            drawing.Sheets.Add(new Sheet { InternalName = "Model", IsModelSpaceSheet = true });
            drawing.Sheets.Add(new Sheet { InternalName = "Layout1" }).AutoCADBlocks.Add(new AutoCADBlock { InternalName = "Title" });
            // The drawing reaches the command only as the application's active document.
            return new PublishViewShareCommand(new Inventor.Application { ActiveDocument = drawing });
        }

        /// <summary>Runs validate, giving answer to every message box it shows; returns how many it showed.</summary>
        private static int Answering(DialogResult answer, System.Action validate)
        {
            var prompts = 0;
            using (var timer = new Timer { Interval = 50 })
            {
                // A form timer ticks only while messages are pumped, and a modal box pumps them
                // while validate waits inside it. Each tick takes the most recently opened form,
                // counts it, and sets its DialogResult, which closes a modal form with that
                // answer.
                timer.Tick += (sender, e) =>
                {
                    var box = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (box != null)
                    {
                        prompts++;
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                validate();
            }
            return prompts;
        }

        [Fact]
        public void DwgWithBlocksOnALayoutSheetAsksAndFollowsTheAnswer()
        {
            var command = CommandOn(@"C:\Drawings\Site.DWG");
            var validated = true;

            // Cancel on the one prompt fails validation. The same command asked again prompts
            // again, and OK then lets it pass.
            Assert.Equal(1, Answering(DialogResult.Cancel, () => validated = command.ValidatedForSharing()));
            Assert.False(validated);
            Assert.Equal(1, Answering(DialogResult.OK, () => validated = command.ValidatedForSharing()));
            Assert.True(validated);
        }

        [Fact]
        public void DrawingThatIsNotDwgIsSharedWithoutAsking()
        {
            var command = CommandOn(@"C:\Drawings\Site.idw");
            var validated = false;

            Assert.Equal(0, Answering(DialogResult.Cancel, () => validated = command.ValidatedForSharing()));
            Assert.True(validated);
        }

        private class Check : ISubscriptionStatusCheck
        {
            public StatusEnum SubscriptionStatus { get; set; }
        }

        /// <summary>
        /// Rows: only the first check is active, entitled; only the second is active, entitled;
        /// neither is active, NotEntitled.
        /// </summary>
        [Theory]
        [InlineData(StatusEnum.kSubscriptionActiveAtVersionStatus, StatusEnum.kLicenseNotAuthorizedStatus, LicensingStatus.EntitledSubscriptionUser)]
        [InlineData(StatusEnum.kLicenseNotAuthorizedStatus, StatusEnum.kSubscriptionActiveAtVersionStatus, LicensingStatus.EntitledSubscriptionUser)]
        [InlineData(StatusEnum.kLicenseNotAuthorizedStatus, StatusEnum.kLicenseNotAuthorizedStatus, LicensingStatus.NotEntitled)]
        public void EitherCheckEntitlesTheUser(StatusEnum entitlement, StatusEnum subscription, LicensingStatus expected)
        {
            var licensing = new SharedViewsLicensing(new Check { SubscriptionStatus = entitlement }, new Check { SubscriptionStatus = subscription });

            Assert.Equal(expected, licensing.GetLicensingStatus());
        }
    }
}

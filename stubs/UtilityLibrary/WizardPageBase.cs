/*
 * Stand-in for the third-party UtilityLibrary wizard controls (no registry serves them), written
 * from frmSetupWizard's calls: one page of a WizardForm, whose header shows Title and Description.
 */
using System.Windows.Forms;

namespace UtilityLibrary.Wizards
{
    public class WizardPageBase : UserControl
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public int Index { get; set; }
        /// <summary>The wizard offers Finish on this page.</summary>
        public bool FinishPage { get; set; }
        public WizardForm WizardPageParent { get; set; }
    }
}

namespace NorrevoWizard
{
	/// <summary>
	/// The wizard control of frmSetupWizard.
	/// </summary>
	public class NorrevoWizardForm : UtilityLibrary.Wizards.WizardForm
	{
	}
}

using System.Drawing;
using System.Windows.Forms;

namespace NorrevoWizard
{
	/// <summary>
	/// The first page of the wizard: a header image beside a second description.
	/// </summary>
	public class NorrevoWelcomePage : UtilityLibrary.Wizards.WizardPageBase
	{
		private PictureBox picHeader = new PictureBox();
		private Label lblDescription2 = new Label();

		public NorrevoWelcomePage()
		{
			picHeader.Dock = DockStyle.Left;
			picHeader.SizeMode = PictureBoxSizeMode.Zoom;
			picHeader.Width = 160;
			lblDescription2.Dock = DockStyle.Fill;
			Controls.Add(lblDescription2);
			Controls.Add(picHeader);
		}

		public Image HeaderImage
		{
			get { return picHeader.Image; }
			set { picHeader.Image = value; }
		}

		public string Description2
		{
			get { return lblDescription2.Text; }
			set { lblDescription2.Text = value; }
		}
	}
}

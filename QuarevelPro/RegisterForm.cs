/*
 * A dialog that shows the stored registration values and lets the user replace them. The
 * constructor fills both boxes from RegistryAccess and shows the licence at once. The Register
 * button passes the boxes' current text to Register, which writes the values back, refreshes the
 * key box and shows the licence again.
 */
using System.Drawing;
using System.Windows.Forms;
using AldeFen;
using GarroLio;
using Quarevel.Controls;

namespace QuarevelPro
{
	/// <summary>Help > Register: the user id and licence key, stored as RegistrationController formats them, and the licence type it finds.</summary>
	public class RegisterForm : KForm
	{
		private readonly TextBox txtUserId = new TextBox();
		private readonly TextBox txtKey = new TextBox();
		private readonly Label lblResult = new Label();

		public RegisterForm()
		{
			Text = "Register";
			Size = new Size(440, 250);
			StartPosition = FormStartPosition.CenterParent;
			ToolTip tips = new ToolTip();
			HelpLabel help = new HelpLabel { Bounds = new Rectangle(12, 150, 400, 36) };

			Controls.Add(new Label { Text = "User ID:", Bounds = new Rectangle(12, 14, 90, 20) });
			txtUserId.Bounds = new Rectangle(110, 12, 300, 20);
			txtUserId.Text = RegistryAccess.RegistrationUserID;
			tips.SetToolTip(txtUserId, "The name or e-mail address the licence was issued to.");
			Controls.Add(txtUserId);
			Controls.Add(new Label { Text = "Licence key:", Bounds = new Rectangle(12, 44, 90, 20) });
			txtKey.Bounds = new Rectangle(110, 42, 300, 20);
			txtKey.Text = RegistryAccess.RegistrationKey;
			tips.SetToolTip(txtKey, "16 or 20 letters and digits; spaces, dashes and case do not matter.");
			Controls.Add(txtKey);

			KButton btnRegister = new KButton(ECustomControlType.ePushButton) { Text = "Register", Bounds = new Rectangle(310, 74, 100, 26) };
			btnRegister.Click += delegate { Register(txtUserId.Text, txtKey.Text); };
			tips.SetToolTip(btnRegister, "Stores the key and checks which licence it is.");
			Controls.Add(btnRegister);
			lblResult.Bounds = new Rectangle(12, 108, 400, 36);
			Controls.Add(lblResult);
			Controls.Add(help);
			help.SetHelpHandlers(this, tips);
			// The dialog opens already showing the licence of the stored values.
			ShowLicence();
		}

		/// <summary>
		/// The text last shown, in the form "Licence type: {type}. This copy is registered."
		/// </summary>
		public string Result { get { return lblResult.Text; } }

		/// <summary>Formats and stores the key with the user id, then shows the licence they make.</summary>
		public void Register(string userId, string key)
		{
			// Surrounding spaces are dropped before storing, so " name " is stored as "name".
			RegistryAccess.RegistrationUserID = userId.Trim();
			RegistryAccess.RegistrationKey = RegistrationController.GetFormattedLicense(key);
			// The key box shows the key as stored, in its formatted form, not as typed.
			txtKey.Text = RegistryAccess.RegistrationKey;
			// The licence is worked out from the stored values read back, not from the arguments.
			ShowLicence();
		}

		private void ShowLicence()
		{
			RegistrationController.ELicenseType type = RegistrationController.GetQuarevelProLicenseType(RegistryAccess.RegistrationUserID, RegistryAccess.RegistrationKey);
			// Registered or unregistered comes from a separate call to UnregisteredVersion, not
			// from the type.
			lblResult.Text = string.Format("Licence type: {0}. This copy is {1}.", type, RegistrationController.UnregisteredVersion() ? "unregistered" : "registered");
		}
	}
}

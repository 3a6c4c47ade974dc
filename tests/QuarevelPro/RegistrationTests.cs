/*
 * Checks how typed licence keys are normalised, how the registration window stores key and user
 * and reports the result, and how values left in older registry locations are read and then kept
 * in the current one.
 */
using AldeFen;
using GarroLio;
using Microsoft.Win32;
using QuarevelPro;
using Xunit;

namespace Quarevel.Tests.Registration
{
	[Collection("Registry and memory")]
	public class RegistrationTests
	{
		[Theory]
		[InlineData("abcd efgh-ijkl mnop", "ABCD-EFGH-IJKL-MNOP")]
		[InlineData("ABCD-EFGH-IJKL-MNOP-QRST", "ABCD-EFGH-IJKL-MNOP-QRST")]
		[InlineData(" abcdefghijklmnopqrst ", "ABCD-EFGH-IJKL-MNOP-QRST")]
		[InlineData("abc-123", "ABC123")]
		[InlineData("ABCDEFGHIJKLMNOPQR", "ABCD-EFGH-IJKL-MNOP-")]
		public void KeysAreStrippedUpperCasedAndGroupedByFour(string typed, string formatted)
		{
			// Spaces and dashes are dropped and letters upper-cased: 16 or 20 characters come out
			// in dash-joined fours, 18 keep only the first 16 with a trailing dash, and 6 stay
			// ungrouped.
			Assert.Equal(formatted, RegistrationController.GetFormattedLicense(typed));
		}

		[Fact]
		public void TheWindowStoresTheFormattedKeyAndReportsTheCopyUnregistered()
		{
			using (RegisterForm form = new RegisterForm())
			{
				// The user name is trimmed and the key stored in its formatted form.
				form.Register(" someone ", "abcd efgh ijkl mnop qrst");
				Assert.Equal("ABCD-EFGH-IJKL-MNOP-QRST", RegistryAccess.RegistrationKey);
				Assert.Equal("someone", RegistryAccess.RegistrationUserID);
				Assert.Equal("Licence type: Unknown. This copy is unregistered.", form.Result);

				// An empty name and a short key are still stored.
				form.Register("", "12ab");
				Assert.Equal("12AB", RegistryAccess.RegistrationKey);
				Assert.Equal("Licence type: Unknown. This copy is unregistered.", form.Result);
			}
			Assert.True(RegistrationController.UnregisteredVersion());
			Assert.False(RegistrationController.CanRemoveWatermarks);
		}

		[Fact]
		public void AKeyOfAnOlderVersionIsReadAndMovedToTheCurrentOne()
		{
			const string section = RegistryAccess.RegistrationSection;
			RegistryAccess.RemoveQuarevelKey(section, "Key");
			RegistryAccess.RemoveQuarevelKey(section, "UserID");
			// With the current values removed, the key and user ID can only come from these older
			// locations.
			Registry.CurrentUser.CreateSubKey(@"SOFTWARE\RallaNo\QuarevelPro\4.0\" + section).SetValue("Key", "OLD4-KEY");
			Registry.CurrentUser.CreateSubKey(@"SOFTWARE\BravoMex\Quarevel\" + section).SetValue("UserID", "v3user");

			Assert.Equal("OLD4-KEY", RegistryAccess.RegistrationKey);
			Assert.Equal("v3user", RegistryAccess.RegistrationUserID);
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\RallaNo\QuarevelPro\4.0");
			Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\BravoMex");
			// Read again after the older locations are deleted, the same values show they were
			// copied into the current section.
			Assert.Equal("OLD4-KEY", RegistryAccess.RegistrationKey);
			Assert.Equal("v3user", RegistryAccess.RegistrationUserID);
		}
	}
}

using System;
using System.Text;
using Quarevel.Utils;
using GarroLio;
using Microsoft.Win32;

namespace AldeFen
{
	public class RegistrationController
	{
		/// <summary>
		/// Both paths are read under HKEY_CURRENT_USER by the properties below.
		/// </summary>
		private const string PathQuarevelLightRegistration = @"SOFTWARE\RallaNo\QuarevelLight\Registration";
		private const string PathPluginRegistration          = @"SOFTWARE\BravoMex\Quarevel\ToneMappingPlugin\Registration";
		private const char   DashSign = '-';
		
		
		#region New Licensing Methods (2008)
		/// <summary>
		/// Regroups a key into dash-separated blocks of four, e.g. "ABCDEFGHIJKLMNOP" becomes
		/// "ABCD-EFGH-IJKL-MNOP" (19 chars) and 20 chars become 24.
		/// </summary>
		public static string AddDashIfMissing(string key)
		{
			// Keys shorter than 16 characters are returned unchanged, without dashes.
			if (key.Length < 16)
				return key;
			
			int block = 4;
			int i = 0;

			StringBuilder sb = new StringBuilder();
			// A final group of fewer than four characters is dropped, and a dash is still appended
			// after the last full block.
			while (i < key.Length - block + 1)
			{
				string seg = key.Substring(i, block);
				sb.Append(seg);
				i += block;
				
				if (i < key.Length)
				{
					// A dash already present after a block is skipped so it is not doubled.
					if (key[i] == '-')
						i++;
					sb.Append(DashSign);
				}
			}
			
			return sb.ToString();
		}


		public static string StripNonAlphaNumeric(string s2Strip)
		{
			StringBuilder sb = new StringBuilder();
			
			char c;
			// Upper-casing first lets lower-case keys match, and everything outside 0-9 and A-Z is
			// removed, dashes included.
			string seg = s2Strip.ToUpper();
			for(int i=0; i<seg.Length; i++)
			{
				c = seg[i];
				if ( (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') )
					sb.Append(c);
			}
			return sb.ToString();
		}


		public static string GetFormattedLicense(string license2Format)
		{
			// Stripping comes before regrouping, so any user spacing or dash placement yields the
			// same formatted key.
			return AddDashIfMissing(StripNonAlphaNumeric(license2Format.Trim()));
		}


		/// <summary>
		/// Check if license is PMP v4
		/// </summary>
		/// <param name="licKey">license key</param>
		/// <returns>Returns true if the license is PMP v4. If license is not detected 
		///			 it will return false even if the license might be v2 or v3.</returns>
		public static bool IsQuarevelPro4License(string licKey)
		{
			int lic;
			
			// Null or short keys are rejected before the native call.
			if ( licKey == null || licKey.Length < 16 )
				return false;

			lic = 0;

			try
			{
				lic = InteropPM.pm_check_v4(GetFormattedLicense(licKey));
				return (lic > 0);
			}
			catch (System.SystemException ex)
			{
				MiscUtils.TraceMsg("16.5");
				MiscUtils.TraceMsg("Recovered terug from {0}", ex);
			}
			return false;
		}


		public static bool IsRegistrationSuspect
		{
			get
			{
				String LicenseKey = GetFormattedLicense(RegistryAccess.RegistrationKey);

				// Compared after formatting, so the keys listed here must be in dashed, upper-case
				// form.
				if (LicenseKey == @"<SUSPECT_LICENSE_KEY_1>" || 
					LicenseKey == @"<SUSPECT_LICENSE_KEY_2>" || 
					LicenseKey == @"<SUSPECT_LICENSE_KEY_3>" ||
					LicenseKey == @"<SUSPECT_LICENSE_KEY_4>")
					return true;
				else
					return false;
			}
		}


		/// <summary>
		/// The numeric values are the version codes passed to clef20 below.
		/// </summary>
		public enum ELicenseType
		{
			Unknown = 0,
			PMPV20  = 20,
			PMPV24  = 24,
			PMPV32  = 40,
			PMPV5   = 50,	// Quarevel Pro version 5.0
			PMPV6   = 60,	// Quarevel Pro version 6.0
			BundleV4 = 140,
			BundleV5 = 150,
			BundleV6 = 160,
			LinuxPM  = 210,	// Quarevel Pro for Linux
			PMERE	= 310,	// Quarevel Essentials Real Estate
			PME     = -10,
			TMP     = -20
		}

		/// <summary>
		/// This method is more detailed, it detects which version the license is for
		/// </summary>
		/// <param name="userId"></param>
		/// <param name="licKey"></param>
		/// <returns></returns>
		public static ELicenseType GetQuarevelProLicenseType(string userId, string licKey)
		{
			int lic = 0;

			try
			{
				//check it's version
				if (licKey == null || licKey.Length < 16)
					return ELicenseType.Unknown;
				
				string licStr = GetFormattedLicense(licKey);

				// After formatting, 19 characters means a 16-character key and 24 means a
				// 20-character key; any other length is Unknown.
				bool isV32 = (licStr.Length == 19);
				bool isV33 = (licStr.Length == 24);

				if (!isV32 && !isV33)
					return ELicenseType.Unknown;

                // Checks run newest first and the first match wins, so reordering can change which
                // type a key reports.
                if (isV33)
                {
                    lic = InteropPM.clef20(60, licStr);
                    if (lic == 1)
                        return ELicenseType.PMPV6;

                    lic = InteropPM.clef20(160, licStr);
                    if (lic == 1)
                        return ELicenseType.BundleV6;

                    //v5 license
                    lic = InteropPM.clef20(50, licStr);
                    if (lic == 1)
                        return ELicenseType.PMPV5;

                    //v5 license
                    lic = InteropPM.clef20(150, licStr);
                    if (lic == 1)
                        return ELicenseType.BundleV5;

                    lic = InteropPM.clef20(140, licStr);
                    if (lic == 1)
                        return ELicenseType.BundleV4;

					lic = InteropPM.clef20(210, licStr);
					if (lic == 1)
						return ELicenseType.LinuxPM;
					
                    lic = InteropPM.clef20(310, licStr);
					if (lic == 1)
						return ELicenseType.PMERE;
				}
                else if (isV32) // serial loop for v3+v4 keys
				{ 
					//QuarevelPro v4 (PMPV32)
					lic = InteropPM.ser_pmp32(licStr);
					if (lic == 1)
						return ELicenseType.PMPV32;

					// Unlike the other checks, this one receives licKey as given, not the
					// formatted string.
					lic = InteropPM.pm_check_v4(licKey);
					if (lic == 3)
						return ELicenseType.PMPV24;

					//QuarevelPro v3
					if (!String.IsNullOrEmpty(userId))
					{
						lic = InteropPM.pm_check_old(userId, licKey);
						if (lic == 3)
							return ELicenseType.PMPV20;
					}
				}
			}
			catch (System.SystemException ex)
			{
				MiscUtils.TraceMsg("16.5");
				MiscUtils.TraceMsg("Recovered terug from {0}", ex);
			}
			
			return ELicenseType.Unknown;
		}

		public static ELicenseType GetQuarevelProLicenseType(string licKey)
        {
            return GetQuarevelProLicenseType(null, licKey);
        }

        /// <summary>
        /// Check if license is Quarevel Pro v6 or Bundle v6
        /// </summary>
        /// <param name="licKey">license key</param>
        /// <returns></returns>
        public static bool IsQuarevelPro6License(string licKey)
        {
            ELicenseType licType = GetQuarevelProLicenseType(licKey);
            return (licType == ELicenseType.BundleV6 || licType == ELicenseType.PMPV6);
        }

        /// <summary>
        /// Check if license is Quarevel Pro v5, Bundle v4/v5 or a PMPV32 license
        /// </summary>
        /// <param name="licKey">license key</param>
        /// <returns></returns>
        public static bool IsQuarevelPro5License(string licKey)
        {
            ELicenseType licType = GetQuarevelProLicenseType(licKey);
            return (licType == ELicenseType.BundleV5 
				|| licType == ELicenseType.PMPV5
                || licType == ELicenseType.BundleV4
				|| licType == ELicenseType.PMPV32);
        }
		
		/// <summary>
		/// Check if license is for Quarevel Essentials
		/// </summary>
		/// <param name="licKey">license key</param>
		/// <returns></returns>
		public static bool IsQuarevelEssentialsLicense(string licKey)
		{
			if (String.IsNullOrEmpty(licKey))
				return false;
			
			try
			{
				// A result of 3 or higher counts as an Essentials licence; exceptions count as no
				// licence.
				return (InteropPM.ser_pml(GetFormattedLicense(licKey)) >= 3);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Check if license is for Quarevel Essentials Real Estate
		/// </summary>
		/// <param name="licKey">license key</param>
		/// <returns></returns>
		public static bool IsQuarevelEssentialsRealEstateLicense(string licKey)
		{
			ELicenseType licType = GetQuarevelProLicenseType(licKey);
			return (licType == ELicenseType.PMERE);
		}
		
		
		public static bool IsToneMappingPluginLicense(string userId, string licKey)
		{
			int licVersion;
			
			if (String.IsNullOrEmpty(licKey) || String.IsNullOrEmpty(userId))
				return false;

			try
			{
				// The native check takes the user ID length explicitly; only results 3 and 4 are
				// accepted.
				licVersion = InteropPM.ser_tmp(userId, GetFormattedLicense(licKey), userId.Length);
				return (licVersion == 3 || licVersion == 4);
			}
			catch (Exception)
			{
				return false;
			}
		}


		/// <summary>
		/// Check if license is for Quarevel Pro for Linux
		/// </summary>
		/// <param name="licKey">license key</param>
		/// <returns></returns>
		public static bool IsQuarevelLinuxLicense(string licKey)
		{
			ELicenseType licType = GetQuarevelProLicenseType(licKey);
			return (licType == ELicenseType.LinuxPM);
		}
		#endregion

		#region New Public properties
		/// <summary>
		/// Check if license is Quarevel Pro v6 or Bundle v6
		/// </summary>
		/// <returns></returns>
		public static bool HasRegisteredQuarevelPro6
		{
			get
			{
				return IsQuarevelPro6License(RegistryAccess.RegistrationKey);
			}
		}
		
		/// <summary>
		/// Check if license is Quarevel Pro v5, Bundle v4/v5 or a PMPV32 license
		/// </summary>
		/// <returns></returns>
		public static bool HasRegisteredQuarevelPro5
		{
			get
			{
				return IsQuarevelPro5License(RegistryAccess.RegistrationKey);
			}
		}
		
		/// <summary>
		/// Check if license is valid for the v5 or v6 checks above
		/// </summary>
		/// <returns></returns>
		public static bool HasRegisteredCurrentVersion
		{
			get
			{
				// True for PMPV5, PMPV32, BundleV4, BundleV5, PMPV6 or BundleV6.
				return (HasRegisteredQuarevelPro5 || HasRegisteredQuarevelPro6);
			}
		}
		
		/// <summary>
		/// Check if license is Quarevel Pro v6 or Bundle v6
		/// </summary>
		/// <returns></returns>
		public static bool HasRegisteredNextVersion
		{
			get
			{
				return HasRegisteredQuarevelPro6;
			}
		}
		
		/// <summary>
		/// Check if license is Quarevel Pro v4
		/// </summary>
		/// <returns></returns>
		public static bool HasRegisteredQuarevelPro4
		{
			get
			{
				return IsQuarevelPro4License(RegistryAccess.RegistrationKey);
			}
		}
		
		/// <summary>
		/// Check if license is Quarevel Essentials
		/// </summary>
		/// <returns></returns>
		public static bool HasRegisteredEssentialsVersion
		{
			get
			{
				// The Essentials key is read from its own registry path, not from RegistryAccess.
				RegistryKey keyCu = Registry.CurrentUser.OpenSubKey(PathQuarevelLightRegistration);
				if (keyCu == null)
					return false;
				
				try
				{
					string lic = keyCu.GetValue("Key") as String;
					if (!String.IsNullOrEmpty(lic))
						return IsQuarevelEssentialsLicense(lic);
				}
				catch (Exception)
				{
				}
				return false;
			}
		}
		
		public static bool HasRegisteredToneMappingPlugin
		{
			get
			{
				RegistryKey keyCu = Registry.CurrentUser.OpenSubKey(PathPluginRegistration);
				if (keyCu == null)
					return false;
				
				try
				{
					string lic = keyCu.GetValue("Key") as String;
					// UserID defaults to empty, which IsToneMappingPluginLicense rejects.
					string userId = keyCu.GetValue("UserID", String.Empty) as String;
					if (!String.IsNullOrEmpty(lic))
						return IsToneMappingPluginLicense(userId, lic);
				}
				catch (Exception)
				{
				}
				return false;
			}
		}

		
		public static bool HasValidLicensePMP
		{
			get
			{
				// Any recognised type counts, including old ones that HasToUpgrade flags.
				return (GetQuarevelProLicenseType(RegistryAccess.RegistrationUserID, RegistryAccess.RegistrationKey) != RegistrationController.ELicenseType.Unknown);
			}
		}


		/// <summary>
		/// Check if Quarevel should ask customer to upgrade, if it detects
		/// an older version of the license
		/// </summary>
		public static bool HasToUpgrade
		{
			get
			{
				ELicenseType lt = GetQuarevelProLicenseType(RegistryAccess.RegistrationUserID, RegistryAccess.RegistrationKey);
				// Only the two oldest types ask for an upgrade; PMPV32 and BundleV4 still count as
				// current.
				return (lt == ELicenseType.PMPV24 || lt == ELicenseType.PMPV20);
			}
		}


		/// <summary>
		/// Functionality check: watermarks should be removed for registered users,
		/// even if they have to upgrade.
		/// </summary>
		public static bool CanRemoveWatermarks
		{
			get
			{
				// Watermarks go for any recognised Pro type, even one that must upgrade, or for an
				// Essentials or plug-in licence.
				return (HasValidLicensePMP || 
					HasRegisteredEssentialsVersion || 
					HasRegisteredToneMappingPlugin);
			}
		}


		public static bool HasPreviousVersionLicense
		{
			get
			{
				ELicenseType lt = GetQuarevelProLicenseType(RegistryAccess.RegistrationUserID, RegistryAccess.RegistrationKey);
				return (lt == ELicenseType.BundleV4 ||
					lt == ELicenseType.PMPV32 ||
					lt == ELicenseType.PMPV24 ||
					lt == ELicenseType.PMPV20);
			}
		}


		/// <summary>
		/// Check if currently running version is an unregistered version
		/// </summary>
		/// <returns></returns>
		public static bool UnregisteredVersion()
		{
			// Registered here means HasRegisteredCurrentVersion; old and Essentials licences count
			// as unregistered.
			return !HasRegisteredCurrentVersion;
		}
		#endregion

        #region Constructors
        public RegistrationController()
        { }


        #endregion

	}
}

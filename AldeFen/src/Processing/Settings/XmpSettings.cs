using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

using GarroLio;
using GarroLio.Exceptions;

namespace AldeFen.Processing.Settings
{
	/// <summary>
	/// Base of every settings class: the settings live in the table itself, one entry per
	/// property name, so a processor can read and write them by key. It also holds what is common
	/// to all of them: the alignment options, the settings-changed event, the default and sticky
	/// handling, and a cache of the parameters read from XMP files.
	/// </summary>
	public class XmpSettings : Hashtable
	{
		#region types
		/// <summary>
		/// Where a settings object came from. The cache keeps parameters per type, so a sticky
		/// file is cached apart from the same file loaded as a preset.
		/// </summary>
		public enum ESettingsType
		{
			None,
			Default,
			BuiltIn,
			Sticky
		}

		/// <summary>
		/// One cached parameter array, with the file's time and length when it was read so that a
		/// file rewritten since is read again.
		/// </summary>
		private class CacheEntry
		{
			public float[] Params;
			public DateTime FileTime;
			public long FileLength;
		}
		#endregion

		#region members
		/// <summary>
		/// Key of the raw parameter array kept by the base SetParams, for settings classes that
		/// have no layout of their own.
		/// </summary>
		private const string PropertyParams = "XmpParams";

		private static readonly Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
		private static readonly object cacheLock = new object();

		/// <summary>
		/// While false, FireSettingsChangedEvent does nothing; SetParams clears it to raise one
		/// event for a whole group of changes.
		/// </summary>
		protected bool allowFireSettingsChanged = true;

		private ESettingsType settingsType = ESettingsType.None;
		private List<string> settingsCategories = new List<string>();
		private string lastFileNameLoaded;
		#endregion

		public event QuarevelEvents.SettingsChangedHandler SettingsChanged;

		#region construction
		public XmpSettings() : base()
		{
		}

		/// <summary>
		/// Copies every entry, the type, the categories and the file last loaded. Handlers of
		/// SettingsChanged are not copied.
		/// </summary>
		public XmpSettings(XmpSettings baseSettings) : base(baseSettings)
		{
			settingsType = baseSettings.settingsType;
			settingsCategories.AddRange(baseSettings.settingsCategories);
			lastFileNameLoaded = baseSettings.lastFileNameLoaded;
		}
		#endregion

		#region properties
		public ESettingsType SettingsType
		{
			get { return settingsType; }
			set { settingsType = value; }
		}

		/// <summary>
		/// The preset categories this settings object is listed under (filters of the preset
		/// menus).
		/// </summary>
		public List<string> SettingsCategories
		{
			get { return settingsCategories; }
		}

		/// <summary>
		/// The XMP file these settings were last loaded from, or null when they were not loaded
		/// from an existing file.
		/// </summary>
		public string LastFileNameLoaded
		{
			get { return lastFileNameLoaded; }
		}

		/// <summary>
		/// The method number stored in XMP files: a tone-mapping method or a blending type.
		/// </summary>
		public virtual int MethodNumber
		{
			get { return GetPropertyInt(QuarevelConstants.PropertyMethod); }
			set { this[QuarevelConstants.PropertyMethod] = value; }
		}

		/// <summary>
		/// An invalid or inaccessible path counts as no sticky file.
		/// </summary>
		public virtual bool HasSticky
		{
			get
			{
				try
				{
					return File.Exists(StickyFileName);
				}
				catch (SystemException)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// The class name, then the sticky suffix and the XMP extension, in the sticky folder.
		/// </summary>
		public virtual string StickyFileName
		{
			get
			{
				return Path.Combine(RegistryAccess.XmpSettingsStickyPath,
					String.Format("{0}{1}.{2}",
					GetType().Name,
					RegistryAccess.XmpSettingsSuffixSticky,
					QuarevelConstants.XmpDefaultExtension));
			}
		}

		/// <summary>
		/// True when these settings are the sticky ones, that is the settings used last, which
		/// then stand for the default.
		/// </summary>
		public virtual bool DefaultSticky
		{
			get { return settingsType == ESettingsType.Sticky; }
		}

		public virtual bool AlignImages
		{
			get { return GetPropertyBool(QuarevelConstants.PropertyAlign); }
			set { this[QuarevelConstants.PropertyAlign] = value; }
		}

		public bool AllowDifferentSize
		{
			get { return GetPropertyBool(QuarevelConstants.PropertyAllowDifferentSize); }
			set { this[QuarevelConstants.PropertyAllowDifferentSize] = value; }
		}

		public EAlignmentType AlignmentType
		{
			get { return (EAlignmentType)GetPropertyInt(QuarevelConstants.PropertyAlignmentType); }
			set { this[QuarevelConstants.PropertyAlignmentType] = (int)value; }
		}

		/// <summary>
		/// 0 when not set; the processor then uses its default proportion.
		/// </summary>
		public float AlignmentMaxShiftProportion
		{
			get { return GetPropertyFloat(QuarevelConstants.PropertyAlignmentMaxShiftProportion); }
			set { this[QuarevelConstants.PropertyAlignmentMaxShiftProportion] = value; }
		}

		public bool AlignmentCrop
		{
			get { return GetPropertyBool(QuarevelConstants.PropertyAlignmentCrop); }
			set { this[QuarevelConstants.PropertyAlignmentCrop] = value; }
		}
		#endregion

		#region typed access
		/// <summary>
		/// Missing keys and values of another type return 0.
		/// </summary>
		public int GetPropertyInt(string key)
		{
			object fieldValue = this[key];
			if (fieldValue is int)
				return (int)fieldValue;
			return 0;
		}

		public float GetPropertyFloat(string key)
		{
			object fieldValue = this[key];
			if (fieldValue is float)
				return (float)fieldValue;
			return 0;
		}

		public bool GetPropertyBool(string key)
		{
			object fieldValue = this[key];
			if (fieldValue is bool)
				return (bool)fieldValue;
			return false;
		}
		#endregion

		#region events
		public void FireSettingsChangedEvent(bool manual)
		{
			QuarevelEvents.SettingsChangedHandler handler = SettingsChanged;
			if (allowFireSettingsChanged && handler != null)
				handler(manual);
		}

		protected void FireSettingsChangedEvent()
		{
			FireSettingsChangedEvent(true);
		}
		#endregion

		#region settings
		/// <summary>
		/// Copies every entry of settings into this one, then raises one settings-changed event.
		/// </summary>
		public void ApplySettings(IDictionary settings)
		{
			lock (this)
			{
				allowFireSettingsChanged = false;
				try
				{
					foreach (DictionaryEntry e in settings)
						this[e.Key] = e.Value;
				}
				finally
				{
					allowFireSettingsChanged = true;
				}
			}
			FireSettingsChangedEvent();
		}

		/// <summary>
		/// A new object of the same class holding the same entries.
		/// </summary>
		public virtual XmpSettings GetCopy()
		{
			XmpSettings settingsCopy = (XmpSettings)Activator.CreateInstance(GetType());
			settingsCopy.ApplySettings(this);
			return settingsCopy;
		}

		/// <summary>
		/// Keeps the values as a float array; the subclasses map them onto their properties
		/// instead.
		/// </summary>
		public virtual void SetParams(object[] tmParams)
		{
			float[] xmpParams = new float[tmParams.Length];
			for (int i = 0; i < tmParams.Length; i++)
				xmpParams[i] = Convert.ToSingle(tmParams[i]);
			this[PropertyParams] = xmpParams;
			FireSettingsChangedEvent();
		}

		/// <summary>
		/// The parameters in the layout of the XMP files of MethodNumber.
		/// </summary>
		public virtual float[] GetParams()
		{
			float[] xmpParams = this[PropertyParams] as float[];
			if (xmpParams == null)
				return new float[QuarevelConstants.XmpParamsLength];
			return (float[])xmpParams.Clone();
		}

		/// <summary>
		/// The engine defaults of MethodNumber.
		/// </summary>
		public virtual void SetDefault()
		{
			float[] xmpParams = InteropWrapper.GetDefaultXmpParams(MethodNumber);
			object[] boxed = new object[xmpParams.Length];
			for (int i = 0; i < xmpParams.Length; i++)
				boxed[i] = xmpParams[i];
			SetParams(boxed);
		}

		/// <summary>
		/// Loads the sticky file; when it cannot be read as XMP the defaults are used.
		/// </summary>
		public virtual void SetSticky()
		{
			try
			{
				SettingsType = ESettingsType.Sticky;
				LoadXmpParams(StickyFileName);
			}
			catch (XmpSettingsException)
			{
				SetDefault();
			}
		}

		/// <summary>
		/// A failed save leaves the previous sticky file, or none.
		/// </summary>
		public virtual void SaveSticky()
		{
			try
			{
				SaveXmpParams(StickyFileName);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Records the file as the one loaded (when it exists) and returns a copy of its
		/// parameters if they are cached for this settings type and method, or null. The
		/// subclasses read the file themselves on null and then add it to the cache.
		/// </summary>
		public virtual float[] LoadXmpParams(string xmpFileName)
		{
			lastFileNameLoaded = File.Exists(xmpFileName) ? xmpFileName : null;
			return GetCachedParams(SettingsType, xmpFileName, MethodNumber);
		}

		/// <summary>
		/// Writes MethodNumber and GetParams to the file; a negative return code of the writer
		/// is the failure signal.
		/// </summary>
		public virtual void SaveXmpParams(string xmpFileName)
		{
			int rc = InteropPM.WriteXmp(xmpFileName, MethodNumber, GetParams());
			if (rc < 0)
				throw new QuarevelException("Couldn't save XMP params, rc=" + rc);
		}

		/// <summary>
		/// The method number stored in the file, or a negative error code.
		/// </summary>
		public virtual int DetermineFileMethod(string xmpFileName)
		{
			return DetermineXmpFileMethod(xmpFileName);
		}

		/// <summary>
		/// True when the file holds settings of this method equal to these. Any failure to read
		/// the file gives false.
		/// </summary>
		public bool EqualsFile(string xmpFileName)
		{
			try
			{
				if (DetermineFileMethod(xmpFileName) != MethodNumber)
					return false;
				XmpSettings fileSettings = GetCopy();
				if (fileSettings == null)
					return false;
				fileSettings.LoadXmpParams(xmpFileName);
				return Equals(fileSettings);
			}
			catch (Exception)
			{
				return false;
			}
		}

		public string GetDebugDump()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0}: Method={1}, SettingsType={2}, LastFileNameLoaded={3}\n",
				GetType().Name, MethodNumber, SettingsType, LastFileNameLoaded);
			List<string> keys = new List<string>();
			foreach (object key in Keys)
				keys.Add(key.ToString());
			keys.Sort(StringComparer.Ordinal);
			foreach (string key in keys)
			{
				object val = this[key];
				if (val is float[])
					val = String.Join(", ", Array.ConvertAll((float[])val, f => f.ToString()));
				sb.AppendFormat("  {0}={1}\n", key, val);
			}
			return sb.ToString();
		}
		#endregion

		#region static
		/// <summary>
		/// Settings of the class that handles the method: tone mapping below the blending range,
		/// blending from Fusion on.
		/// </summary>
		public static XmpSettings GetXmpSettings(int method)
		{
			if (method >= (int)EBlendingType.Fusion)
				return new BlendingSettings((EBlendingType)method);
			return new ToneMappingSettings((EToneMappingMethod)method);
		}

		/// <summary>
		/// Settings of the method stored in the file, loaded from it. Throws XmpSettingsException
		/// when the file cannot be read.
		/// </summary>
		public static XmpSettings GetSettingsForFile(string xmpFileName)
		{
			int method = DetermineXmpFileMethod(xmpFileName);
			if (method < 0)
				throw new XmpSettingsException(method, xmpFileName, -1);
			XmpSettings settings = GetXmpSettings(method);
			settings.LoadXmpParams(xmpFileName);
			return settings;
		}

		/// <summary>
		/// The method number stored in the file, or a negative error code (NoFile when it does
		/// not exist).
		/// </summary>
		public static int DetermineXmpFileMethod(string xmpFileName)
		{
			if (xmpFileName == null || !File.Exists(xmpFileName))
				return (int)XmpSettingsException.EXmpSettingsException.NoFile;
			return InteropPM.ParseXmp(xmpFileName, -1, null);
		}

		public static void AddSettingsToCache(ESettingsType settingsType, string xmpFileName, float[] xmpParams, int method)
		{
			if (xmpParams == null || xmpFileName == null)
				return;
			try
			{
				FileInfo fi = new FileInfo(xmpFileName);
				if (!fi.Exists)
					return;
				CacheEntry entry = new CacheEntry();
				entry.Params = (float[])xmpParams.Clone();
				entry.FileTime = fi.LastWriteTimeUtc;
				entry.FileLength = fi.Length;
				lock (cacheLock)
					cache[CacheKey(settingsType, xmpFileName, method)] = entry;
			}
			catch (SystemException)
			{
			}
		}

		/// <summary>
		/// Forgets the file for every settings type and method.
		/// </summary>
		public static void RemoveFromCache(string xmpFileName)
		{
			string suffix = "|" + NormalizedFileName(xmpFileName);
			lock (cacheLock)
			{
				List<string> keys = new List<string>();
				foreach (string key in cache.Keys)
					if (key.EndsWith(suffix, StringComparison.Ordinal))
						keys.Add(key);
				foreach (string key in keys)
					cache.Remove(key);
			}
		}

		/// <summary>
		/// A copy of the cached parameters, or null when they are not cached or the file changed
		/// since.
		/// </summary>
		private static float[] GetCachedParams(ESettingsType settingsType, string xmpFileName, int method)
		{
			if (xmpFileName == null)
				return null;
			string key = CacheKey(settingsType, xmpFileName, method);
			CacheEntry entry;
			lock (cacheLock)
			{
				if (!cache.TryGetValue(key, out entry))
					return null;
			}
			try
			{
				FileInfo fi = new FileInfo(xmpFileName);
				if (fi.Exists && fi.LastWriteTimeUtc == entry.FileTime && fi.Length == entry.FileLength)
					return (float[])entry.Params.Clone();
			}
			catch (SystemException)
			{
			}
			lock (cacheLock)
				cache.Remove(key);
			return null;
		}

		private static string CacheKey(ESettingsType settingsType, string xmpFileName, int method)
		{
			return String.Format("{0}|{1}|{2}", (int)settingsType, method, NormalizedFileName(xmpFileName));
		}

		private static string NormalizedFileName(string xmpFileName)
		{
			try
			{
				xmpFileName = Path.GetFullPath(xmpFileName);
			}
			catch (Exception)
			{
			}
			return xmpFileName.ToLowerInvariant();
		}
		#endregion
	}
}

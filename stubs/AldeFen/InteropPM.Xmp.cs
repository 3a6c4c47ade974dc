// Stand-in for the native image engine (InteropPM), which cannot be had here: its settings files.
// A settings file (.xmp) is a small XMP packet of the stand-in's own layout that holds a method
// number and its float parameters:
//   <rdf:Description rdf:about="" xmlns:aldefen="urn:aldefen:settings:1" aldefen:Method="2">
//     <aldefen:Params><rdf:Seq><rdf:li>0.25</rdf:li>...</rdf:Seq></aldefen:Params>
//   </rdf:Description>
// The same packet embedded in an image is read by ExtractXmp and GetSettingsFromXmp. Failures
// return the codes XmpSettingsException knows: NoFile (-1) for a file that is not there or cannot
// be opened, InvalidFile (-10) for one that is not a settings file, WrongMethod (-5) for settings of
// another method than the one asked for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

using GarroLio.Exceptions;

namespace AldeFen
{
	public static partial class InteropPM
	{
		private const string SettingsNamespace = "urn:aldefen:settings:1";
		private const string RdfNamespace = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
		private const string ExifAuxNamespace = "http://ns.adobe.com/exif/1.0/aux/";
		private const string ExifExNamespace = "http://cipa.jp/exif/1.0/";

		private const int XmpNoFile = (int)XmpSettingsException.EXmpSettingsException.NoFile;
		private const int XmpInvalidFile = (int)XmpSettingsException.EXmpSettingsException.InvalidFile;
		private const int XmpWrongMethod = (int)XmpSettingsException.EXmpSettingsException.WrongMethod;

		/// <summary>
		/// Slider travel 0 - 100 covers clipping percentages 0 - 10 %; the parameter scale is the
		/// percentage times 20000 (ToneCompressorControl), so the slider's end is 200000.
		/// </summary>
		private const double ParamAtSliderEnd = 10 * 20000.0;
		private const double SliderEnd = 100;

		#region Settings files

		/// <summary>
		/// Writes method and parameters to fileName as a settings file. Returns 1, or NoFile (-1)
		/// when the file cannot be written.
		/// </summary>
		public static int WriteXmp(string fileName, int method, float[] parameters)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				return XmpNoFile;
			}
			try
			{
				File.WriteAllBytes(fileName, new UTF8Encoding(false).GetBytes(BuildSettingsPacket(method, parameters)));
				return 1;
			}
			catch (IOException)
			{
				return XmpNoFile;
			}
			catch (UnauthorizedAccessException)
			{
				return XmpNoFile;
			}
			catch (ArgumentException)
			{
				return XmpNoFile;
			}
			catch (NotSupportedException)
			{
				return XmpNoFile;
			}
		}

		/// <summary>
		/// Reads a settings file. With method -1 (any negative) the file may hold any method; else
		/// it must hold that one. The parameters it holds go to parameters (when not null; slots the
		/// file has no value for are set to 0). Returns the file's method number, or NoFile,
		/// InvalidFile or WrongMethod.
		/// </summary>
		public static int ParseXmp(string fileName, int method, float[] parameters)
		{
			byte[] bytes;
			if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
			{
				return XmpNoFile;
			}
			try
			{
				bytes = File.ReadAllBytes(fileName);
			}
			catch (IOException)
			{
				return XmpNoFile;
			}
			catch (UnauthorizedAccessException)
			{
				return XmpNoFile;
			}
			return ReadSettings(bytes, bytes.Length, method, parameters);
		}

		/// <summary>
		/// Reads the XMP packet held in an image (the first length bytes of xmp). Asked for method
		/// 100, the only one the program asks for, it writes the lens description the packet names
		/// (aux:Lens or exifEX:LensModel) to text as 8-bit characters ending with 0 and returns
		/// their number, 0 when it names none.
		/// </summary>
		public static int GetSettingsFromXmp(int method, int length, byte[] xmp, byte[] text, float[] parameters)
		{
			if (xmp == null || length <= 0)
			{
				return XmpInvalidFile;
			}
			length = Math.Min(length, xmp.Length);
			XmlDocument doc = LoadPacket(xmp, length);
			if (doc == null)
			{
				return XmpInvalidFile;
			}
			string lens = FindXmpValue(doc, ExifAuxNamespace, "Lens");
			if (string.IsNullOrEmpty(lens))
			{
				lens = FindXmpValue(doc, ExifExNamespace, "LensModel");
			}
			if (string.IsNullOrEmpty(lens))
			{
				return 0;
			}
			byte[] chars = Encoding.GetEncoding("ISO-8859-1").GetBytes(lens);
			int count = chars.Length;
			if (text != null)
			{
				count = Math.Min(count, text.Length - 1);
				if (count < 0)
				{
					return 0;
				}
				Array.Copy(chars, text, count);
				text[count] = 0;
			}
			return count;
		}

		/// <summary>
		/// Copies the XMP packet embedded in an image file (length bytes at offset, as ImageInfo
		/// tells them) into buffer. Returns the method number when the packet holds settings, 0
		/// when it holds other XMP data, NoFile when the file cannot be read, InvalidFile when the
		/// bytes are not there.
		/// </summary>
		public static int ExtractXmp(string fileName, int length, int offset, byte[] buffer)
		{
			if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
			{
				return XmpNoFile;
			}
			if (buffer == null || length <= 0 || offset < 0 || length > buffer.Length)
			{
				return XmpInvalidFile;
			}
			try
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					fs.Seek(offset, SeekOrigin.Begin);
					int done = 0;
					while (done < length)
					{
						int n = fs.Read(buffer, done, length - done);
						if (n <= 0)
						{
							return XmpInvalidFile;
						}
						done += n;
					}
				}
			}
			catch (IOException)
			{
				return XmpNoFile;
			}
			catch (UnauthorizedAccessException)
			{
				return XmpNoFile;
			}
			int method = ReadSettings(buffer, length, -1, null);
			return method >= 0 ? method : 0;
		}

		private static string BuildSettingsPacket(int method, float[] parameters)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
			sb.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n");
			sb.AppendFormat(" <rdf:RDF xmlns:rdf=\"{0}\">\n", RdfNamespace);
			sb.AppendFormat("  <rdf:Description rdf:about=\"\" xmlns:aldefen=\"{0}\" aldefen:Method=\"{1}\">\n",
				SettingsNamespace, method.ToString(CultureInfo.InvariantCulture));
			sb.Append("   <aldefen:Params>\n");
			sb.Append("    <rdf:Seq>\n");
			if (parameters != null)
			{
				foreach (float p in parameters)
				{
					sb.AppendFormat("     <rdf:li>{0}</rdf:li>\n", p.ToString("R", CultureInfo.InvariantCulture));
				}
			}
			sb.Append("    </rdf:Seq>\n");
			sb.Append("   </aldefen:Params>\n");
			sb.Append("  </rdf:Description>\n");
			sb.Append(" </rdf:RDF>\n");
			sb.Append("</x:xmpmeta>\n");
			sb.Append("<?xpacket end=\"w\"?>\n");
			return sb.ToString();
		}

		/// <summary>The XMP packet in the first length bytes, null when they are not XML.</summary>
		private static XmlDocument LoadPacket(byte[] bytes, int length)
		{
			// An image's packet may be followed by 0 bytes (the caller's buffer is one longer).
			while (length > 0 && bytes[length - 1] == 0)
			{
				length--;
			}
			string text = new UTF8Encoding(false, false).GetString(bytes, 0, length).TrimStart('\uFEFF');
			XmlReaderSettings settings = new XmlReaderSettings();
			settings.DtdProcessing = DtdProcessing.Prohibit;
			settings.XmlResolver = null;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				using (XmlReader reader = XmlReader.Create(new StringReader(text), settings))
				{
					doc.Load(reader);
				}
				return doc;
			}
			catch (XmlException)
			{
				return null;
			}
		}

		/// <summary>A simple XMP property, written as an attribute of a description or as an element.</summary>
		private static string FindXmpValue(XmlDocument doc, string ns, string name)
		{
			foreach (XmlElement element in doc.GetElementsByTagName("*"))
			{
				XmlAttribute attribute = element.GetAttributeNode(name, ns);
				if (attribute != null)
				{
					return attribute.Value.Trim();
				}
				if (element.LocalName == name && element.NamespaceURI == ns)
				{
					// The value may itself be wrapped in an rdf:Alt (a language alternative).
					XmlNodeList items = element.GetElementsByTagName("li", RdfNamespace);
					return (items.Count > 0 ? items[0].InnerText : element.InnerText).Trim();
				}
			}
			return null;
		}

		private static int ReadSettings(byte[] bytes, int length, int method, float[] parameters)
		{
			XmlDocument doc = LoadPacket(bytes, length);
			if (doc == null)
			{
				return XmpInvalidFile;
			}
			int fileMethod;
			string methodText = FindXmpValue(doc, SettingsNamespace, "Method");
			if (methodText == null || !int.TryParse(methodText, NumberStyles.Integer, CultureInfo.InvariantCulture, out fileMethod) || fileMethod < 0)
			{
				return XmpInvalidFile;
			}
			List<float> values = new List<float>();
			foreach (XmlElement element in doc.GetElementsByTagName("Params", SettingsNamespace))
			{
				foreach (XmlElement item in element.GetElementsByTagName("li", RdfNamespace))
				{
					float value;
					if (!float.TryParse(item.InnerText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
					{
						return XmpInvalidFile;
					}
					values.Add(value);
				}
				break;
			}
			if (method >= 0 && method != fileMethod)
			{
				return XmpWrongMethod;
			}
			if (parameters != null)
			{
				for (int i = 0; i < parameters.Length; i++)
				{
					parameters[i] = i < values.Count ? values[i] : 0f;
				}
			}
			return fileMethod;
		}

		#endregion

		#region Slider scale

		/// <summary>
		/// The slider position (0 - 100) of a parameter value: value = 200000 * (slider / 100) ^
		/// power, the curve of ToneMappingControl.GetFloatClippedValue with power its ClipPowerOf2.
		/// Values at or below 0 give 0.
		/// </summary>
		public static int ParamToSlider(int value, double power)
		{
			if (value <= 0)
			{
				return 0;
			}
			return (int)Math.Round(SliderEnd * Math.Pow(value / ParamAtSliderEnd, 1 / power), MidpointRounding.AwayFromZero);
		}

		/// <summary>The parameter value of a slider position; the inverse of ParamToSlider.</summary>
		public static int SliderToParam(int slider, double power)
		{
			if (slider <= 0)
			{
				return 0;
			}
			return (int)Math.Round(ParamAtSliderEnd * Math.Pow(slider / SliderEnd, power), MidpointRounding.AwayFromZero);
		}

		#endregion
	}
}

/*
 * Holds post-processing settings for sharpening, local contrast and per-colour saturation, stored
 * by name through the base indexer, except Lut16. Saturation is set for each of eight named
 * colours, and each colour owns a hue range in hueMinArr and hueMaxArr. A 360-entry Gaussian
 * weight table is computed once per range and cached. GetSaturationAdjustments sums those tables,
 * each scaled by its colour's percentage, into one per-hue array, and GetSharpenParams packs the
 * sharpening values into a three-element array.
 */
using System;
using System.Drawing;

namespace AldeFen.Processing.Settings
{
	public class PostProcessSettings : XmpSettings
	{
		/// <summary>
		/// Key order here must match hueMinArr, hueMaxArr and the weights array in
		/// GetSaturationAdjustments, since all are indexed alike.
		/// </summary>
		private const string ColorStrings = "Red:Orange:Yellow:Green:Aqua:Blue:Purple:Magenta";
		/// <summary>
		/// Hue range ends in degrees; Red's 330 to 380 runs past 360, so distances are taken around
		/// the circle in CalculateBaseHueLUT.
		/// </summary>
		private static readonly int[] hueMinArr = new int[] {330, 10, 20, 50, 150, 170, 250, 310};
		private static readonly int[] hueMaxArr = new int[] {380, 30, 80, 180, 190, 250, 310, 350};
		
		private const int HueLutSize = 360;
		private const int HueLutHalf = HueLutSize / 2;
		
		private static String[] colorKeys;
		private static float[][] baseHueWeights;


		#region PROPERTIES
		#region Sharpening
		public float SharpenAmount
		{
			get { return GetPropertyFloat("SharpenAmount"); }
			set { this["SharpenAmount"] = value; }
		}

		public float SharpenThreshold
		{
			get { return GetPropertyFloat("SharpenThreshold"); }
			set { this["SharpenThreshold"] = value; }
		}

		public float SharpenRadius
		{
			get { return GetPropertyFloat("SharpenRadius"); }
			set { this["SharpenRadius"] = value; }
		}
		#endregion

		#region Local Contrast
		/// <summary>
		/// A plain property outside the keyed storage, so SetDefault and SetParams leave it
		/// unchanged.
		/// </summary>
		public ushort[] Lut16 { get; set; }

		public int Contrast
		{
			get { return GetPropertyInt("Contrast"); }
			set { this["Contrast"] = value; }
		}

		public int Brightness
		{
			get { return GetPropertyInt("Brightness"); }
			set { this["Brightness"] = value; }
		}

		public int Darks
		{
			get { return GetPropertyInt("Darks"); }
			set { this["Darks"] = value; }
		}

		public int Shadows
		{
			get { return GetPropertyInt("Shadows"); }
			set { this["Shadows"] = value; }
		}
		#endregion

		#region Color Saturation
		public int Red
		{
			get { return GetPropertyInt("Red"); }
			set { this["Red"] = value; }
		}

		public int Orange
		{
			get { return GetPropertyInt("Orange"); }
			set { this["Orange"] = value; }
		}

		public int Yellow
		{
			get { return GetPropertyInt("Yellow"); }
			set { this["Yellow"] = value; }
		}

		public int Green
		{
			get { return GetPropertyInt("Green"); }
			set { this["Green"] = value; }
		}

		public int Aqua
		{
			get { return GetPropertyInt("Aqua"); }
			set { this["Aqua"] = value; }
		}

		public int Blue
		{
			get { return GetPropertyInt("Blue"); }
			set { this["Blue"] = value; }
		}

		public int Purple
		{
			get { return GetPropertyInt("Purple"); }
			set { this["Purple"] = value; }
		}

		public int Magenta
		{
			get { return GetPropertyInt("Magenta"); }
			set { this["Magenta"] = value; }
		}
		#endregion
		
		#region Managed Properties
		/// <summary>
		/// Post-processing never aligns images
		/// </summary>
		public override bool AlignImages
		{
			// Always reads false; the setter still passes the value on to the base.
			get { return false; }
			set { base.AlignImages = value; }
		}
		
		private static String[] ColorKeys
		{
			get
			{
				// Split once on first use and shared by all instances.
				if (colorKeys == null)
					colorKeys = ColorStrings.Split(":".ToCharArray());
				return colorKeys;
			}
		}
		
		private int GetColorValueByIndex(int colorIndex)
		{
			// Unboxes the stored value, so it must be held as an int or the cast throws.
			return (int) this[ColorKeys[colorIndex]];
		}
		
		private void SetColorValueByIndex(int colorIndex, int val)
		{
			this[ColorKeys[colorIndex]] = val;
		}

		/// <summary>
		/// Hues are identified by their base value. We assign a weight to the adjacent hues,
		/// progressively scaling them down.
		/// </summary>
		/// <param name="hueMinMax"></param>
		/// <returns>An array of HueLutSize weights, one per hue</returns>
		private static float[] CalculateBaseHueLUT(PointF hueMinMax)
		{
			// Centre and half width of the range: for Red, 330 to 380 gives baseHue 355 and
			// halfMaxHue 25; a centre of 360 or more wraps below 360.
			float min = hueMinMax.X;
			float max = hueMinMax.Y;
			float halfMaxHue = (max - min)/2;
			int baseHue = (int)((min+max)/2);
			if (baseHue >= HueLutSize)
				baseHue -= HueLutSize;
			
			float[] ret = new float[HueLutSize];
			int hue;
			int delta;
			float arg;
			float val;
			for (hue = 0; hue < HueLutSize; hue++)
			{
				delta = hue - baseHue;
				if (delta < 0)
					delta = -delta;
				// Distances over half the circle are replaced by their negative complement, e.g.
				// hue 5 against 355 gives 350 then -10; the sign vanishes when squared.
				if (delta > HueLutHalf)
					delta -= HueLutSize;
				arg = delta/halfMaxHue;
				// Gaussian exp(-2(d/half)^2); for Red, a distance of -10 gives arg 0.32 and a
				// weight of about 0.73.
				arg = arg * arg * 2;
				val = (float) Math.Exp(-arg);
				// Weights under 0.01 become exactly zero, which lets GetSaturationAdjustments skip
				// those hues.
				if (val < 0.01)
					val = 0;
				ret[hue] = val;
			}
			
			return ret;
		}
		
		private static float[][] BaseHueWeights
		{
			get
			{
				// Built on first use, one table per colour in hueMinArr order, and shared
				// statically.
				if (baseHueWeights == null)
				{
					baseHueWeights = new float[hueMinArr.Length][];
					for (int i = 0; i < hueMinArr.Length; i++)
					{
						baseHueWeights[i] = CalculateBaseHueLUT(new PointF(hueMinArr[i], hueMaxArr[i]));
					}
				}
				
				return baseHueWeights;
			}
		}
		

		#endregion
		#endregion
		
		#region PUBLIC METHODS
		/// <summary>
		/// Sets sharpening, color saturation and local contrast settings.
		/// </summary>
		/// <param name="ppParams"></param>
		public override void SetParams(object[] ppParams)
		{
			// Expects 15 entries in this order: amount, radius and threshold as float, the eight
			// colours in ColorKeys order, then contrast, brightness, darks and shadows as int. The
			// casts unbox, so a differently typed entry throws InvalidCastException and a shorter
			// array throws IndexOutOfRangeException.
			int iter = 0;

			// sharpening
			this.SharpenAmount = (float)ppParams[iter++];
			this.SharpenRadius = (float)ppParams[iter++];
			this.SharpenThreshold = (float)ppParams[iter++];
			
			// color saturation
			for (int i = 0; i < ColorKeys.Length; i++)
			{
				SetColorValueByIndex(i, (int) ppParams[iter++]);
			}

			// Local contrast
			this.Contrast = (int)ppParams[iter++];
			this.Brightness = (int)ppParams[iter++];
			this.Darks = (int)ppParams[iter++];
			this.Shadows = (int)ppParams[iter++];
		}
		
		
		public float[] GetSharpenParams()
		{
			float[] parms = new float[3];
			
			// Amounts below 1 give 0, turning sharpening off; otherwise the value is 1 plus
			// amount/100, e.g. 50 gives 1.5.
			parms[0] = (SharpenAmount >= 1 ? 1+(SharpenAmount)/100.0f : 0);
			parms[1] = SharpenRadius;
			parms[2] = SharpenThreshold;

			return parms;
		}

		public float[] GetColorSaturationParams()
		{
			float[] colorParms = new float[ColorKeys.Length];
			for (int i = 0; i < colorParms.Length; i++)
			{
				colorParms[i] = GetColorValueByIndex(i);
			}
			
			return colorParms;
		}

		public float[] GetSaturationAdjustments()
		{
			float[] satAdj = new float[HueLutSize];
			
			// With every colour at 0, the all-zero table is returned without building the weight
			// tables.
			if (Red == 0 && Orange == 0 && Yellow == 0 && Green == 0 &&
				Aqua == 0 && Blue == 0 && Purple == 0 && Magenta == 0)
			{
				return satAdj;
			}
			
			int[] weights = new int[] {Red, Orange, Yellow, Green, Aqua, Blue, Purple, Magenta};
			
			float base2Weight;
			int userWeight;
			float[] weight;
			for (int baseHue = 0; baseHue < weights.Length; baseHue++)
			{
				userWeight = weights[baseHue];
				if (userWeight == 0)
					continue;
				
				weight = BaseHueWeights[baseHue];
				for (int actualHue = 0; actualHue < HueLutSize; actualHue++)
				{
					base2Weight = weight[actualHue];
					// Adds each colour's weight times its percentage over 100, so overlapping
					// ranges add up; e.g. Red at 50 with weight 0.73 adds about 0.36.
					if (base2Weight > 0.0f)
						satAdj[actualHue] += base2Weight * userWeight/100;
				}
			}
            
			return satAdj;
		}

		#region IPostProcessSettings methods
		public override void SetDefault()
		{
			int val;
			
			// The chained assignment sets every colour and the four contrast values to 0; val only
			// carries the zero along.
			Darks = Shadows = Brightness = val = Contrast = val = Magenta = val = Purple = val =
				Blue = val = Aqua = val = Green = val = Yellow = val = Orange = val =
					Red = val = 0;

			SharpenAmount = 0.0f;
			SharpenRadius = 1.0f;
			SharpenThreshold = 4.0f;
		}
		#endregion
		#endregion

	}
}

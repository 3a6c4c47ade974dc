using System;

namespace AldeFen.Utils
{
	/// <summary>
	/// Lookup tables computed once per process and shared by every caller. The arrays are
	/// handed out as they are, so callers must not write to them.
	/// </summary>
	public class PreCalculated
	{
		/// <summary>
		/// Number of values of an 8-bit sample, and of an RGBE exponent byte.
		/// </summary>
		private const int ByteValues = 256;
		/// <summary>
		/// Bias of the RGBE exponent byte: exponent e stands for 2^(e - 128).
		/// </summary>
		private const int ExponentBias = 128;

		private static readonly object instanceLock = new object();
		private static PreCalculated instance;

		private readonly object expLutLock = new object();
		private float[] expLut;
		private readonly float[] scalingRatios;
		private readonly float[] exponentsOfTwo;

		public static PreCalculated Instance
		{
			get
			{
				lock (instanceLock)
				{
					if (instance == null)
						instance = new PreCalculated();
					return instance;
				}
			}
		}

		private PreCalculated()
		{
			// Level i of an 8-bit sample as a ratio of full scale: 0 gives 0, 255 gives 1.
			scalingRatios = new float[ByteValues];
			for (int i = 0; i < ByteValues; i++)
				scalingRatios[i] = i / (float)(ByteValues - 1);

			// Value of each RGBE exponent byte: 128 gives 1, 129 gives 2, 127 gives 0.5.
			exponentsOfTwo = new float[ByteValues];
			for (int e = 0; e < ByteValues; e++)
				exponentsOfTwo[e] = (float)Math.Pow(2.0, e - ExponentBias);
		}

		/// <summary>
		/// 256 entries, one per RGBE exponent byte, as the engine builds them for the Details
		/// Enhancer. Built on the first call.
		/// </summary>
		public float[] GetExpLut()
		{
			lock (expLutLock)
			{
				if (expLut == null)
				{
					float[] lut = new float[ByteValues];
					InteropWrapper.GetExpLut(lut);
					expLut = lut;
				}
				return expLut;
			}
		}

		/// <summary>
		/// 256 entries: entry i is i / 255.
		/// </summary>
		public float[] ScalingRatios
		{
			get { return scalingRatios; }
		}

		/// <summary>
		/// 256 entries: entry e is 2^(e - 128), the scale of an RGBE exponent byte.
		/// </summary>
		public float[] ExponentsOfTwo
		{
			get { return exponentsOfTwo; }
		}
	}
}

using System.Drawing.Imaging;
using System.IO;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
	/// <summary>
	/// Applies tone curve, per-hue saturation and sharpening to the input image in place.
	/// </summary>
	public class PostProcessor : PhotoProcessor
	{
		#region ATTRIBUTES
		/// <summary>
		/// Cached HSL map of the input image: this optimization is valid as long
		/// as the original image has not changed since the map was created
		/// </summary>
		private PBuffer hslMap = null;
		
		/// <summary>
		/// Determines whether the watermark should be redone for this photo,
		/// because the user didn't register between previews
		/// </summary>
		private bool redoWatermark = false;
		#endregion
		
		#region PROPERTIES

		/// <summary>
		/// The post-processing settings
		/// </summary>
		public PostProcessSettings CurrentSettings
		{
			get { return settings as PostProcessSettings; }
			set { settings = value; }
		}

		/// <summary>
		/// Determines whether the watermark should be redone for this photo
		/// </summary>
		public bool RedoWatermark
		{
			get { return redoWatermark; }
			set { redoWatermark = value; }
		}
		#endregion
		
		#region CONSTRUCTORS
		public PostProcessor() : base()
		{
			settings = new PostProcessSettings();
		}
		#endregion

		#region PUBLIC METHODS
		/// <summary>
		/// Releases any former map, and retains the passed one
		/// </summary>
		/// <param name="newMap"></param>
		public void SetHslMap(PBuffer newMap)
		{
			// The processor owns the map and disposes any previous one before taking the new one.
			if (hslMap != null)
				hslMap.Dispose();
			hslMap = newMap;
		}
		#endregion

		#region PROTECTED METHODS
		protected override void PreLoading()
		{
			base.PreLoading();
			// The watermark is lifted before editing and reapplied in PostProcess, so pixels
			// change and the cached HSL map is dropped.
			if (redoWatermark)
			{
				InteropPM.RemoveWatermark(InputPhoto.Width,
				                          InputPhoto.Height,
				                          InputPhoto.RowStride,
				                          InputPhoto.SamplesPerPixel,
				                          InputPhoto.BitsPerSample,
				                          Path.Combine(RegistryAccess.MainApplicationPath, "pm.dat"),
				                          InputPhoto.ImageBuffer);
				
				if (hslMap != null)
					hslMap.Dispose();
				hslMap = null;
			}
		}

		protected override void ProcessPhoto()
		{
			int ret;
			int numProcessors = RegistryAccess.NumberOfProcessorsToUse;
			
			// create an HSL map if there isn't already one
			if (hslMap == null)
			{
				// One byte each for H, S and L per pixel, e.g. 4000x3000 needs 36,000,000 bytes.
				long len = (long)InputPhoto.Width * InputPhoto.Height * 3;
				PBuffer bufMap = MemoryManager.AllocMem(len);

				int w = InputPhoto.RowStride;
				
				// get_hsl works on a copy so the real image buffer is not altered.
				using (PBuffer bufTemp = MemoryManager.ClonePBuffer(InputPhoto.ImageBuffer))
				{
					ret = InteropPM.get_hsl(numProcessors, 
					                        InputPhoto.Width, InputPhoto.Height, InputPhoto.SamplesPerPixel,
					                        1, w, InputPhoto.BitsPerSample,
					                        bufTemp, bufMap);
					
					// On failure the map is not kept and post_adj receives a null map.
					if (ret > 0)
						SetHslMap(bufMap);
					else
						bufMap.Dispose();
				}
			}

			int width  = InputPhoto.Width;
			int height = InputPhoto.Height;
			int spp    = InputPhoto.SamplesPerPixel;
			int bps    = InputPhoto.BitsPerSample;
			int stride = InputPhoto.RowStride;

			PBuffer src = InputPhoto.ImageBuffer;

			InteropPM.post_adj(numProcessors, 
			                   width, height, spp,
			                   1, stride, bps,
			                   CurrentSettings.Lut16,
			                   CurrentSettings.GetSaturationAdjustments(), 
			                   CurrentSettings.GetSharpenParams(),
			                   hslMap,
			                   src);

			// The result is the same image object, modified in place.
			OutputPhoto = InputPhoto;
		}

		/// <summary>
		/// Redoes the watermark, if required
		/// </summary>
		protected override void PostProcess()
		{
			base.PostProcess();
			if (redoWatermark)
				InputPhoto.Qwertyuiop();
		}
		 
		public override void Dispose()
		{
			base.Dispose();
			if (hslMap != null)
			{
				hslMap.Dispose();
				hslMap = null;
			}
		}
		#endregion
	}
}

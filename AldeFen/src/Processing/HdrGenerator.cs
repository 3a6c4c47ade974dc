/*
 * Merges a set of differently exposed input photos into one 32-bit HDR image and can optionally
 * remove ghosts from it. PreLoading fills the color profile on the calling thread, and
 * LoadImageBuffer decodes or unflips each input. ProcessPhoto then sets deltaT before the tone
 * curve, because the curve calculation reads deltaT. Without ghosting, all inputs merge straight
 * into resImage. With DetectAndRemove or RemoveDetected, it builds a one-bit-per-pixel mask for
 * each fixed photo, merges into a scratch buffer and calls pm_deghost. The result gets optional CA
 * and noise reduction, metadata and a file name, and is stored in OutputPhoto.
 */
using System;
using System.Drawing;
using System.Threading;

using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;
using AldeFen;
using AldeFen.Processing.Settings;



namespace AldeFen.Processing {
	/// <summary>
	/// HDR Generator
	/// </summary>
	public class HdrGenerator : PhotoProcessor {
		public bool DoUnghost {
			// Any ghosting type other than None turns on the deghost branch of ProcessPhoto, which
			// also skips the plain merge block there.
			get { return GhostingType != EGhostingType.None; }
		}
		public bool GuessMultipleEV {
			// When true and ExifMissing reports Different, ProcessPhoto estimates exposures from
			// per-image medians with GuessEV instead of trusting deltaT as loaded.
			get { return guessMultiEV; }
			set { guessMultiEV = value; }
		}
		// singleton byte masque
		// masque[k] == (128 >> k)
		private byte[] Masque {
			get {
				// The table is built on the first read and kept in the masque field for later
				// reads.
				if (masque == null) {
					masque = new byte[8];

					masque[7] = 1;
					masque[6] = 2;
					masque[5] = 4;
					masque[4] = 8;
					masque[3] = 16;
					masque[2] = 32;
					masque[1] = 64;
					masque[0] = 128;
				}

				return masque;
			}
		}
		/// <summary>
		/// Whether the source images are 16 bits or 8 bits
		/// </summary>
		public bool Is16Bits {
			get {
				// Returns true as soon as any one input is 16 bits, so a mixed set counts as
				// 16-bit, while a null or empty input list gives false.
				bool is16 = false;

				if (InputPhotos != null && InputPhotos.Length > 0) {
					foreach (PhotoImage p in InputPhotos) {
						if (p.BitsPerSample == 16) is16 = true;
					}
				}

				return is16;
			}
		}

		public HdrSettings CurrentSettings { get { return settings as HdrSettings; } }

		/// <summary>
		/// noToneCurve is set only by SetCurve, when the Auto curve calculation returns 0.
		/// </summary>
		public bool UsedToneCurve { get { return !noToneCurve; } }


		public ECurveType CurveType { get { return (ECurveType)GetPropertyInt("CurveType"); } set { this["CurveType"] = (int)value; } }
		public int CurveTypeInt { get { return GetPropertyInt("CurveType"); } set { this["CurveType"] = value; } }

		public EGhostingType GhostingType { get { return (EGhostingType)GetPropertyInt("Ghosting"); } set { this["Ghosting"] = (int)value; } }
		/// <summary>
		/// The stored value may have been set as an int or a float, so the getter checks the boxed
		/// type before choosing the typed read.
		/// </summary>
		public float GhostingStrength { get { return this["GhostingStrength"] is int ? GetPropertyInt("GhostingStrength") : GetPropertyFloat("GhostingStrength"); } set { this["GhostingStrength"] = value; } }
		public int GhostingBasePhotoIndex { get { return GetPropertyInt("GhostingBasePhotoIndex"); } set { this["GhostingBasePhotoIndex"] = value; } }

		public int ColorTemperature { get { return GetPropertyInt("ColorTemperature"); } set { this["ColorTemperature"] = value; } }

		public override ENoiseReductionType ReduceNoise {
			// With no HdrSettings present, reads fall back to the base value and writes are
			// dropped; the same pattern holds for the next two overrides.
			get { return CurrentSettings != null ? CurrentSettings.ReduceNoise : base.ReduceNoise; }
			set {
				if (CurrentSettings != null) CurrentSettings.ReduceNoise = value;
			}
		}
		public override int NoiseReductionStrength {
			get { return CurrentSettings != null ? CurrentSettings.NoiseReductionStrength : base.NoiseReductionStrength; }
			set {
				if (CurrentSettings != null) CurrentSettings.NoiseReductionStrength = value;
			}
		}
		public override bool ReduceChromaticAberrations {
			get { return CurrentSettings != null ? CurrentSettings.ReduceChromaticAberrations : base.ReduceChromaticAberrations; }
			set {
				if (CurrentSettings != null) CurrentSettings.ReduceChromaticAberrations = value;
			}
		}


		#region Members

		/// <summary>
		/// Shared lock for the optional handshake in ProcessPhoto; another thread must pulse it or
		/// processing blocks forever.
		/// </summary>
		public object monitorSync = new object();

		bool noToneCurve;


		/// <summary>
		/// Exposure times
		/// </summary>
		float[] deltaT;
		/// <summary>
		/// Tone Curve
		/// </summary>
		float[] curve;
		public bool doSynchronize;
		private bool guessMultiEV;
		private byte[] masque;


		#endregion
		#region Construction

		/// <summary>
		/// settings is assigned before the indexer-backed properties are set. An index of -1 lets
		/// DetectAndRemove pick its base photo from the ranking of exposure times instead of a
		/// fixed photo.
		/// </summary>
		public HdrGenerator() {
			Name = "HdrGenerator";
			settings = new HdrSettings();
			GhostingBasePhotoIndex = -1;
			AlignImages = true;
			CurveType = ECurveType.FromImage;
			useGlobalBuffer = true;
			LoadThreaded = true;

		}

		#endregion

		#region Overridable Properties

		/// <summary>
		/// returns 0 (IMAGES_OK) if images are OK ; 1 (IMAGES_DIFFERENT) if all images have identical EV information ; 2 (IMAGES_EXIF_MISSING) if some EXIF data is missing
		/// </summary>
		/// <returns></returns>
		public EExposureInfo ExifMissing() {
			// Compares every pair (i, j>i) of inputs on EXIF fields 0, 1, 2, 3 and 5 and returns
			// at the first decision. A null buffer, or a later photo with all five fields zero,
			// gives ExifMissing. The first pair with all five fields equal gives Different, even
			// if other pairs differ. With three photos whose exposures are A, B and A, the pair
			// (0,2) matches and Different is returned. Ok needs every pair to differ.
			EExposureInfo ret = EExposureInfo.Ok;

			for (int i = 0; i < NbImages; i++) {
				int[] exif1 = InputPhotos[i].ExifBuffer;
				if (exif1 == null) return EExposureInfo.ExifMissing;
				for (int j = i + 1; j < NbImages; j++) {
					int[] exif2 = InputPhotos[j].ExifBuffer;
					if (exif2 == null) return EExposureInfo.ExifMissing;
					if (exif2[0] == 0 && exif2[1] == 0 && exif2[2] == 0 && exif2[3] == 0 && exif2[5] == 0) return EExposureInfo.ExifMissing;
					if (exif1[0] == exif2[0] && exif1[1] == exif2[1] && exif1[2] == exif2[2] && exif1[3] == exif2[3] && exif1[5] == exif2[5]) return EExposureInfo.Different;
				}
			}
			return ret;
		}

		private void SetDelta() {
			deltaT = GetDelta();
		}

		private void SetCurve() {
			// One entry per input level, for example 256 at 8 bits or 65536 at 16 bits, although
			// only curve[0] is written here.
			curve = new float[1 << bpsIn];

			if (CurveType == ECurveType.Auto) {
				// Needs deltaT from SetDelta and the loaded imagesBuffer, so it must run after
				// both.
				int actNbpsi = InteropWrapper.CalculateCurve(NbImages, w, h, bpsIn, spp, deltaT, imagesBuffer, curve);
				if (actNbpsi == 0) {
					noToneCurve = true;
					// A zero result marks the curve as unused and falls back to 2200, which the
					// next line scales to curve[0] = 2.2.
					actNbpsi = 2200;
				}
				curve[0] = actNbpsi / 1000f;
			} else if (CurveType == ECurveType.FromImage) {
				if (profileLen > 0 && profileBuffer != null) {
					float[] gamma = new float[1];
					int bpsOut = InteropWrapper.TrcFromProfile(profileBuffer, profileLen, gamma);

					if (bpsOut > 0) {
						// Only a value strictly between 0.99 and 2.9 is accepted. It then
						// overwrites the curve type with 1, and that value reaches pm_hdr_merge
						// through CurveTypeInt.
						if (gamma[0] > 0.99 && gamma[0] < 2.9) {
							curve[0] = gamma[0];
							CurveTypeInt = 1;
						}
					}
				}
			}
		}

		protected override void LoadImageBuffer(int imageIndex) {
			PhotoImage img = InputPhotos[imageIndex];

			if (img.IsRaw) {
				// Info entries 4 to 8 are zeroed, and color space and temperature are applied
				// before GetRawBuffer, so the decode uses this generator's settings.
				img.Info.InfoBuffer[4] = img.Info.InfoBuffer[5] = img.Info.InfoBuffer[6] = img.Info.InfoBuffer[7] = img.Info.InfoBuffer[8] = 0;
				img.OutputColorSpace = OutputColorSpace;
				img.ColorTemperature = ColorTemperature;
				img.ImageBuffer = img.GetRawBuffer(loadAsBatch);

				// Only 90 and 270 degree orientations are undone here; the matching rotation of
				// the final HDR depends on FlipRawsOnLoad in ProcessPhoto.
				if (img.Flip == EOrientation.Rotate270CW || img.Flip == EOrientation.Rotate90CW) img.UnFlip(img.Flip == EOrientation.Rotate270CW ? 270 : 90);

				bytesUnAligned = false;	// handled by lib raw
			}
			else {
				base.LoadImageBuffer(imageIndex);

				// Among non-raw formats, only JPEG inputs are unflipped after the base load.
				if (img.ImageFormat == EImageFormatType.Jpeg && (img.Flip == EOrientation.Rotate270CW || img.Flip == EOrientation.Rotate90CW))
					img.UnFlip(img.Flip == EOrientation.Rotate270CW ? 270 : 90);
			}

		}

		/// <summary>
		/// Method that is invoked on the main thread (that has called Process) before Load is invoked (valid only and only if <see cref="LoadThreaded"/> is set to true.
		/// </summary>
		protected override void PreLoading() {
			base.PreLoading();
			// Running on the calling thread before loading makes profileBuffer available to
			// SetCurve and to the output's IccProfile.
			SetProfile();
		}

		private void SetProfile() {
			// Only raw sets get a profile here; otherwise profileBuffer stays whatever the base
			// class loaded.
			if (HasRaws) {
				byte[] profile = QuarevelLib.GetColorProfileBuffer(OutputColorSpace);
				if (profile != null && profile.Length > 0) {
					profileBuffer = profile;
					profileLen = profile.Length;
				}
			}
		}

		protected override void InitProcess() {
			base.InitProcess();
		}

		protected int ReduceCASteps { get { return (CurrentSettings.ReduceChromaticAberrations ? QuarevelConstants.ImageRemoveCATime : 0); } }
		protected int GenerateHDRSteps { get { return QuarevelConstants.ImageGenerateHDRTime; } }
		protected int DenoiseMergedImageSteps {
			get { return ReduceNoise == ENoiseReductionType.ReduceChromaticNoiseSmart ? QuarevelConstants.DenoiseMergedImageTime : 0; }
		}

		/// <summary>
		/// The total adds the HDR step count, plus the CA and noise steps only when those options
		/// are on.
		/// </summary>
		protected override int NumSteps { get { return base.NumSteps + ReduceCASteps + GenerateHDRSteps + DenoiseMergedImageSteps; } }

		void RemoveImagesBuffer(PBuffer resImage) {
			// Does nothing unless DisposeBufferOnDisk is set. The full source length is captured
			// before the buffer is written to disk, because the later reallocation test compares
			// against it.
			if (DisposeBufferOnDisk) {
				long oldFullLength = imagesBuffer.FullLength;
				WriteBigBufferToDisk();

				// The preview is capped at 3000 pixels wide while keeping the aspect ratio; a
				// 6000x4000 image gives 3000x2000.
				if (3000 >= w) lowResSize = new Size(w, h);
				else lowResSize = new Size(3000, (int)(3000f * h / w));
				lowResImagesBuffer = GetPreviewBigBuffer(lowResSize, false);

				// The deghost path passes null, so the images buffer is kept there for pm_deghost
				// and only the disk copy and preview are made.
				if (resImage != null) {
					DisposeImagesBuffer(true);
					if (oldFullLength > resImage.FullLength) {
						resImage.Reallocate();
					}
					lowResImagesBuffer.Reallocate();
				}
			}
		}


		
		/// <summary>
		/// Generate an HDR image from a group of low dynamic range (LDR) photos. If ghosting is enabled, photos are first compared and any movement is detected and used to adjust the final output.
		/// </summary>
		protected override void ProcessPhoto () {
			progress = base.NumSteps;
			// Exposure times are set first because SetCurve and all merge calls read deltaT.
			SetDelta();

			MiscUtils.TraceMsg("({0}) Setting delta", Name);
			MiscUtils.TraceMsg("({0}) Setting curve", Name);
			SetCurve();
			float[] minMaxMean = new float[3];
			progress = 0;
			ProgressMeter.SetProgress (LocalText.TextTxtCombiHdr, progress, NumSteps);
			float[] param = new float[20];
			param[(int)EParamFloat.SurExp] = 0;
			bool doHdrMergeOnly = true;
			EExposureInfo imageStatus = ExifMissing();
			int status = 0;
			if (GuessMultipleEV && imageStatus == EExposureInfo.Different) {
				int[] medians = new int[NbImages];
				// status is overwritten by the next call; only the medians feed GuessEV, which
				// then updates deltaT.
				status = InteropPM.ImageMedian(NbImages, w, h, w * spp, spp, bpsIn, imagesBuffer, medians);
				status = InteropPM.GuessEV(0, NbImages, 0, medians, deltaT);
			}
			GhostMask = null;
			int[] rks = new int[NbImages];
			int Wd, Hg; long lenPyram; int tmp; int level; int x, Lg, Wg;

			// Sums the pixel counts of a pyramid whose levels halve each side, rounding up. For
			// 4000x3000, the smaller side of 3000 gives floor(log2 3000) = 11, minus 1, so 10
			// halvings are added to 12,000,000.
			Wd = w; Hg = h;
			lenPyram = (long)Wd * Hg;
			tmp = Hg; if (Hg > Wd) tmp = Wd;
			tmp = (int)(float)(Math.Log(tmp) / Math.Log(2));
			tmp--;
			level = tmp;
			x = 0;
			Wg = Wd;
			Lg = Hg;
			for (x = 0; x < level; x++) {
				Wg = (Wg >> 1) + Wg % 2;
				Lg = (Lg >> 1) + Lg % 2;
				lenPyram += (long)Wg * Lg;
			}

			long pyramLen = (long)w * h * 4;
			// The default holds 4 bytes per pixel; preview deghosting instead sizes resImage from
			// GetPyramLen times spp times 4.
			if (DoUnghost && IsPreview) pyramLen = InteropWrapper.GetPyramLen(w, h) * spp * 4L;


			PBuffer resImage = null;
			try {
				try {
					// ForceAllocation makes an out-of-memory error happen here, where the message
					// can add hints about photo count, 16-bit TIFF or PSD, and raw inputs.
					resImage = MemoryManager.AllocMem(pyramLen, false);
					resImage.ForceAllocation();
				} catch(OutOfMemoryException oome) {
					string msg = LocalText.TextMsgOutOfMemory;
					if (NbImages > 3) msg += "\n\n" + String.Format(LocalText.TextMsgOutOfMemoryTooManyPhotos, NbImages);
					if (InputPhoto.BitsPerSample == 16 && (InputPhoto.ImageFormat == EImageFormatType.Tiff || InputPhoto.ImageFormat == EImageFormatType.Photoshop))
						msg += "\n\n" + string.Format(LocalText.TextMsgOutOfMemory16bitDepth, InputPhoto.ImageFormat == EImageFormatType.Photoshop ? "PSD" : "TIFF");
					else if (InputPhoto.ImageFormat == EImageFormatType.Raw) msg += "\n\n" + LocalText.TextMsgOutOfMemoryRawPhotos;
					throw new OutOfMemoryException(msg, oome);
				}
				if (DoUnghost) {
					MiscUtils.TraceMsg("Ghosting of type {0} has been requested", GhostingType);

					int cntExpo = 0, rk, m;
					int ghostedRect = 0;

					int photoIdx = 0;

					indexFixedExpo = new int[NbImages];
					for (rk = 0; rk < NbImages; rk++) indexFixedExpo[rk] = -1;

					// sizePhoto is the sample count of one image, size divided by bytes per
					// sample; at 16 bits, size w*h*spp*2 gives w*h*spp.
					long totLen = 0, kLen = 0, sizePhoto = size / (bpsIn >> 3);

					if (doSynchronize) {
						// Pulse wakes a thread waiting on monitorSync, then Wait releases the lock
						// and blocks until that thread pulses back.
						Monitor.Enter(monitorSync);

						Monitor.Pulse(monitorSync);
						Monitor.Wait(monitorSync, Timeout.Infinite);
						Monitor.Exit(monitorSync);
					}
					// Returning here still runs the outer finally, which disposes resImage, and
					// OutputPhoto is not set.
					if (Cancelled) {
						Dispose();
						return;
					}
					if (GhostingType == EGhostingType.DetectAndRemove) {
						ProgressMeter.SetProgress(LocalText.TextHdrProcessingDetectGhosts, progress, NumSteps);
						try {
							// One mask bit per pixel, rounded up to whole bytes; 4000x3000 needs
							// 1,500,000 bytes.
							GhostMask = MemoryManager.AllocMem((long)Math.Ceiling((long)w * h / 8.0), false);
							GhostMask.ForceAllocation();
							param[(int)EParamFloat.MaskSigmaRatio] = GhostingStrength;
							status = InteropPM.pm_ghost_detect(param, NbImages, w, h, spp, bpsIn, 0, -1.0f, deltaT, imagesBuffer, ghostMask );
						} catch(OutOfMemoryException oom) {
							throw new OutOfMemoryException(LocalText.TextMsgOutOfMemoryDeghosting, oom);
						}
						// The strength is passed to detection only and is reset to 0 so that the
						// later pm_deghost call gets 0 in this slot.
						param[(int)EParamFloat.MaskSigmaRatio] = 0;
						cntExpo = 1;
						if (GhostingBasePhotoIndex >= 0) indexFixedExpo[0] = GhostingBasePhotoIndex;
						else {
							// Ranking works on a copy so that deltaT keeps its order for the
							// merge, and the entry at rks[NbImages / 2] becomes the base photo.
							float[] tmpDeltaT = new float[deltaT.Length];
							for (rk = 0; rk < deltaT.Length; rk++) tmpDeltaT[rk] = deltaT[rk];
							InteropPM.fClassementCroissant(NbImages, tmpDeltaT, rks);
							indexFixedExpo[0] = rks[NbImages / 2];
						}
						ProgressMeter.SetProgress (LocalText.TextTxtCombiHdr, progress, NumSteps);
					} else if (GhostingType == EGhostingType.RemoveDetected) {
						// Each ghosted rectangle needs a matching photo index at the same
						// position.
						if (coordGhostedRects.Length != photoAssignedGhostedRects.Length) throw new QuarevelException("Ghosting coordinates and images arrays length does not match");

						// Collects the distinct photo indices in first-seen order. Assignments 2,
						// 0, 2 give indexFixedExpo = {2, 0, -1, ...} and cntExpo = 2.
						for (ghostedRect = 0; ghostedRect < coordGhostedRects.Length; ghostedRect++) {
							photoIdx = photoAssignedGhostedRects[ghostedRect];
							if (cntExpo == 0) {
								indexFixedExpo[0] = photoIdx;
								cntExpo++;
							} else {
								//test if not in the list
								for (m = 0; m < NbImages; m++) if (photoIdx == indexFixedExpo[m]) break;

								if (m == NbImages) {
									indexFixedExpo[cntExpo] = photoIdx;
									cntExpo++;
								}
							}
						}

						totLen = (int)Math.Ceiling((long)w * h / 8.0) * cntExpo;
						// One cleared bit plane per distinct photo, so OR-merging starts from an
						// empty mask.
						GhostMask = totLen > 0 ? MemoryManager.AllocMem((long)Math.Ceiling((long)w * h / 8.0) * cntExpo, false) : null;
						if (GhostMask != null) GhostMask.Clear ();
						for (ghostedRect = 0; ghostedRect < coordGhostedRects.Length; ghostedRect++) {
							byte[] aGhostedRect = coordGhostedRects[ghostedRect];
							photoIdx = photoAssignedGhostedRects[ghostedRect];

							// m is the plane of this rectangle's photo; its byte offset is
							// m*w*h/8, so plane 1 of a 4000x3000 image starts at byte 1,500,000.
							for (m = 0; m < cntExpo; m++) if (photoIdx == indexFixedExpo[m]) break;
							long curMask = 0, imgMask = (long)m * w * h;

							MiscUtils.TraceMsg(
								"About to fill curMask #{0}({1}) of length {2} and size: {3}x{4}",
								ghostedRect, m, aGhostedRect.Length, w, h
							);
							InteropPM.mergeBlocksWithOr(h * w >> 3, aGhostedRect, curMask, ghostMask, imgMask >> 3);
						}
					} else {
						// For any other ghosting type, neither merge block below runs.
						doHdrMergeOnly = false;
					}
					if (doHdrMergeOnly) {
						MiscUtils.TraceMsg("Blending an HDR image...");
						// deltaT is reloaded here, so any values set by GuessEV are replaced
						// before this merge.
						deltaT = GetDelta();
						// Holds cntExpo 8-bit photo slots ahead of a w*h*4-byte area, and
						// pm_hdr_merge writes its result at offset cntExpo*sizePhoto after the
						// slots.
						PBuffer imagesBufferFull = MemoryManager.AllocMem(cntExpo * sizePhoto * (bpsIn >> 3) + (long)w * h * 4);
						try {
							try {
								imagesBufferFull.ForceAllocation();
							} catch(OutOfMemoryException oom) {
								throw new OutOfMemoryException(LocalText.TextMsgOutOfMemoryDeghosting, oom);
							}
							float[] unghostedPixRatios = new float[1 << bpsIn];
							MiscUtils.TraceMsg(
								"About to call pm_hdr_merge for blending: k={0}, w={1}, h={2}, spp={3}, bps={4}",
								NbImages, w, h, spp, bpsIn
							);
							status = InteropPM.pm_hdr_merge(HandleCallBack, CurveTypeInt, NbImages, w, h, spp, bpsIn, 0, curve, -1.0f, deltaT, imagesBuffer, minMaxMean, imagesBufferFull, cntExpo * sizePhoto);
							MiscUtils.TraceMsg("pm_hdr_merge returned: {0}", status);
							if (status < 0) throw new QuarevelException(String.Format("Error while merging to HDR: {0}", status));
							unghostedPixRatios = null;
							GC.Collect();

							float[] tmpDeltaT = new float[deltaT.Length];
							for (rk = 0; rk < deltaT.Length; rk++) tmpDeltaT[rk] = deltaT[rk];
							InteropPM.fClassementCroissant(NbImages, tmpDeltaT, rks);

							float[] normExpos = new float[NbImages];
							kLen = 0L;
							// Copies each fixed photo into its slot, and 16-bit data is narrowed
							// to 8 bits. kLen advances by sizePhoto, the 8-bit size of one image.
							for (m = 0; m < cntExpo; m++) {
								switch (bpsIn) {
								case 8:
									InteropPM.CopyMem(imagesBuffer, indexFixedExpo[m] * sizePhoto, sizePhoto, imagesBufferFull, kLen);
									break;
								case 16:
									long offsetExp = indexFixedExpo[m] * sizePhoto * (16 / 8);

									int bpl = w * spp * (16 / 8);
									InteropPM.from16to8copy(w, h, spp, bpl, imagesBuffer, offsetExp, imagesBufferFull, kLen);
									break;
								}
								kLen += sizePhoto;
								normExpos[m] = tmpDeltaT[indexFixedExpo[m]];
								MiscUtils.TraceMsg(
									"{3}x{4} cntExpo: {5}    nbImages: {6}    spp: {7}    bpsIn: {8} indexFixedExpo: {0}     exposureTimes:  {1:F2}     normalized:  {2:F2}",
									indexFixedExpo[m], tmpDeltaT[indexFixedExpo[m]], normExpos[m], w, h, cntExpo, NbImages, spp, bpsIn
								);
							}
							// Applied only when the scaling factor is positive and not 1, with
							// each image at offset size*m.
							if (rawColorScalingNoHL > 0 && rawColorScalingNoHL != 1) {
								long len = size;
								for (m = 0; m < NbImages; m++) {
									status = InteropWrapper.EnhanceRawConvertedImage(w, h, bpsIn, rawColorScalingNoHL, imagesBuffer, len * m);
								}
							}

							RemoveImagesBuffer(null);
							MiscUtils.TraceMsg(
								"About to call pm_deghost: cntExpo={0}(+1) w={1}, h={2}, lenPyram={3}\nindexFixedExpo={4}\nnormExpos={5}\nminMaxMean={6}",
								cntExpo, w, h, lenPyram, MiscUtils.DumpArray(indexFixedExpo), MiscUtils.DumpArray(normExpos), MiscUtils.DumpArray(minMaxMean)
							);
							InteropPMStructs.optim_param_struct pm_param = new InteropPMStructs.optim_param_struct();
							pm_param.nbProc = RegistryAccess.NumberOfProcessorsToUse;
							if (pm_param.nbProc > RegistryAccess.NumberOfProcessors) pm_param.nbProc = RegistryAccess.NumberOfProcessors;
							pm_param.readFromDisk = 0;
							pm_param.methodType = 0;
							pm_param.sourceFile = pm_param.tempFile0 = pm_param.tempFile1 = pm_param.tempFile2 = pm_param.tempFile3 = pm_param.tempFile4 = pm_param.tempFile5 = null;
							// The merged image is passed as an extra input after the fixed photos,
							// hence cntExpo + 1. The output goes to resImage in preview and to
							// imagesBuffer otherwise.
							status = InteropPM.pm_deghost(pm_param, HandleCallBack, param,
							  cntExpo + 1, w, h, 0, 0,
							  3,
							  32, 32, 16, 32,
							  lenPyram, 0, 0, normExpos,
							  imagesBufferFull,
							  indexFixedExpo,
							  ghostMask,
							  minMaxMean,
							  IsPreview ? resImage : imagesBuffer
							);
							if (!IsPreview) {
								// Outside preview, the result is copied from imagesBuffer into
								// resImage, and the source buffer is released.
								InteropPM.CopyMem (imagesBuffer, 0, pyramLen, resImage, 0);
								imagesBuffer.Dispose ();
								imagesBuffer = null;
							}
							MiscUtils.TraceMsg("pm_deghost returned: {0}", status);
							if (status == (int)EReturnCode.OutOfMemory) throw new OutOfMemoryHdrGenerationDeghost();
							if (status < 0) throw new ProcessException(status);
						} finally {
							if (imagesBufferFull != null) imagesBufferFull.Dispose();
						}
						// On 32-bit platforms the result and preview buffers are reallocated after
						// the scratch buffer is freed.
						if (!RegistryAccess.IsPlatform64Bits) {
							if (resImage != null) resImage.Reallocate();
							if (lowResImagesBuffer != null) lowResImagesBuffer.Reallocate();
						}
					}
				}
				if(!DoUnghost) {
					MiscUtils.TraceMsg("({0}) About to merge to HDR", Name);
					float[] unghostedPixRatios = new float[1 << bpsIn];
					try {
						// Merges all inputs straight into resImage at offset 0 and fills
						// minMaxMean with min, max and mean.
						status = InteropPM.pm_hdr_merge(HandleCallBack, CurveTypeInt, NbImages, w, h, spp, bpsIn, 0, curve, -1.0f, deltaT, imagesBuffer, minMaxMean, resImage, 0);
					} catch(OutOfMemoryException oome) {
						string msg = LocalText.TextMsgOutOfMemory;
						if (NbImages > 3) msg += "\n\n" + String.Format(LocalText.TextMsgOutOfMemoryTooManyPhotos, NbImages);
						if (InputPhoto.BitsPerSample == 16 && (InputPhoto.ImageFormat == EImageFormatType.Tiff || InputPhoto.ImageFormat == EImageFormatType.Photoshop))
							msg += "\n\n" + string.Format(LocalText.TextMsgOutOfMemory16bitDepth, InputPhoto.ImageFormat == EImageFormatType.Photoshop ? "PSD" : "TIFF");
						else if (InputPhoto.ImageFormat == EImageFormatType.Raw) msg += "\n\n" + LocalText.TextMsgOutOfMemoryRawPhotos;
						throw new OutOfMemoryException(msg, oome);
					}
					ProgressMeter.SetProgress(1, 1);
					unghostedPixRatios = null;
					GC.Collect();
					if (status < 0) throw new QuarevelException(String.Format("Error while merging to HDR: {0}", status));
					if (rawColorScalingNoHL > 0 && rawColorScalingNoHL != 1) {
						long len = size;
						for (int m = 0; m < NbImages; m++) {
							status = InteropWrapper.EnhanceRawConvertedImage(w, h, bpsIn, rawColorScalingNoHL, imagesBuffer, len * m);
						}
					}

					// Passing resImage lets the source buffers be dropped and resImage be
					// reallocated when the old buffer was larger.
					RemoveImagesBuffer(resImage);
				}


				MiscUtils.TraceMsg("({0}) Creating results HDR image", Name);
				PhotoImage output = new PhotoImage(w, h, 3, 32, EImageFormatType.Quarevel, EPhotoImageType.Hdr);
				output.PixelDimensions = minMaxMean;
				// resImage is disposed in the finally block below, so output holds the reference
				// from GetNewRef instead.
				output.ImageBuffer = PBuffer.GetNewRef(resImage);
				// Raws not flipped during loading are rotated here and their size is swapped;
				// 4000x3000 becomes 3000x4000.
				if (!FlipRawsOnLoad && InputPhoto.IsRaw && (InputPhoto.Flip == EOrientation.Rotate270CW || InputPhoto.Flip == EOrientation.Rotate90CW)) {
					output.ImageBuffer = InteropWrapper.GetRotatedHdr(output, InputPhoto.Flip == EOrientation.Rotate270CW ? 270 : 90);
					output.Size = new Size (output.Height, output.Width);
				}

				#region Post processing
				if (ReduceChromaticAberrations) {
					MiscUtils.TraceMsg("({0}) Removing CA", Name);
					// Each post step resets progress to 0 and reports against its own step count,
					// not NumSteps.
					progress = 0;
					ProgressMeter.SetProgress (LocalText.TextTxtReduceCA, progress, ReduceCASteps);
					output.ReduceCA(32);
					progress += ReduceCASteps;
					ProgressMeter.SetProgress(LocalText.TextTxtReduceCA, progress, ReduceCASteps);
				}
				if (ReduceNoise == ENoiseReductionType.ReduceChromaticNoiseSmart) {
					MiscUtils.TraceMsg("({0}) Reducing noise", Name);
					progress = 0;
					ProgressMeter.SetProgress (LocalText.TextTxtReduceNoise, progress, DenoiseMergedImageSteps);
					output.ReduceNoise1(RegistryAccess.CombinationSettings.GetNoiseReductionStrength("GenerateHDR"));
					progress += DenoiseMergedImageSteps;
					ProgressMeter.SetProgress(LocalText.TextTxtReduceNoise, progress, DenoiseMergedImageSteps);
				}
				#endregion

				MiscUtils.TraceMsg("({0}) Finalizing HDR image", Name);
				output.PixelMin = minMaxMean[0];
				output.PixelMax = minMaxMean[1];
				output.PixelAverage = minMaxMean[2];
				output.SetHdrPixelDimensions();
				output.SetHdrHistogram();
				output.BitsPerSample = 32;
				output.DPI = dpi;
				output.Orientation = orientation;
				output.ExifBuffer = exifBuffer;
				output.GpsBuffer = gpsBuffer;
				output.IccProfile = profileBuffer;
				output.ProfileLen = profileLen;
				output.IptcBuffer = iptcBuffer;
				output.XmpData = xmpDataBuffer;
				output.LensInfo = lensInfo;
				output.IptcLen = iptcLen;
				output.KeywordAdded = 0;


				string s = GetSetOutputFileName ();
				// The generated name goes in the folder of fileName; with a null name, output
				// keeps its default file name.
				if (s != null) output.FileName = FileUtils.GetFilePath(fileName, true) + s;
				MiscUtils.TraceMsg("({0}) Photo '{1}' created", Name, output.FileName);
				OutputPhoto = output;

				MiscUtils.TraceMsg("({0}) Done processing photo", Name);
			} catch (System.OutOfMemoryException oome) {
				MiscUtils.TraceMsg("({0}) Done processing photo", Name);
				// Memory errors are passed on to the caller. The next handler traces other
				// exceptions and passes them on too.
				throw oome;
			} catch (Exception ex) {
				MiscUtils.TraceMsg("({0}) Done processing photo", Name);
				throw;
			} finally {
				if (resImage != null) resImage.Dispose();
			}
		}


		#endregion

	}
}

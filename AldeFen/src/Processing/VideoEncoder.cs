/*
 * Holds the settings for encoding a list of image files into a video: frame size, frames per
 * second, output file name and a compression flag, each exposed as a property. The input files
 * become PhotoImage objects in InputPhotos.
 */
using System;
using System.Drawing;
using GarroLio.Exceptions;
using Quarevel.Utils;
using AldeFen;

namespace AldeFen.Processing
{
	public class VideoEncoder : PhotoProcessor
	{
		#region Member Attributes
		private Size encSize;
		private double fps;
		
		private string videoFilename;
		private bool compress;
		#endregion

		#region Constructors
		public VideoEncoder() : base()
		{
			// Sets two inherited flags; this body runs before the body of the chained constructor
			// below.
			isIntegre = true;
			doLoadImages = false;
		}
		
		/// <summary>
		/// Runs the parameterless constructor first, then stores the encoding settings and wraps
		/// each file name in a PhotoImage.
		/// </summary>
		public VideoEncoder(string[] inputFileNames, Size encSize, double fps, string videoFilename)
			: this()
		{
			this.videoFilename = videoFilename;
			this.fps = fps;
			this.encSize = encSize;

			SetInputImages(inputFileNames);
		}
		#endregion
		
		#region Public Methods
		public void SetInputImages(string[] inputFileNames)
		{
			// Replaces InputPhotos as a whole with one PhotoImage per name, in the given order; an
			// empty array leaves no inputs.
			PhotoImage[] iPhs = new PhotoImage[inputFileNames.Length];
			for (int i = 0; i < inputFileNames.Length; i++)
				iPhs[i] = new PhotoImage(inputFileNames[i], false);
			InputPhotos = iPhs;
		}
		#endregion

		#region Public Properties
		public Size OutputMovieSize
		{
			get { return this.encSize; }
			set { this.encSize = value; }
		}

		public double FramesPerSecond
		{
			get { return this.fps; }
			set { this.fps = value; }
		}

		public String OutputFileName
		{
			get { return this.videoFilename; }
			set { this.videoFilename = value; }
		}

		/// <summary>
		/// No constructor sets compress, so it starts false.
		/// </summary>
		public bool CompressStream
		{
			get { return this.compress; }
			set { this.compress = value; }
		}
		#endregion
		
		#region Protected Methods
		protected override void ProcessPhoto()
		{
		}
		#endregion
    }
}

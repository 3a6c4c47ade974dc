/*
 * Shows a scaled preview of an image file together with its pixel depth and resolution, and has a
 * checkbox that either hides the preview or reloads it. LoadImage opens the file as a PhotoImage
 * and takes its thumbnail. For raw and PNG images turned 90 or 270 degrees it rotates that
 * thumbnail, then puts the bitmap into the picture box, sized from PreviewWidth and PreviewHeight.
 * SetLabels then fills the two labels from the image info. The name of the last file that opened
 * is kept so that checking the box again can reload it. Any failure is traced and leaves the
 * picture box hidden.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;

using AldeFen;
using GarroLio.Exceptions;
using Quarevel.Utils;

namespace Quarevel.Controls
{
	public class ImagePreviewUserControl : UserControl
	{
		private PictureBox imgPreview;
		private CheckBox chkShowPreview;
		private Label lblResolution;
		private Label lblPixelDepth;
		private System.ComponentModel.Container components;

		/// <summary>
		/// Set only when a file opens successfully. ShowPreviewCheckedChanged passes it back to
		/// LoadImage, and while it is null that reload just hides the preview.
		/// </summary>
		private string lastImageName;
		/// <summary>
		/// Format templates captured from the labels' initial resource texts. SetLabels fills {0}
		/// with bits per pixel, or {0} and {1} with width and height.
		/// </summary>
		private string textPixelDepth;
		private string textResolution;

		public int PreviewWidth
		{ 
			get { return this.previewWidth;}
			set { this.previewWidth =value;}
		}
		public int PreviewHeight
		{
			get { return this.previewHeight;}
			set { this.previewHeight =value;}
		}

		public bool ShowPreview
		{
			get { return this.chkShowPreview.Checked;}
			set { this.chkShowPreview.Checked =value;}
		}

		/// <summary>
		/// LoadImage reads these when sizing the picture box, so changing PreviewWidth or
		/// PreviewHeight affects only images loaded afterwards.
		/// </summary>
		private int previewWidth=GarroLio.QuarevelConstants.DefaultPreviewWidth;
		private int previewHeight=GarroLio.QuarevelConstants.DefaultPreviewHeight;

		public ImagePreviewUserControl() 
		{
            MiscUtils.TraceMsg(">> In ImagePreviewUserControl");

			// This call is required by the Windows.Forms Designer.
			this.InitializeComponent();
			GraphicsUtils.ScaleInnerControls(this,true,false);

			// Get the texts from the resources
			this.textPixelDepth = this.lblPixelDepth.Text;
			this.textResolution = this.lblResolution.Text;

			this.lblPixelDepth.Visible = false;
			this.lblResolution.Visible = false;
			this.chkShowPreview.Checked = true;
			// The box starts checked but hidden, so previews show unless ShowPreview is set to
			// false.
			this.chkShowPreview.Visible = false;

			this.imgPreview.Visible = this.chkShowPreview.Checked;

		}

		//For batch processing
		public ImagePreviewUserControl(bool isBatch)
			: this()
		{
			// Fits the control to the preview box with an equal margin on both sides. With X = 24
			// and width 120 the control is 168 wide.
			if(isBatch)
				this.Width = this.imgPreview.Width + this.imgPreview.Location.X*2;
		}

		/// <summary>
		/// A null or unopenable fileName only hides the picture box. The labels and lastImageName
		/// keep their earlier values.
		/// </summary>
		public void LoadImage(string fileName)
		{ 
            MiscUtils.TraceMsg(">> In LoadImage fileName={0}", (fileName == null) ? "null" : fileName);

            PhotoImage img = null;
			if (fileName != null)
				try
				{
					MiscUtils.TraceMsg(">> Creating image");
					img = new PhotoImage(fileName, false);
					MiscUtils.TraceMsg(">> Image created");
				}
				catch(GarroLio.Exceptions.CantOpenImageException e)
				{
					MiscUtils.TraceMsg(">> Failed to LoadImage: {0}", e.Message);
				}
				catch(Exception e)
				{
					MiscUtils.TraceMsg(">> Failed to LoadImage: {0}", e.Message);
				}

			if (img != null)
			{
                PhotoImage thumbnail = null;
				try
				{
					MiscUtils.TraceMsg(">> Getting ThumbnailImage in LoadImage");
					// The previous preview bitmap is disposed here. The new one is assigned
					// further down, once the thumbnail has been built.
					if (this.imgPreview.Image != null)
						this.imgPreview.Image.Dispose();

					lastImageName = img.FileName;

					MiscUtils.TraceMsg(">> img.FileName={0}", img.FileName);
                    thumbnail = img.GetThumbnailImage();
                    if (thumbnail != null)
                    {
                        MiscUtils.TraceMsg(">> Thumbnail is ok");

                        // Only raw and PNG images have their thumbnail rotated here, and only for
                        // the 90 and 270 degree orientations. The width and height are swapped, so
                        // a 160x120 thumbnail becomes 120x160. If GetRotatedLdr returns null, the
                        // unrotated thumbnail is kept.
                        if (img.IsRaw || img.ImageFormat == GarroLio.EImageFormatType.ePNG)
                        {

                            if (img.Flip == GarroLio.EOrientation.Rotate270CW || img.Flip == GarroLio.EOrientation.Rotate90CW)
                            {
                                int rotation = 90;
                                if (img.Flip == GarroLio.EOrientation.Rotate270CW)
                                    rotation = 270;
                                GarroLio.PBuffer pBuffer = InteropWrapper.GetRotatedLdr(thumbnail, rotation);
                                if (pBuffer != null)
                                {
                                    int tmp = thumbnail.Width;
                                    thumbnail.Width = thumbnail.Height;
                                    thumbnail.Height = tmp;

                                    thumbnail.ImageBuffer = pBuffer;
                                }

                            }
                        }

                        this.imgPreview.SizeMode = PictureBoxSizeMode.StretchImage;
                        // The box is sized by GetPreviewSize from the preview limits, and
                        // StretchImage scales the bitmap to fill that box.
                        this.imgPreview.Size = thumbnail.GetPreviewSize(PreviewWidth, PreviewHeight);
                        this.imgPreview.Image = thumbnail.GetAsBitmap();
                        // Visibility follows the checkbox, so loading while it is unchecked
                        // prepares the image but keeps it hidden.
                        this.imgPreview.Visible = this.chkShowPreview.Checked;
                        MiscUtils.TraceMsg(">> this.imgPreview.Image={0}", (imgPreview == null) ? "null" : "not null");
                    }
					else
					{
						this.imgPreview.Visible = false;
                        MiscUtils.TraceMsg(">> Thumbnail is null");

					}



                    // The labels are updated from the image info even when no thumbnail could be
                    // made.
                    this.SetLabels(img.Info);
					MiscUtils.TraceMsg(">> Got ThumbnailImage in LoadImage");
				}
				catch (System.SystemException e)
				{
					this.imgPreview.Visible = false;
                    MiscUtils.TraceMsg(">> Failed to get thumbnail from : {0}", e.Message);
				}

				catch (Exception e)
				{
					this.imgPreview.Visible = false;
                    MiscUtils.TraceMsg(">> Failed to get thumbnail from : {0}", e.Message);
				}
                finally
                {
                    // Both the thumbnail and the source image are disposed on every path, after
                    // the bitmap has been taken from the thumbnail for the picture box.
                    if (thumbnail != null)
                        thumbnail.Dispose();

                    if (img != null)
                        img.Dispose();

                }
			}
			else 
			{
				this.imgPreview.Visible = false;
			}

            MiscUtils.TraceMsg(">> Exitting LoadImage fileName={0}", (fileName == null) ? "null" : fileName);

		}

		private void SetLabels(ImageInfo info)
		{
            MiscUtils.TraceMsg(">> In SetLabels");

			if (info != null)
			{
                MiscUtils.TraceMsg(">> info.bps={0} info.spp={1} info.w={2} info.h={3}", info.BitsPerSample, info.SamplesPerPixel, info.Width, info.Height);

				// Bits per pixel is bits per sample times samples per pixel, for example 8 × 3 =
				// 24.
				this.lblPixelDepth.Text = string.Format(this.textPixelDepth, (info.BitsPerSample * info.SamplesPerPixel));
				this.lblResolution.Text = string.Format(this.textResolution, info.Width, info.Height);

				this.lblPixelDepth.Visible = true;
				this.lblResolution.Visible = true;
			}
			else
			{
				this.lblPixelDepth.Visible = false;
				this.lblResolution.Visible = false;
			}

            MiscUtils.TraceMsg(">> Exitting SetLabels");

		}


		#region Disposing and constructing
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}

			// The preview bitmap is disposed whether or not disposing is true, while the designer
			// components are disposed only when it is.
			if (this.imgPreview.Image != null) 
				this.imgPreview.Image.Dispose();

			base.Dispose( disposing );
		}

		#region Code generated by the Windows Forms Designer
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new ComponentResourceManager(typeof(ImagePreviewUserControl));
            this.imgPreview = new PictureBox();
			this.chkShowPreview = new CheckBox();
			this.lblResolution = new Label();
			this.lblPixelDepth = new Label();
			((System.ComponentModel.ISupportInitialize)(this.imgPreview)).BeginInit();
			this.SuspendLayout();
			// 
			// imgPreview
			// 
            this.imgPreview.BackColor = Color.Transparent;
            resources.ApplyResources(this.imgPreview, "imgPreview");
            this.imgPreview.Name = "imgPreview";
            this.imgPreview.TabStop = false;
			// 
			// chkShowPreview
			// 
			resources.ApplyResources(this.chkShowPreview, "chkShowPreview");
			this.chkShowPreview.Name = "chkShowPreview";
			this.chkShowPreview.CheckedChanged += new System.EventHandler(this.ShowPreviewCheckedChanged);
			// 
			// lblResolution
			// 
			resources.ApplyResources(this.lblResolution, "lblResolution");
			this.lblResolution.Name = "lblResolution";
			// 
			// lblPixelDepth
			// 
			resources.ApplyResources(this.lblPixelDepth, "lblPixelDepth");
			this.lblPixelDepth.Name = "lblPixelDepth";
			// 
			// ImagePreviewUserControl
			// 
			this.BackColor = Color.Transparent;
			this.Controls.Add(this.lblPixelDepth);
			this.Controls.Add(this.lblResolution);
			this.Controls.Add(this.chkShowPreview);
			this.Controls.Add(this.imgPreview);
			this.Name = "ImagePreviewUserControl";
			resources.ApplyResources(this, "$this");
			((System.ComponentModel.ISupportInitialize)(this.imgPreview)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private void ShowPreviewCheckedChanged(object sender, EventArgs e)
		{
			// Checking the box reloads the last file from disk rather than showing the old bitmap
			// again. Unchecking only hides the picture box.
			if(this.chkShowPreview.Checked)
			{
				//show preview
				this.LoadImage(lastImageName);
			}
			else
			{
				//hide preview
				this.imgPreview.Visible = this.chkShowPreview.Checked;
			}
		}

		private void ImagePropertiesChanged(ImageInfo info)
		{

		}

		#endregion
	}
}

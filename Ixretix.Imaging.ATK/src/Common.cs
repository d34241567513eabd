/*
 * Runs a chosen chain of Atalasoft cleanup commands over one bitmap page.
 * TransformationConfiguration carries the despeckle sizes, the speed and a progress handler, and
 * its defaults match the fallbacks used when no config is passed. ApplyBitmapTransformations
 * converts the bitmap once, then passes the current image through each command whose flag is set.
 * ReplaceImage hands each result on and disposes the image it replaces.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.ImageProcessing.Document;
using Atalasoft.Imaging.ImageProcessing.Transforms;
using Atalasoft.Licensing;
using System;
using System.Drawing;
namespace Ixretix.Imaging.ATK
{
	public class TransformationConfiguration
	{
		public bool ColorDropoutDespeckle { get; set; }

		public System.Drawing.Size MinSpeckSize { get; set; }

		public System.Drawing.Size MaxSpeckSize { get; set; }

		public RunSpeed SpeedFactor { get; set; }

		public ProgressEventHandler ProgressEventHandler { get; set; }

		public TransformationConfiguration()
		{
			// With a default config, Despeckle also binarises the page first, which does not
			// happen when the config is null.
			ColorDropoutDespeckle = true;
			MinSpeckSize = new System.Drawing.Size(0, 0);
			// Specks up to 8 by 8 pixels are removed by default, with no lower limit.
			MaxSpeckSize = new System.Drawing.Size(8, 8);
			SpeedFactor = RunSpeed.Best;
			ProgressEventHandler = null;
		}

		/// <summary>
		/// The match ignores case. Unknown or empty text falls back to Best, and a null string
		/// throws.
		/// </summary>
		public void SetSpeedFactor(string speed)
		{
			switch (speed.ToLower())
			{
				case "fastest":
					SpeedFactor = RunSpeed.Fastest;
					break;
				case "faster":
					SpeedFactor = RunSpeed.Faster;
					break;
				case "fast":
					SpeedFactor = RunSpeed.Fast;
					break;
				default:
					SpeedFactor = RunSpeed.Best;
					break;
			}
		}

		/// <summary>
		/// The value is used as both width and height, so 3 gives a 3 by 3 minimum.
		/// </summary>
		public void SetMinSpeckSize(int pixels)
		{
			MinSpeckSize = new System.Drawing.Size(pixels, pixels);
		}

		public void SetMaxSpeckSize(int pixels)
		{
			MaxSpeckSize = new System.Drawing.Size(pixels, pixels);
		}
	}

	internal static class Common
	{
		/// <summary>
		/// The returned image belongs to the caller, who must dispose it. Intermediate images are
		/// disposed as each command replaces them. With no flags set, the result is just the
		/// converted bitmap.
		/// </summary>
		internal static AtalaImage ApplyBitmapTransformations(Bitmap filePage, ImageTransform transform, TransformationConfiguration config = null)
		{
			AtalaImage ret = AtalaImage.FromBitmap(filePage);
			// Despeckle binarises first when the config asks for it. Without a config, only
			// ColorDropout triggers binarisation.
			if (transform.HasFlag(ImageTransform.ColorDropout) || (transform.HasFlag(ImageTransform.Despeckle) && config != null && config.ColorDropoutDespeckle))
			{
				BinarizeCommand cd = new BinarizeCommand();
				ImageResults cdb = cd.Apply(ret);
				ret = ReplaceImage(ret, cdb);

			}
			if (transform.HasFlag(ImageTransform.MedianFilter))
			{
				// Median filtering runs after binarisation and before speck removal, so it smooths
				// the already binarised page when both are requested.
				DocumentMedianCommand med = new DocumentMedianCommand { ApplyToAnyPixelFormat = true };
				ImageResults medb = med.Apply(ret);
				ret = ReplaceImage(ret, medb);
			}
			if (transform.HasFlag(ImageTransform.Despeckle))
			{
				// A null config falls back to the same values as the TransformationConfiguration
				// defaults: 8 by 8 maximum, 0 by 0 minimum and Best speed.
				SpeckRemovalCommand speck = new SpeckRemovalCommand
				{
					MaxObjectSize = config?.MaxSpeckSize ?? new System.Drawing.Size(8, 8),
					MinObjectSize = config?.MinSpeckSize ?? new System.Drawing.Size(0, 0),
					SpeedFactor = config?.SpeedFactor ?? RunSpeed.Best,
					ApplyToAnyPixelFormat = true
				};
				ImageResults speckb = speck.Apply(ret);
				ret = ReplaceImage(ret, speckb);
			}
			// The order matters: cleanup runs before cropping, cropping before deskew, and
			// rotation last. Only one rotation is applied, with left taking priority over right,
			// then flip.
			if (transform.HasFlag(ImageTransform.CropBlack))
			{
				AutoBorderCropCommand abcc = new AutoBorderCropCommand { ApplyToAnyPixelFormat = true };
				ImageResults abb = abcc.Apply(ret);
				ret = ReplaceImage(ret, abb);
			}
			if (transform.HasFlag(ImageTransform.CropWhite))
			{
				// White is given explicitly as the border colour to trim, rather than leaving the
				// command to detect it.
				AutoCropCommand acc = new AutoCropCommand { OverrideColor = Color.White };
				ImageResults acb = acc.Apply(ret);
				ret = ReplaceImage(ret, acb);
			}
			if (transform.HasFlag(ImageTransform.Deskew) || transform.HasFlag(ImageTransform.IterativeDeskew))
			{
				AutoDeskewCommand ddsk = new AutoDeskewCommand { ApplyToAnyPixelFormat = true };
				ImageResults dskb = ddsk.Apply(ret);
				ret = ReplaceImage(ret, dskb);
				// Iterative deskew runs a second pass to take out what the first one left.
				if (transform.HasFlag(ImageTransform.IterativeDeskew))
					ret = ReplaceImage(ret, ddsk.Apply(ret));
			}
			if (transform.HasFlag(ImageTransform.RotateLeft))
			{
				// Angles are clockwise, so 270 turns the page left.
				RotateCommand rot = new RotateCommand { Angle = 270 };
				ImageResults rotb = rot.Apply(ret);
				ret = ReplaceImage(ret, rotb);
			}
			else if (transform.HasFlag(ImageTransform.RotateRight))
			{
				RotateCommand rot = new RotateCommand { Angle = 90 };
				ImageResults rotb = rot.Apply(ret);
				ret = ReplaceImage(ret, rotb);
			}
			else if (transform.HasFlag(ImageTransform.RotateFlip) || transform.HasFlag(ImageTransform.ROTATE180))
			{
				RotateCommand rot = new RotateCommand { Angle = 180 };
				ImageResults rotb = rot.Apply(ret);
				ret = ReplaceImage(ret, rotb);
			}
			return ret;
		}

		/// <summary>
		/// The current image is disposed only when the command returned a different object. If a
		/// command hands back the same instance, disposing it would destroy the image still in use.
		/// </summary>
		private static AtalaImage ReplaceImage(AtalaImage current, ImageResults results)
		{
			AtalaImage next = results.Image;
			if (current != null && !ReferenceEquals(current, next))
			{
				current.Dispose();
			}
			return next;
		}
	}
}

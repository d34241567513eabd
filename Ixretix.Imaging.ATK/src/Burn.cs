/*
 * Burns annotation layers read from an XMP annotation file into the pages of a document and writes
 * the result to a new temporary file. The static constructor sets the library license and
 * registers a PDF decoder and a DWG decoder, and it runs before any call to BurnAnnotations.
 * BurnAnnotations chooses between two paths from the type of the detected decoder. For a PDF, each
 * annotated page is rasterised, burned, re-encoded as a one-page PDF and swapped into the opened
 * document. For other formats, each burned page is encoded as TIFF and then either replaces a
 * directory in a TiffFile or is written to a per-page temp file, and those files are merged at the
 * end.
 */
using Atalasoft.Annotate.Formatters;
using Atalasoft.Annotate.UI;
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.Imaging.Codec.Tiff;
using Atalasoft.Licensing;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Repair;
using Ixretix.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixretix.Imaging.ATK
{
	public class Burn
	{

		/// <summary>
		/// Runs once, before the first use of the class, so every BurnAnnotations call sees the
		/// license and both extra decoders.
		/// </summary>
		static Burn()
		{
			String licenseXml =
			  @"<?xml version='1.0' encoding='utf-8'?>
                    <License>
                      <Assembly>Atalasoft.dotImage.Barcoding.Reading</Assembly>
                      <Assembly>Atalasoft.dotImage.Barcoding.Writing</Assembly>
                      <Assembly>Atalasoft.dotImage.Dicom</Assembly>
                      <Assembly>Atalasoft.dotImage</Assembly>
                      <Assembly>Atalasoft.dotImage.FormsProcessing</Assembly>
                      <Assembly>Atalasoft.DotTwain</Assembly>
                      <Assembly>Atalasoft.dotImage.Dwg</Assembly>
                      <Assembly>Atalasoft.dotImage.Jbig2</Assembly>
                      <Assembly>Atalasoft.dotImage.Jpeg2000</Assembly>
                      <Assembly>Atalasoft.dotImage.Ocr</Assembly>
                      <Assembly>Atalasoft.dotImage.Pdfium</Assembly>
                      <Version>11.2</Version>
                      <Name>Atalasoft_PKL_Ixretix_v11.2_2020-03-04</Name>
                      <ServerCPUs>3200</ServerCPUs>
                      <ServerIP>*</ServerIP>
                      <PublicKey>02400480009400062000240052534131040010107f3c292618d98fdf0e449123afb904534d9294bcc4031c292728178f7ab29d475eb63bf8ba831432ea7d68dd768bebea566d31df2ff92f453baa4b504dc86d3f3bfcd222a77b84676d3bbc5a634e59ebd5ef76ea3c3127cdbc422924b8b01691a1ad69bd83b76e7efd1b853caa2fc8ecef126f951695c7f12f92784ad</PublicKey>
                      <Flag name='Standard' />
                      <Flag name='AdvancedDocClean' />
                      <Flag name='PdfTranslator' />
                      <Flag name='All1Dand2D' />
                      <Flag name='Document' />
                      <Flag name='v2Signature' />
                      <Signature>YOUR_LICENSE_SIGNATURE</Signature>
                    </License>";

			// The license is set before the decoders below are created and registered.
			AtalaLicense.SetAssemblyLicense(licenseXml);

			PdfDecoder pdfDec = new PdfDecoder();
			// Pages decoded through this decoder are rasterised at 300 dpi, which sets the pixel
			// size of each page image the annotations are burned onto.
			pdfDec.Resolution = 300;

			// Registering here lets GetImageInfo and GetDecoder in BurnAnnotations recognise PDF
			// and DWG input.
			RegisteredDecoders.Decoders.Add(pdfDec);

			RegisteredDecoders.Decoders.Add(new Atalasoft.Imaging.Codec.CadCam.DwgDecoder());

		}

		/// <summary>
		/// Returns the path of a new temporary file with the annotations burned in, or an empty
		/// string if either input is missing, the source can't be opened or the final save fails.
		/// The source file is never changed.
		/// </summary>
		public string BurnAnnotations(string DocPath, string AnnotationPath)
		{
			// Stays empty if either file is missing or the source can't be opened. It is also
			// reset to empty when the final save fails.
			string burnedPath = "";
			if (File.Exists(DocPath) && File.Exists(AnnotationPath))
			{
				AnnotationController controller = new AnnotationController();
				ImageInfo info = RegisteredDecoders.GetImageInfo(DocPath);
				// A 3-page document gives lastFrame 2, so the page loops visit frames 0, 1 and 2.
				int lastFrame = info.FrameCount - 1;

				AnnotateViewer viewer = new AnnotateViewer();

				viewer.Units = Atalasoft.Annotate.AnnotationUnit.Pixel;
				// Multipage mode gives the controller one layer per page, so Layers[frame] holds
				// the annotations for that page index.
				viewer.MultipageAnnotateMode = true;
				XmpFormatter formatter = new XmpFormatter();

				// If the file holds fewer layers than the document has pages, the later pages get
				// no annotations.
				controller.Load(AnnotationPath, formatter);

				FileStream fs = null;
				try
				{
					// A failure here returns the empty result before any temp file exists.
					fs = new FileStream(DocPath, FileMode.Open, FileAccess.Read);
				}
				catch (Exception)
				{
					return burnedPath;
				}

				ImageDecoder decoder = RegisteredDecoders.GetDecoder(fs);
				bool pdf = false;
				// The decoder is matched by type name, so only a decoder named exactly PdfDecoder
				// takes the PDF path.
				if(decoder.GetType().Name.Equals("PdfDecoder"))
				{
					pdf = true;
				}

				TEMPFILES tf = new TEMPFILES("Burn");

				if(pdf)
				{
					bool isBitonal = false;
					bool hasIndex = false;

					string tempFilePath = tf.TempFileName(Path.GetExtension(DocPath), false);
					// Pages are decoded from this working copy, which leaves fs to be read only by
					// PdfDocument.
					File.Copy(DocPath, tempFilePath, true);
					PdfDocument doc = null;
					try
					{
						doc = new PdfDocument(fs);
					}
					catch
					{
						try
						{
							// A document that fails to open normally is retried with repair
							// options. If that also fails, the exception propagates instead of
							// giving an empty result.
							doc = new PdfDocument(null, null, fs, null, new RepairOptions());
						}
						catch (Exception ex2)
						{
							fs.Close();
							throw new Exception(ex2.Message, ex2);
						}
					}

					// Keeps each per-page document alive until outDoc has been saved with their
					// pages. They are closed only afterwards.
					List<PdfDocument> pdfRef = new List<PdfDocument>();
					MemoryStream ms = new MemoryStream();
					for (int frame = 0; frame <= lastFrame; frame++)
					{
						// A page with no layer, or with an empty layer, keeps its original page
						// object unchanged.
						if (controller.Layers.Count > frame)
						{
							if (controller.Layers[frame].Items.Count > 0)
							{

								AtalaImage img = new AtalaImage(tempFilePath, frame, null);

								// if we have an indexed image, we must burn in simple color (can't burn in colors that aren't in the index)
								viewer.Image = img;
								if (viewer.Image.PixelFormat == PixelFormat.Pixel1bppIndexed)
								{
									// The burned image is converted back to 1bpp further down, so
									// the page keeps its bitonal format in the output.
									viewer.Image = viewer.Image.GetChangedPixelFormat(PixelFormat.Pixel16bppGrayscale);
									hasIndex = true;
								}
								else
								{
									hasIndex = false;
								}

								// This tests img, the page as decoded, not viewer.Image, so a 1bpp
								// page still counts here after its conversion to 16bpp.
								isBitonal = img.PixelFormat == PixelFormat.Pixel16bppGrayscale || img.PixelFormat == PixelFormat.Pixel16bppGrayscaleAlpha || img.PixelFormat == PixelFormat.Pixel8bppGrayscale || img.PixelFormat == PixelFormat.Pixel8bppIndexed || img.PixelFormat == PixelFormat.Pixel1bppIndexed;

								if (isBitonal) // need to make sure that the various coloring of annotations can be easily viewed, so partial alpha on the rectangle annotations
								{
									for (int i = 0; i < controller.Layers[frame].Items.Count; i++)
									{
										if (controller.Layers[frame].Items[i] is RectangleAnnotation)
										{
											RectangleAnnotation tempAnn = (RectangleAnnotation)controller.Layers[frame].Items[i];

											if (tempAnn != null)
											{
												if (tempAnn.Translucent)
												{
													// Fixed yellow fill with alpha 100 of 255. It
													// changes the annotation objects held by the
													// controller, not the annotation file on disk.
													Atalasoft.Annotate.AnnotationBrush tempAnnBrush = new Atalasoft.Annotate.AnnotationBrush(System.Drawing.Color.FromArgb(100, 255, 255, 0));
													tempAnn.Fill = tempAnnBrush;
													tempAnn.Translucent = false;
												}
											}
										}
									}
								}

								viewer.Burn(controller.Layers[frame], viewer.Image);

								if (hasIndex)
								{
									viewer.Image = viewer.Image.GetChangedPixelFormat(PixelFormat.Pixel1bppIndexed);
								}

								AtalaImage finalImg = viewer.Image;
								ms = new MemoryStream();
								// The burned page image becomes a one-page PDF in memory, which is
								// reopened below so its single page can be moved into doc.
								finalImg.Save(ms, new PdfEncoder(), null);

								img.Dispose();

								PdfDocument pdfTemp = null;

								try
								{
									pdfTemp = new PdfDocument(ms);
								}
								catch
								{
									try
									{
										pdfTemp = new PdfDocument(null, null, ms, null, new RepairOptions());
									}
									catch (Exception ex2)
									{
										throw new Exception(ex2.Message, ex2);
									}
								}
								doc.Pages.RemoveAt(frame);
								// Remove then insert at the same index keeps page order. For frame
								// 1 of pages [A,B,C], the list goes to [A,C] and then [A,B',C].
								doc.Pages.Insert(frame, pdfTemp.Pages[0]);
								pdfRef.Add(pdfTemp);
							}
						}
					}
					PdfDocument outDoc = null;
					try
					{
						burnedPath = tf.TempFileName(".pdf", false);
						outDoc = new PdfDocument();
						// The pages, including the swapped ones, go into a fresh document, which
						// is what gets written to burnedPath.
						outDoc.Pages.AddRange(doc.Pages);
						outDoc.Save(burnedPath);
					}
					catch (Exception)
					{
						burnedPath = string.Empty;
					}
					finally
					{
						// Runs whether or not the save succeeded.
						doc.Close();
						fs.Close();
						ms.Close();
						ms.Dispose();
						if(outDoc != null)
						{
							outDoc.Close();
						}
					}

					try
					{
						// Errors while closing the per-page documents or deleting the working copy
						// are swallowed, so they never change the returned path.
						foreach(PdfDocument doca in pdfRef)
						{
							doca.Close();
						}
						File.Delete(tempFilePath);
					}
					catch
					{
					}

					
				}
				else
				{
					// get the extension of the DocPath and set it to the extension of a temporary file that will be written to disk, this way we can isolate down to one codec
					string ext = Path.GetExtension(DocPath);
					string tempFilePath = tf.TempFileName(ext, false);
					File.Copy(DocPath, tempFilePath, true);

					// Like the PDF test, this matches the decoder by its type name.
					bool isTiff = decoder.GetType().Name.Equals("TiffDecoder");

					List<string> tempFiles = null;
					TiffFile tiff = null;

					if(isTiff)
					{
						tiff = new TiffFile();
						// Reading the whole TIFF lets annotated frames replace their directories
						// in place, while unannotated frames keep their original directories.
						tiff.Read(fs);
					}
					else
					{
						// For non-TIFF input every page, burned or not, becomes its own temp file.
						// Their list order is page order for the final merge.
						tempFiles = new List<string>();
					}
				
					MemoryStream ms = new MemoryStream();

					bool isBitonal = false;
					// Reset for each burned page, so only indexed pages go back to their indexed format.
					PixelFormat? indexPF = null;
					for (int frame = 0; frame <= lastFrame; frame++)
					{
						if (controller.Layers.Count > frame && controller.Layers[frame].Items.Count > 0)
						{
							if (controller.Layers[frame].Items.Count > 0)
							{
								AtalaImage img = new AtalaImage(tempFilePath, frame, null);
								indexPF = null;

								// if we have an indexed image, we must burn in simple color (can't burn in colors that aren't in the index)
								viewer.Image = img;
								if (viewer.Image.PixelFormat == PixelFormat.Pixel1bppIndexed || viewer.Image.PixelFormat == PixelFormat.Pixel4bppIndexed)
								{
									indexPF = viewer.Image.PixelFormat;
									// Indexed pages are widened to 24-bit colour so annotation
									// colours outside the palette can be drawn.
									viewer.Image = viewer.Image.GetChangedPixelFormat(PixelFormat.Pixel24bppBgr);

								}


								// Unlike the PDF path, this list also includes 24bppBgr, so 24-bit
								// colour pages also get the translucent-rectangle fill change
								// below.
								isBitonal = img.PixelFormat == PixelFormat.Pixel16bppGrayscale || img.PixelFormat == PixelFormat.Pixel16bppGrayscaleAlpha || img.PixelFormat == PixelFormat.Pixel8bppGrayscale || img.PixelFormat == PixelFormat.Pixel8bppIndexed || img.PixelFormat == PixelFormat.Pixel1bppIndexed || img.PixelFormat == PixelFormat.Pixel24bppBgr;

								if (isBitonal) // need to make sure that the various coloring of annotations can be easily viewed, so partial alpha on the rectangle annotations
								{
									for(int i = 0; i < controller.Layers[frame].Items.Count; i++)
									{
										if(controller.Layers[frame].Items[i] is RectangleAnnotation)
										{
											RectangleAnnotation tempAnn = (RectangleAnnotation)controller.Layers[frame].Items[i];

											if(tempAnn != null)
											{
												if(tempAnn.Translucent)
												{
													Atalasoft.Annotate.AnnotationBrush tempAnnBrush = new Atalasoft.Annotate.AnnotationBrush(System.Drawing.Color.FromArgb(100, 255, 255, 0));
													tempAnn.Fill = tempAnnBrush;
													tempAnn.Translucent = false;
												}
											}
										}
									}
								}

								viewer.Burn(controller.Layers[frame], viewer.Image);

								if(indexPF.HasValue)
								{
									viewer.Image = viewer.Image.GetChangedPixelFormat(indexPF.Value);
								}

								AtalaImage finalImg = viewer.Image;
								ms = new MemoryStream();
								// Each burned page is encoded as TIFF whatever the source format.
								finalImg.Save(ms, new TiffEncoder(), null);


								if (isTiff)
								{
									TiffDirectory temp = tiff.Images[frame];
									tiff.Images.Remove(temp);
									// The directory at the same index is replaced by one built
									// from the burned image, so frame order is kept.
									tiff.Images.Insert(frame, new TiffDirectory(finalImg));
								}
								else
								{
									string tempPath = tf.TempFileName(ext, false);
									FileStream tempFS = new FileStream(tempPath, FileMode.Create, FileAccess.Write);
									// The file gets the source extension, but its bytes are the
									// TIFF-encoded page.
									tempFS.Write(ms.ToArray(), 0, (int)ms.Length);
									tempFS.Flush();
									tempFS.Close();
									tempFS.Dispose();
									tempFiles.Add(tempPath);
								}

							}
						}
						else
						{
							// Pages with no annotations are still written out when not a TIFF, so
							// the merged result keeps every page.
							if(!isTiff)
							{
								// Unannotated pages are re-encoded as TIFF from the working copy
								// so the merge has a file for every page.
								AtalaImage img = new AtalaImage(tempFilePath, frame, null);
								string tempPath = tf.TempFileName(ext, false);
								img.Save(tempPath, new TiffEncoder(), null);
								tempFiles.Add(tempPath);
							}
						}
					}
					// The output keeps the source file's extension.
					burnedPath = tf.TempFileName(ext, false);
					try
					{
						if(isTiff)
						{
							tiff.Save(burnedPath);
						}
						else
						{
							TiffDoc td = new TiffDoc();
							// Merges the per-page files in list order, which matches page order.
							td.MergeFiles(tempFiles, burnedPath, true);
						}

					}
					catch (Exception)
					{
						burnedPath = string.Empty;
					}
					finally
					{
						// Runs whether or not the save or merge succeeded.
						fs.Close();
						ms.Close();
						ms.Dispose();
					}
					
					try
					{
						File.Delete(tempFilePath);
					}
					catch
					{
						
					}
				}
			}

			return burnedPath;
		}
	}
}

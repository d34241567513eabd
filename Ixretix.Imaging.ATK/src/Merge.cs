/*
 * Combines several image or PDF files into one output file. The static constructor licenses the
 * toolkit and registers a PDF decoder before any instance is used, so PDF pages can be read as
 * images. MergeImages reads all inputs through one image source and writes a single TIFF or PDF
 * chosen by ImageEncoder. MergeAsPdfs first turns non-PDF inputs into PDFs with TiffDoc, then
 * combines all the PDFs with repair. Both methods report failure by returning false.
 */
using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;
using Atalasoft.Licensing;
using System;
using System.Collections.Generic;
using System.IO;
using Atalasoft.Imaging.Codec.Pdf;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Repair;

namespace Ixretix.Imaging.ATK
{
	public class Merge
	{

		/// <summary>
		/// These methods never reset it, so after a later success it can still hold the message of
		/// an earlier failure.
		/// </summary>
		public string ErrorMessage { get; set; }

		/// <summary>
		/// Picks the output format for MergeImages. Several enum values lead to the same TIFF
		/// branch or the same PDF branch.
		/// </summary>
		public Encoders ImageEncoder { get; set; }

		static Merge()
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

			// The license is set before the decoder is registered, so codecs are licensed by the
			// time any merge runs.
			AtalaLicense.SetAssemblyLicense(licenseXml);
			// When PDF inputs pass through the image source, their pages are rasterised at 300
			// DPI.
			RegisteredDecoders.Decoders.Add(new PdfDecoder() { Resolution = 300 });
		}

		/// <summary>
		/// Returns false and sets ErrorMessage if encoding fails. If ImageEncoder is neither case,
		/// an empty file is still created and the method returns true.
		/// </summary>
		public bool MergeImages(List<String> files, String MergedFilePath)
		{
			bool ret = true;
			// Pages are taken from the input files in list order.
			using (FileSystemImageSource src = new FileSystemImageSource(files.ToArray(), true))
			{
				// FileMode.Create truncates any existing file at MergedFilePath, so the output
				// file exists even when encoding later fails.
				using (FileStream fs = new FileStream(MergedFilePath, FileMode.Create, FileAccess.Write))
				{
					try
					{
						fs.Position = 0;
						switch (ImageEncoder)
						{
							case Encoders.tiffEncoder:
							case Encoders.TIFF:
							case Encoders.CCITT4:
							case Encoders.LZW:
								TiffEncoder te = new TiffEncoder();
								// Group 4 compression applies only to 1-bit images; LZW asks for LZW instead.
								te.Compression = ImageEncoder == Encoders.LZW ? Atalasoft.Imaging.Codec.TiffCompression.Lzw : Atalasoft.Imaging.Codec.TiffCompression.Group4FaxEncoding;
								te.Save(fs, src, null);
								break;
							case Encoders.pdfEncoder:
							case Encoders.PDF:
								PdfEncoder pe = new PdfEncoder();
								// Lets the PDF encoder pick stronger compression for each embedded
								// page image.
								pe.UseAdvancedImageCompression = true;
								pe.Save(fs, src, null);
								break;
						}
					}
					catch (Exception ex)
					{
						ret = false;
						ErrorMessage = ex.Message;
					}
				}
			}
			return ret;
		}


		/// <summary>
		/// Converts every input not ending in "pdf" to a PDF next to it, deletes the source and
		/// updates the list in place. The caller's list and files are changed even if a later step
		/// fails.
		/// </summary>
		public bool MergeAsPdfs(List<string> inFiles, string MergedFilePath)
		{

			// Each non-PDF entry is swapped for its converted copy at the same index, so the merge
			// order is kept. For example, scan.tif becomes scan.pdf in the same folder.
			for (int i = 0; i < inFiles.Count; i++)
			{
				try
				{
					if (!inFiles[i].ToLower().EndsWith("pdf"))
					{
						string outPath = Path.ChangeExtension(inFiles[i], ".pdf");
						TiffDoc td = new TiffDoc();
						int stat = td.TiffToPDF(inFiles[i], outPath, false);
						// TiffToPDF reports success with 0. Any other status raises the exception
						// below, which ends the loop.
						if (stat == 0)
						{
							File.Delete(inFiles[i]);
							inFiles[i] = outPath;
						}
						else
						{
							throw new Exception("The document was unable to be merged. The file could not be converted to a PDF.");
						}
					}

				}
				catch (Exception ex)
				{
					// The method returns at the first failing file, so later entries are neither
					// converted nor merged.
					ErrorMessage = ex.Message;
					return false;
				}
			}
			// merge pdfs
			try
			{
				// A combine failure returns false without setting ErrorMessage.
				PdfDocCombineWithRepair.Combine(MergedFilePath, inFiles.ToArray(), new Atalasoft.PdfDoc.Repair.RepairOptions());
			}
			catch (Exception)
			{
				return false;
			}

			// True means every input was a PDF or was converted, and the combine did not throw.
			return true;
		}
	}
}

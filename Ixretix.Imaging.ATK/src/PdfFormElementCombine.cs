/*
 * Concatenates several PDF files into one output file while resolving form field clashes. The
 * first file is opened with repair options as the base document. Each later file's pages are then
 * imported in array order, with a handler that decides what happens when an imported form field
 * clashes with an existing one. The result is saved with PDF/A saving behaviour set to none.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.MergeForms;
using Atalasoft.PdfDoc.PdfA;
using Atalasoft.PdfDoc.Repair;

namespace Ixretix.Imaging.ATK
{
	public static class PdfFormElementCombine
	{
		public static void MergePdfsWithFormsConflicResolution(String[] files, String outFile)
		{
			// An empty array returns without creating outFile. A single file is simply opened and
			// saved again.
			if (files.Count() < 1)
				return;
			using (FileStream topDoc = new FileStream(files[0], FileMode.Open, FileAccess.Read, FileShare.Read))
			using (var pdfGenerated = new PdfGeneratedDocument(topDoc, null, null, true, null, new RepairOptions()))
			{
				for (int i = 1; i < files.Length; i++)
				{
					using (FileStream bottomDoc = new FileStream(files[i], FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						pdfGenerated.ImportPages(bottomDoc,
							   new ImportOptions()
							   {
								   RepairOptions = new RepairOptions(),
								   FormFieldsConflictHandler = ResolveFormFieldsConflict
							   },
												null, null);
					}
				}
				using (FileStream outFileStream = new FileStream(outFile, FileMode.Create))
					pdfGenerated.Save(outFileStream,
									 new PdfSaveOptions()
									 {
										 PdfASavingBehavior = PdfASavingBehavior.None
									 },
									 null);
			}
		}

		/// <summary>
		/// Fields of the same type resolve to the internal field, the one already in the combined
		/// document. Fields of different types are both kept, with the imported field renamed: an
		/// imported checkbox named Date clashing with a text field becomes newDate.
		/// </summary>
		private static void ResolveFormFieldsConflict(object sender, FormFieldsConflictEventArgs args)
		{

			if (args.AreFieldTypesEqual)
			{
				args.ConflictResolution = FormFieldsConflictResult.UseInternal;
			}

			else
			{
				args.ExternalField.FieldName = "new" + args.ExternalField.FieldName;
				args.ConflictResolution = FormFieldsConflictResult.KeepBoth;
			}
		}
	}
}

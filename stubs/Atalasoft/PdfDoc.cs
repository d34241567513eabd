// Stand-in replacement of the Atalasoft DotImage/DotPdf SDK, written from the callers in
// Ixretix.Imaging.ATK (not the vendor's code). This file: PDF documents as page lists on PDFsharp
// (open, page add/insert/remove, save, separate, PDF/A flag), importing pages with their form fields,
// and repair of damaged files by rewriting them through pdftocairo (poppler-utils).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Atalasoft.Imaging;
using Atalasoft.PdfDoc.MergeForms;
using Atalasoft.PdfDoc.PdfA;
using Atalasoft.PdfDoc.Repair;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using SharpDocument = PdfSharp.Pdf.PdfDocument;
using SharpPage = PdfSharp.Pdf.PdfPage;

namespace Atalasoft.PdfDoc.Repair
{
    /// <summary>
    /// Asks for damaged files to be repaired while opening them.
    /// </summary>
    public class RepairOptions
    {
    }
}

namespace Atalasoft.PdfDoc.PdfA
{
    /// <summary>
    /// Whether a save marks the document as PDF/A.
    /// </summary>
    public enum PdfASavingBehavior
    {
        None,
        DoNotSavePdfA,
        SavePdfA
    }
}

namespace Atalasoft.PdfDoc
{
    /// <summary>
    /// Gives the stream one separated page is written to; the page index is zero-based.
    /// </summary>
    public delegate Stream PdfStreamCreator(Stream source, int page);

    /// <summary>
    /// A PDF that cannot be read.
    /// </summary>
    public class PdfException : Exception
    {
        /// <summary>
        /// An error with its cause.
        /// </summary>
        public PdfException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Options of a save.
    /// </summary>
    public class PdfSaveOptions
    {
        /// <summary>
        /// Whether the result is marked as PDF/A.
        /// </summary>
        public PdfASavingBehavior PdfASavingBehavior { get; set; }
    }

    /// <summary>
    /// A page of an open document.
    /// </summary>
    public class PdfPage
    {
        internal readonly SharpPage Source;

        internal PdfPage(SharpPage source)
        {
            Source = source;
        }
    }

    /// <summary>
    /// The pages of a document in order.
    /// </summary>
    public class PdfPageCollection : IEnumerable<PdfPage>
    {
        private readonly List<PdfPage> pages = new List<PdfPage>();

        /// <summary>
        /// Number of pages.
        /// </summary>
        public int Count => pages.Count;

        /// <summary>
        /// The page at the zero-based index.
        /// </summary>
        public PdfPage this[int index] => pages[index];

        /// <summary>
        /// Appends a page.
        /// </summary>
        public void Add(PdfPage page)
        {
            pages.Add(page);
        }

        /// <summary>
        /// Appends the pages of another collection.
        /// </summary>
        public void AddRange(PdfPageCollection other)
        {
            pages.AddRange(other.pages.ToList());
        }

        /// <summary>
        /// Inserts a page at the index.
        /// </summary>
        public void Insert(int index, PdfPage page)
        {
            pages.Insert(index, page);
        }

        /// <summary>
        /// Removes the page at the index.
        /// </summary>
        public void RemoveAt(int index)
        {
            pages.RemoveAt(index);
        }

        /// <summary>
        /// The pages in order.
        /// </summary>
        public IEnumerator<PdfPage> GetEnumerator()
        {
            return pages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A PDF document as a list of pages, which may come from other open documents.
    /// </summary>
    public class PdfDocument
    {
        private readonly SharpDocument source;

        /// <summary>
        /// An empty document.
        /// </summary>
        public PdfDocument()
        {
        }

        /// <summary>
        /// Reads the PDF in the stream (from its start); a PdfException when it cannot be read.
        /// </summary>
        public PdfDocument(Stream stream) : this(null, null, stream, null, null)
        {
        }

        /// <summary>
        /// Reads the PDF in the stream, repairing it when it cannot be read as it is.
        /// </summary>
        public PdfDocument(Stream stream, RepairOptions repairOptions) : this(null, null, stream, null, repairOptions)
        {
        }

        /// <summary>
        /// Reads the PDF with a password, repairing it when repair options are given.
        /// </summary>
        public PdfDocument(string userPassword, string ownerPassword, Stream stream, ProgressEventHandler progress, RepairOptions repairOptions)
        {
            source = PdfFiles.Open(stream, ownerPassword ?? userPassword, repairOptions, PdfDocumentOpenMode.Import);
            foreach (SharpPage page in source.Pages)
            {
                Pages.Add(new PdfPage(page));
            }
        }

        /// <summary>
        /// The pages.
        /// </summary>
        public PdfPageCollection Pages { get; } = new PdfPageCollection();

        /// <summary>
        /// True when the document says it is PDF/A (its XMP metadata names a PDF/A part).
        /// </summary>
        public bool IsPdfACompatible()
        {
            return source != null && PdfFiles.IsPdfA(source);
        }

        /// <summary>
        /// Writes the pages as a new PDF.
        /// </summary>
        public void Save(Stream stream, PdfSaveOptions options)
        {
            using (SharpDocument target = new SharpDocument())
            {
                foreach (PdfPage page in Pages)
                {
                    target.AddPage(page.Source);
                }
                PdfFiles.Save(target, stream, options);
            }
        }

        /// <summary>
        /// Writes the pages as a new PDF.
        /// </summary>
        public void Save(Stream stream)
        {
            Save(stream, null);
        }

        /// <summary>
        /// Writes the pages as a new PDF file.
        /// </summary>
        public void Save(string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(fs);
            }
        }

        /// <summary>
        /// Closes the document; its pages can no longer be saved elsewhere.
        /// </summary>
        public void Close()
        {
            source?.Dispose();
        }

        /// <summary>
        /// Writes each page of the PDF as its own PDF into the stream the creator gives (closed after).
        /// </summary>
        public static void Separate(Stream stream, PdfStreamCreator creator, string password, ProgressEventHandler progress)
        {
            using (SharpDocument document = PdfFiles.Open(stream, password, null, PdfDocumentOpenMode.Import))
            {
                for (int i = 0; i < document.PageCount; i++)
                {
                    using (SharpDocument single = new SharpDocument())
                    {
                        single.AddPage(document.Pages[i]);
                        Stream target = creator(stream, i);
                        single.Save(target, false);
                        target.Close();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Opening, repairing and saving through PDFsharp.
    /// </summary>
    internal static class PdfFiles
    {
        internal static SharpDocument Open(Stream stream, string password, RepairOptions repair, PdfDocumentOpenMode mode)
        {
            MemoryStream data = new MemoryStream();
            if (stream.CanSeek)
                stream.Position = 0;
            stream.CopyTo(data);
            try
            {
                data.Position = 0;
                return PdfReader.Open(data, password, mode);
            }
            catch (Exception ex)
            {
                if (repair == null)
                    throw new PdfException("The PDF cannot be read: " + ex.Message, ex);
                try
                {
                    return Repaired(data.ToArray(), password, mode);
                }
                catch (Exception ex2)
                {
                    throw new PdfException("The PDF cannot be repaired: " + ex2.Message, ex2);
                }
            }
        }

        /// <summary>
        /// Rewrites the damaged file through poppler (which rebuilds what it can) and opens the result.
        /// </summary>
        private static SharpDocument Repaired(byte[] data, string password, PdfDocumentOpenMode mode)
        {
            string damaged = Path.Combine(Path.GetTempPath(), "pdfrepair" + Guid.NewGuid().ToString("N") + ".pdf");
            string repaired = Path.ChangeExtension(damaged, ".fixed.pdf");
            try
            {
                File.WriteAllBytes(damaged, data);
                Tools.Run("pdftocairo", "-pdf " + (password != null ? "-upw \"" + password + "\" " : "") + Tools.Quote(damaged) + " " + Tools.Quote(repaired));
                return PdfReader.Open(new MemoryStream(File.ReadAllBytes(repaired)), mode);
            }
            finally
            {
                File.Delete(damaged);
                File.Delete(repaired);
            }
        }

        internal static bool IsPdfA(SharpDocument document)
        {
            PdfDictionary metadata = document.Internals.Catalog.Elements.GetDictionary("/Metadata");
            return metadata?.Stream != null && Encoding.UTF8.GetString(metadata.Stream.UnfilteredValue).Contains("pdfaid:part");
        }

        internal static void Save(SharpDocument document, Stream stream, PdfSaveOptions options)
        {
            if (options != null && options.PdfASavingBehavior == PdfASavingBehavior.SavePdfA)
                document.SetPdfA();
            document.Save(stream, false);
        }
    }
}

namespace Atalasoft.PdfDoc.MergeForms
{
    /// <summary>
    /// How a clash of field names is settled.
    /// </summary>
    public enum FormFieldsConflictResult
    {
        UseInternal,
        KeepBoth
    }

    /// <summary>
    /// A form field of the imported document.
    /// </summary>
    public class FormField
    {
        internal FormField(string name)
        {
            FieldName = name;
        }

        /// <summary>
        /// The field name; a new name renames the imported field.
        /// </summary>
        public string FieldName { get; set; }
    }

    /// <summary>
    /// A clash between a field of the document and an imported field of the same name.
    /// </summary>
    public class FormFieldsConflictEventArgs : EventArgs
    {
        internal FormFieldsConflictEventArgs(bool typesEqual, FormField external)
        {
            AreFieldTypesEqual = typesEqual;
            ExternalField = external;
            ConflictResolution = FormFieldsConflictResult.KeepBoth;
        }

        /// <summary>
        /// True when both fields are of the same type.
        /// </summary>
        public bool AreFieldTypesEqual { get; }

        /// <summary>
        /// The imported field.
        /// </summary>
        public FormField ExternalField { get; }

        /// <summary>
        /// UseInternal keeps only the document's field; KeepBoth adds the imported one under its (new) name.
        /// </summary>
        public FormFieldsConflictResult ConflictResolution { get; set; }
    }

    /// <summary>
    /// Options of a page import.
    /// </summary>
    public class ImportOptions
    {
        /// <summary>
        /// Repair the imported file when it cannot be read as it is.
        /// </summary>
        public RepairOptions RepairOptions { get; set; }

        /// <summary>
        /// Settles field-name clashes.
        /// </summary>
        public EventHandler<FormFieldsConflictEventArgs> FormFieldsConflictHandler { get; set; }
    }
}

namespace Atalasoft.PdfDoc.Generating
{
    /// <summary>
    /// An existing PDF opened for changes: pages of other PDFs are appended with their form fields.
    /// </summary>
    public class PdfGeneratedDocument : IDisposable
    {
        private readonly SharpDocument document;

        /// <summary>
        /// Opens the PDF in the stream for changes.
        /// </summary>
        public PdfGeneratedDocument(Stream stream, string userPassword, string ownerPassword, bool keepFormFields, ProgressEventHandler progress, RepairOptions repairOptions)
        {
            document = PdfFiles.Open(stream, ownerPassword ?? userPassword, repairOptions, PdfDocumentOpenMode.Modify);
        }

        /// <summary>
        /// Appends every page of the PDF in the stream; its form fields join the document's form.
        /// </summary>
        public void ImportPages(Stream stream, ImportOptions options, string password, ProgressEventHandler progress)
        {
            PdfArray fields = Fields();
            Dictionary<string, PdfDictionary> byName = new Dictionary<string, PdfDictionary>();
            foreach (PdfItem item in fields.Elements)
            {
                PdfDictionary field = (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
                if (field != null)
                    byName[field.Elements.GetString("/T")] = field;
            }
            HashSet<PdfDictionary> done = new HashSet<PdfDictionary>();
            using (SharpDocument source = PdfFiles.Open(stream, password, options.RepairOptions, PdfDocumentOpenMode.Import))
            {
                foreach (SharpPage page in source.Pages)
                {
                    SharpPage imported = document.AddPage(page);
                    PdfArray annotations = imported.Elements.GetArray("/Annots");
                    for (int i = 0; annotations != null && i < annotations.Elements.Count; i++)
                    {
                        PdfDictionary field = annotations.Elements.GetDictionary(i);
                        if (field == null || field.Elements.GetName("/Subtype") != "/Widget")
                            continue;
                        while (field.Elements.GetDictionary("/Parent") != null)
                            field = field.Elements.GetDictionary("/Parent");
                        if (!done.Add(field))
                            continue;
                        string name = field.Elements.GetString("/T");
                        if (byName.TryGetValue(name, out PdfDictionary inner))
                        {
                            FormFieldsConflictEventArgs args = new FormFieldsConflictEventArgs(inner.Elements.GetName("/FT") == field.Elements.GetName("/FT"), new FormField(name));
                            options.FormFieldsConflictHandler?.Invoke(this, args);
                            if (args.ConflictResolution == FormFieldsConflictResult.UseInternal)
                                continue;
                            name = args.ExternalField.FieldName;
                            field.Elements.SetString("/T", name);
                        }
                        fields.Elements.Add(field.Reference ?? (PdfItem)field);
                        byName[name] = field;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the document.
        /// </summary>
        public void Save(Stream stream, PdfSaveOptions options, ProgressEventHandler progress)
        {
            PdfFiles.Save(document, stream, options);
        }

        /// <summary>
        /// Closes the document.
        /// </summary>
        public void Dispose()
        {
            document.Dispose();
        }

        /// <summary>
        /// The /Fields array of the document's form, made when the document has no form.
        /// </summary>
        private PdfArray Fields()
        {
            PdfDictionary form = document.Internals.Catalog.Elements.GetDictionary("/AcroForm");
            if (form == null)
            {
                form = new PdfDictionary(document);
                document.Internals.AddObject(form);
                document.Internals.Catalog.Elements["/AcroForm"] = form.Reference;
            }
            PdfArray fields = form.Elements.GetArray("/Fields");
            if (fields == null)
            {
                fields = new PdfArray(document);
                form.Elements["/Fields"] = fields;
            }
            return fields;
        }
    }
}

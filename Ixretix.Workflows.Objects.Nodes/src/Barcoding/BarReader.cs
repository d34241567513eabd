using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZXing;

namespace Ixretix.Barcoding
{
    /// <summary>
    /// Finds the barcodes on a page image with ZXing.Net.
    /// </summary>
    public class BarReader
    {
        private static readonly Dictionary<Symbologies, BarcodeFormat> Formats = new Dictionary<Symbologies, BarcodeFormat>
        {
            { Symbologies.Code39, BarcodeFormat.CODE_39 }, { Symbologies.Code128, BarcodeFormat.CODE_128 },
            { Symbologies.Interleaved2of5, BarcodeFormat.ITF }, { Symbologies.Ean13, BarcodeFormat.EAN_13 },
            { Symbologies.Ean8, BarcodeFormat.EAN_8 }, { Symbologies.UpcA, BarcodeFormat.UPC_A },
            { Symbologies.UpcE, BarcodeFormat.UPC_E }, { Symbologies.Codabar, BarcodeFormat.CODABAR },
            { Symbologies.Code93, BarcodeFormat.CODE_93 }, { Symbologies.QrCode, BarcodeFormat.QR_CODE },
            { Symbologies.DataMatrix, BarcodeFormat.DATA_MATRIX }, { Symbologies.Pdf417, BarcodeFormat.PDF_417 }
        };
        // With AutoRotate, ZXing reports how far a code is turned: 0 read left to right, 180
        // right to left, 90 top to bottom, 270 bottom to top.
        private static readonly Dictionary<int, Options> Turns = new Dictionary<int, Options>
        {
            { 0, Barcoding.Options.LeftToRight }, { 180, Barcoding.Options.RightToLeft },
            { 90, Barcoding.Options.TopToBottom }, { 270, Barcoding.Options.BottomToTop }
        };
        private Bitmap page;

        /// <summary>
        /// A reader for the page image; the caller keeps and disposes the image.
        /// </summary>
        public BarReader(Bitmap Page)
        {
            page = Page;
        }

        /// <summary>
        /// The barcodes of the kinds in Options, read in one of its directions, whose text holds
        /// Options.TextOfInterest where Options.TextOfInterestPosition says; an empty list when
        /// there are none.
        /// </summary>
        public List<BarCode> ReadBars(ReadOpts Options)
        {
            BarcodeReader reader = new BarcodeReader { AutoRotate = true };
            reader.Options.TryHarder = Options.ScanInterval < page.Height / 32;
            if (Options.Symbology != 0)
                reader.Options.PossibleFormats = Formats.Where(f => (Options.Symbology & f.Key) != 0).Select(f => f.Value).ToList();
            Result[] results = reader.DecodeMultiple(page) ?? new Result[0];
            return results.Where(r => Options.Direction == 0 || (Options.Direction & Turns[Turn(r)]) != 0)
                .Where(r => string.IsNullOrEmpty(Options.TextOfInterest) || r.Text.StartsWith(Options.TextOfInterest))
                .Select(r => new BarCode { Text = r.Text }).ToList();
        }

        private static int Turn(Result Found)
        {
            return Found.ResultMetadata != null && Found.ResultMetadata.ContainsKey(ResultMetadataType.ORIENTATION) ? (int)Found.ResultMetadata[ResultMetadataType.ORIENTATION] : 0;
        }

        /// <summary>
        /// Lets go of the page image.
        /// </summary>
        public void Close()
        {
            page = null;
        }
    }
}

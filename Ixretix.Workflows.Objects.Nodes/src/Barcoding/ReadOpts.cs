using System;

namespace Ixretix.Barcoding
{
    /// <summary>
    /// Directions a barcode may be read in: codes printed another way round are left out. 0
    /// reads every direction.
    /// </summary>
    [Flags]
    public enum Options
    {
        LeftToRight = 1,
        RightToLeft = 2,
        TopToBottom = 4,
        BottomToTop = 8
    }

    /// <summary>
    /// Kinds of barcode read. 0 reads every kind.
    /// </summary>
    [Flags]
    public enum Symbologies
    {
        Code39 = 1,
        Code128 = 2,
        Interleaved2of5 = 4,
        Ean13 = 8,
        Ean8 = 16,
        UpcA = 32,
        UpcE = 64,
        Codabar = 128,
        Code93 = 256,
        QrCode = 512,
        DataMatrix = 1024,
        Pdf417 = 2048
    }

    /// <summary>
    /// Where TextOfInterest must stand in a barcode's text: at its start (Prefix is the other
    /// name of Starts).
    /// </summary>
    public enum PageLevelBarcodeMatch
    {
        Starts,
        Prefix = Starts
    }

    /// <summary>
    /// What BarReader looks for.
    /// </summary>
    public class ReadOpts
    {
        public Options Direction { get; set; }
        /// <summary>
        /// Pixels between the scanned rows; below a thirty-second of the page height the page
        /// is scanned more closely.
        /// </summary>
        public int ScanInterval { get; set; }
        public Symbologies Symbology { get; set; }
        /// <summary>
        /// Text a barcode must hold to count; empty counts every barcode.
        /// </summary>
        public string TextOfInterest { get; set; }
        public PageLevelBarcodeMatch TextOfInterestPosition { get; set; }
    }
}

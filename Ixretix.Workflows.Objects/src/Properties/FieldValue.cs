namespace Ixretix.Workflows.Objects.Properties
{
    /// <summary>
    /// One value of a multi-value property or one cell of a table property, with its confidence
    /// and position on a page.
    /// </summary>
    public class FieldValue
    {
        /// <summary>
        /// An empty value.
        /// </summary>
        public FieldValue()
        {
        }

        /// <summary>
        /// A value with no confidence.
        /// </summary>
        public FieldValue(string value) : this(value, 0)
        {
        }

        /// <summary>
        /// A value with the given confidence (0-100).
        /// </summary>
        public FieldValue(string value, int confidence)
        {
            Value = value;
            Confidence = confidence;
        }

        public string Value { get; set; }
        public int Confidence { get; set; }
        /// <summary>
        /// Page number (from 1) the value was read from; 0 when it has no position.
        /// </summary>
        public int Page { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }

        /// <summary>
        /// Drops the position of the value.
        /// </summary>
        public void ClearCoordinates()
        {
            Page = 0;
            Left = 0;
            Right = 0;
            Top = 0;
            Bottom = 0;
        }

        /// <summary>
        /// A copy of this value.
        /// </summary>
        public FieldValue Copy()
        {
            return (FieldValue)MemberwiseClone();
        }
    }
}

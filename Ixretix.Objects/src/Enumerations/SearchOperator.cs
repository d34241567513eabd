namespace Ixretix.Objects.Enumerations
{
    /// <summary>
    /// The operator of a search prompt (1 = and 5 &lt;&gt; are compared as plain numbers).
    /// </summary>
    public enum SearchOperator
    {
        Like = 2,
        /// <summary>
        /// Greater or equal.
        /// </summary>
        BeginsWith = 3,
        /// <summary>
        /// Less or equal.
        /// </summary>
        EndsWith = 4,
        IsBlank = 6,
        IsNotBlank = 7
    }
}

using System;

namespace Syncfusion.EJ2.SpellChecker
{
    /// <summary>
    /// The ways an n-gram similarity is scored.
    /// </summary>
    [Flags]
    internal enum NGramOption
    {
        /// <summary>
        /// Each value is a distinct bit, so options combine with bitwise OR.
        /// </summary>
        Weighted = 1,

        LongerWorst = 2,

        Mismatch = 4,

        Lowering = 8
    }
}

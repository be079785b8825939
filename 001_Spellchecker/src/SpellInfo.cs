namespace Syncfusion.EJ2.SpellChecker
{
    /// <summary>
    /// SpellInfo holds the spelling result of one checked word.
    /// </summary>
    public class SpellInfo
    {
        /// <summary>
        /// Text holds the checked word, without its leading and trailing symbols.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// HasSpellError is true when the word is misspelled.
        /// </summary>
        public bool HasSpellError { get; set; }
    }
}

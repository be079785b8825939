namespace Syncfusion.EJ2.SpellChecker
{
    /// <summary>
    /// SpellCheckOptions holds the data of a spell check request.
    /// </summary>
    public class SpellCheckOptions
    {
        /// <summary>
        /// LanguageId holds the cultureinfo integer value of the language to check with.
        /// </summary>
        public int LanguageId { get; set; }

        /// <summary>
        /// Text holds the word or text that needs to be checked.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// If set to true, spell errors are checked.
        /// </summary>
        public bool CheckSpelling { get; set; }

        /// <summary>
        /// If set to true, spelling suggestions are returned.
        /// </summary>
        public bool EnableSuggestions { get; set; }

        /// <summary>
        /// If set to true, the text is added to the dictionary.
        /// </summary>
        public bool AddWord { get; set; }

        /// <summary>
        /// If set to true, words written in upper case letters are not checked.
        /// </summary>
        public bool IgnoreUppercase { get; set; }

        /// <summary>
        /// UserName names the user whose personal dictionary is used.
        /// </summary>
        public string UserName { get; set; }
    }
}

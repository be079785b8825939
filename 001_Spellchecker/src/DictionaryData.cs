///<summary>
///The Syncfusion.EJ2.SpellChecker namespace contains all the SpellChecker Essential JS 2 component control classes of the .NET Core Framework.
///</summary>
namespace Syncfusion.EJ2.SpellChecker
{
    /// <summary>
    /// DicitonaryData is a class that holds the Spell check dictionary data for corresponding language id.
    /// </summary>
    public class DictionaryData
    {
        /// <summary>
        /// Initializes a new instance of the DictionaryData class.
        /// </summary>
        public DictionaryData() { }

        /// <summary>
        /// Initializes a new instance of the DictionaryData class.
        /// </summary>
        /// <param name="langID">langID holds the cultureinfo integer value of the language.</param>
        /// <param name="dictPath">path indicates the path of the dictionary file (.dic) file of the language.</param>
        /// <param name="affPath">path indicates the path of the affix file (.aff) file of the language.</param>
        public DictionaryData(int langID, string dictPath, string affPath)
        {
            // Only the language and the two main paths are set here, so PersonalDictPath and
            // UserDictionaryPath stay null. The paths are stored as given, with no check that the
            // files exist or that the values are non-null.
            LanguadeID = langID;
            DictionaryPath = dictPath;
            AffixPath = affPath;
        }

        /// <summary>
        /// Initializes a new instance of the DictionaryData class.
        /// </summary>
        /// <param name="langID">langID holds the cultureinfo integer value of the language.</param>
        /// <param name="dictPath">path indicates the path of the dictionary file (.dic) file of the language.</param>
        /// <param name="affPath">path indicates the path of the affix file (.aff) file of the language.</param>
        /// <param name="customPath">customPath is a path for personal dictionary file that stores user added words.</param>
        public DictionaryData(int langID, string dictPath, string affPath, string customPath)
        {
            // UserDictionaryPath stays null with this overload. The five-argument constructor is
            // the only one that sets it.
            LanguadeID = langID;
            DictionaryPath = dictPath;
            AffixPath = affPath;
            PersonalDictPath = customPath;
        }

        /// <summary>
        /// Initializes a new instance of the DictionaryData class.
        /// </summary>
        /// <param name="langID">langID holds the cultureinfo integer value of the language.</param>
        /// <param name="dictPath">path indicates the path of the dictionary file (.dic) file of the language.</param>
        /// <param name="affPath">path indicates the path of the affix file (.aff) file of the language.</param>
        /// <param name="customPath">customPath is a path for personal dictionary file that stores user added words.</param>
        /// <param name="userDictPath">userDictPath is a path for personal dictionaries file that stores users added words.</param>
        public DictionaryData(int langID, string dictPath, string affPath, string customPath, string userDictPath)
        {
            // Every property is assigned here, so a path stays null only if the caller passes null
            // for it.
            LanguadeID = langID;
            DictionaryPath = dictPath;
            AffixPath = affPath;
            PersonalDictPath = customPath;
            UserDictionaryPath = userDictPath;
        }

        /// <summary>
        /// LanguadeID holds the cultureinfo integer value of the language this dictionary holds.
        /// </summary>
        public int LanguadeID{ get; set; }

        /// <summary>
        /// DictionaryPath indicates the path of the .dic file. It holds the files that are specified in the configuration.
        /// </summary>
        public string DictionaryPath { get; set; }

        /// <summary>
        /// AffixPath indicates the path of the .Aff file(rules file) that holds the files that are specified in the configuration.
        /// </summary>
        public string AffixPath { get; set; }

        /// <summary>
        /// Personal dictionary path is a file that stores the user added words through spell check service.
        /// </summary>
        public string PersonalDictPath { get; set; }

        /// <summary>
        /// User dictionaries path is a file that stores the users added words through spell check service.
        /// </summary>
        public string UserDictionaryPath { get; set; }
    }
}

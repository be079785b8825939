/*
 * Checks text against cached affix-rule dictionaries, ranks spelling suggestions and appends new
 * words to dictionary files. The dictionary configuration and the loaded dictionaries sit in
 * static fields shared by every instance. LoadDictionary runs under GetDictionaryLock and returns
 * a cached dictionary by language id, or builds one from the configured DictionaryData, evicting
 * the oldest when the cache limit is reached. Each public check resolves a dictionary and runs the
 * private GetSuggestions, which sets currentSpellDictionary for the helper methods, decides
 * correctness through CheckSpelling and CheckWord, and, when asked, builds suggestions through
 * Suggest. Results stay in instance fields, which the serialization methods write out.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
namespace Syncfusion.EJ2.SpellChecker
{
    /// <summary>
    /// The spelling and suggestions will be processed by the SpellChecker class, which makes use of the Hunspell dictionary
    /// </summary>
    [Serializable]
    public class SpellChecker : ISerializable
    {
        /// <summary>
        /// Farthest distance, in positions, that CheckMoveCharacter and CheckLongSwapCharacter move
        /// or swap a character. With 4, a character is tried two to four places away; moves of one
        /// place are left to CheckSwapCharacter.
        /// </summary>
        private const int MaxDistance = 4;

        /// <summary>
        /// Static, so it is shared by every instance, and the last constructor or
        /// InitializeDictionaries call wins. LoadDictionary copies it into any DictionaryData whose
        /// PersonalDictPath is empty when that dictionary is built.
        /// </summary>
        private static string customDictionaryPath;

        /// <summary>
        /// Lock that guards the shared dictionary collections.
        /// </summary>
        private static readonly object GetDictionaryLock = new object();

        /// <summary>
        /// Separators used when CheckSpelling splits a text into words, each checked on its own;
        /// empty pieces are dropped. Because the slash is a separator, "and/or" is checked as "and"
        /// and "or". The last two entries are the vertical tab and the non-breaking space.
        /// </summary>
        private static readonly string[] DELIMITERS = new string[]
        {
            " ",
            "\r\n",
            "\r",
            "\n",
            "\x0B",
            "\t",
            "/",
            "\u00A0"
        };

#pragma warning disable CA2211 // Non-constant fields should not be visible
        /// <summary>
        /// The <see cref="SpellCheckDictionary"/> currently in use.
        /// </summary>
        private SpellCheckDictionary currentSpellDictionary;

        /// <summary>
        /// A list of text with spelling suggestions.
        /// </summary>
        private List<string> suggestions;

        /// <summary>
        /// Outcome of the latest private GetSuggestions run: true only when spelling was checked,
        /// the word was not skipped as uppercase, and no check accepted it. Adding a word or
        /// skipping the spelling check leaves it false.
        /// </summary>
        private bool hasSpellingError;

        /// <summary>
        /// The word passed to the latest GetSuggestions run, after ReplaceSymbols has trimmed
        /// surrounding symbols. CheckSpelling copies it into each SpellInfo.Text, so results show
        /// the word without its leading punctuation.
        /// </summary>
        private string formattedText;
#pragma warning restore CA2211 // Non-constant fields should not be visible

        /// <summary>
        /// Stores the words available in the dictionary
        /// </summary>
        private static List<DictionaryData> dictionaryDataColl = new List<DictionaryData>();

        /// <summary>
        /// Stores the dictionary collection
        /// </summary>
        private static List<SpellCheckDictionary> spellDictionaryColl = new List<SpellCheckDictionary>();

        /// <summary>
        /// Maximum number of dictionaries kept in memory.
        /// </summary>
        private static int dictionariesCacheLimit = 1;

        /// <summary>
        /// The spelling result of each checked word.
        /// </summary>
        private List<SpellInfo> spellCollection;

        /// <summary>
        /// The root word being added to the dictionary.
        /// </summary>
        private string rootWord;

        /// <summary>
        /// Initializes a new instance of the <see cref="SpellChecker" /> class.
        /// </summary>
        public SpellChecker()
        {
            // Leaves every static collection as it is, so checks made through this instance use
            // whatever InitializeDictionaries or another constructor set up. With nothing set up,
            // LoadDictionary finds no DictionaryData and the public methods return without
            // results. spellCollection stays null until CheckSpelling runs.
            suggestions = new List<string>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SpellChecker"/> class with specified dictionary data collection.
        /// </summary>
        /// <param name="dictItem">The dictionary data collection containing the data for spell checking.</param>
        /// <param name="customDicPath">File path of the custom dictionary.</param>
        public SpellChecker(List<DictionaryData> dictItem, string customDicPath)
        {
            suggestions = new List<string>();
            // The list and the path go into static fields, so this replaces them for every
            // instance. Dictionaries already cached in spellDictionaryColl are not cleared and
            // keep being returned for their language ids until evicted.
            dictionaryDataColl = dictItem;
            customDictionaryPath = customDicPath;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SpellChecker" /> class with specified Spell check dictionary collection.
        /// </summary>
        /// <remarks>
        /// This constructor is deprecated and will no longer be used.
        /// Please use SpellChecker(List<DictionaryData> dictItem, string customDicPath) instead.
        /// </remarks>
        [Obsolete("This constructor is deprecated and will no longer be used. Please use SpellChecker(List<DictionaryData> dictItem, string customDicPath)")]
        public SpellChecker(List<SpellCheckDictionary> dictItem)
        {
            suggestions = new List<string>();
            this.spellCollection = new List<SpellInfo>();
            if (dictItem != null && dictItem.Count > 0)
            {
                customDictionaryPath = dictItem[0].CustomDicPath;
            }

            // The caller's list object becomes the cache itself rather than a copy, so
            // LoadDictionary's eviction and AddNewWord's removal change that list. The custom
            // dictionary path is taken from its first element only.
            spellDictionaryColl = dictItem;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SpellChecker"/> class with the specified serialization info and streaming context.
        /// </summary>
        /// <param name="info">The serialization information.</param>
        /// <param name="context">The streaming context.</param>
        protected SpellChecker(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info cannot be null.");
            }
        }

        /// <summary>
        /// Initialize method with specified dictionary data collection and custom dictionary path.
        /// </summary>
        /// <param name="dictionaryColl">List of DictionaryData</param>
        /// <param name="customDicPath">File path of the custom dictionary</param>
        /// <param name="dictionaryCacheLimit">Stores the dictionaries collection in memory for a time.</param>
#pragma warning disable SA1600 // Elements should be documented
        public static void InitializeDictionaries(List<DictionaryData> dictionaryColl, string customDicPath, int dictionaryCacheLimit)
#pragma warning restore SA1600 // Elements should be documented
        {
            // The checks run in this order, and each throws before anything is assigned, so a
            // rejected call leaves the previous static configuration in place. Cached dictionaries
            // are not flushed: lowering the limit from 3 to 1 with three cached takes effect on
            // the next cache miss, when LoadDictionary evicts until a slot is free.
            if (dictionaryCacheLimit <= 0)
            {
              throw new InvalidOperationException("Dictionary cache limit must be greater than zero");
            }

            if(dictionaryColl == null || (dictionaryColl != null && dictionaryColl.Count == 0))
            {
                throw new InvalidOperationException("DictionaryData collection should contain atleast one element");
            }

            // File.Exists also returns false for a null or empty path, so a missing custom
            // dictionary path is rejected here as well.
            if(!File.Exists(customDicPath))
            {
                throw new FileNotFoundException("Could not find file " + customDicPath);
            }

            dictionaryDataColl = dictionaryColl;
            customDictionaryPath = customDicPath;
            dictionariesCacheLimit = dictionaryCacheLimit;
        }

        /// <summary>
        /// Checks whether the requested text has any errors.
        /// </summary>
        /// <param name="languageID">The identifier for a language</param>
        /// <param name="data">The data that needs to be checked.</param>
        /// <param name="checkSpelling">If set to true, spell errors are checked.</param>
        /// <param name="checkSuggestion">If set to true, spelling suggestions are checked.</param>
        /// <param name="addWord">If set to true, spelling suggestions are added.</param>
#pragma warning disable SA1600 // Elements should be documented
        public void GetSuggestions(int languageID, string data, bool checkSpelling, bool checkSuggestion, bool addWord)
#pragma warning restore SA1600 // Elements should be documented
        {
            // Returning before any field is reset means an empty call leaves hasSpellingError,
            // suggestions and formattedText as the previous call left them.
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            // LoadDictionary returns null when no DictionaryData has this language id. The call
            // then does nothing, and the earlier results stay in the fields.
            SpellCheckDictionary spellCheckDictionary = LoadDictionary(languageID);
            if (spellCheckDictionary != null)
            {
                // Passing false and null keeps this overload on the shared dictionary: uppercase
                // words are never skipped, and added words go to AddWordToDictionary rather than
                // to a user dictionary.
                this.GetSuggestions(spellCheckDictionary, data, checkSpelling, checkSuggestion, addWord, false, null);
            }
        }

        /// <summary>
        /// Checks whether the requested text has any errors.
        /// </summary>
        /// <param name="spellCheckData">The object containing the data for spell checking.</param>
        public void GetSuggestions(SpellCheckOptions spellCheckData)
        {
            // Unlike the overload above, this one forwards IgnoreUppercase and UserName. A
            // non-empty UserName routes both lookups and added words through the per-user
            // dictionary.
            if (string.IsNullOrEmpty(spellCheckData.Text))
            {
                return;
            }

            SpellCheckDictionary spellCheckDictionary = LoadDictionary(spellCheckData.LanguageId);
            if (spellCheckDictionary != null)
            {
                this.GetSuggestions(spellCheckDictionary, spellCheckData.Text, spellCheckData.CheckSpelling, spellCheckData.EnableSuggestions, spellCheckData.AddWord, spellCheckData.IgnoreUppercase, spellCheckData.UserName);
            }
        }

        /// <summary>
        /// Checks the spelling of every word in the given text.
        /// </summary>
        /// <param name="languageID">The identifier for a language</param>
        /// <param name="textToCheck">The text that needs to be checked.</param>
        public void CheckSpelling(int languageID, string textToCheck)
        {
            // The empty-text return happens before spellCollection is replaced, so a previous
            // call's results remain readable. The private overload it delegates to does the
            // splitting and the per-word checks.
            if (string.IsNullOrEmpty(textToCheck))
            {
                return;
            }

            this.CheckSpelling(languageID, textToCheck, false, null);
        }

        /// <summary>
        /// Checks the spelling of every word in the given text.
        /// </summary>
        /// <param name="spellCheckerData">spellCheckerData</param>
        public void CheckSpelling(SpellCheckOptions spellCheckerData)
        {
            // Same flow as the overload above, with IgnoreUppercase and UserName taken from the
            // options.
            if (string.IsNullOrEmpty(spellCheckerData.Text))
            {
                return;
            }

            this.CheckSpelling(spellCheckerData.LanguageId, spellCheckerData.Text, spellCheckerData.IgnoreUppercase, spellCheckerData.UserName);
        }

        /// <summary>
        /// Adds a new word to the dictionary file, with the affix rules that produce the given word forms.
        /// </summary>
        /// <param name="dicPath">Path of the dictionary file.</param>
        /// <param name="affPath">Path of the affix file.</param>
        /// <param name="rootWord">The word to add.</param>
        /// <param name="possibleWords">Word forms derived from the root word.</param>
        public void AddNewWord(string dicPath, string affPath, string rootWord, string[] possibleWords)
        {
            // Nothing is written when the dictionary file does not exist. Otherwise the word is
            // appended as a new line and the cached dictionary built from the same path is
            // dropped, so the next lookup for that language rebuilds it from the changed file.
            if (!File.Exists(dicPath))
            {
                return;
            }

            // The root is kept in a field for the affix branch below. An empty argument leaves the
            // field at its previous value, which the last line of this method resets to empty.
            if (!string.IsNullOrEmpty(rootWord))
            {
                this.rootWord = rootWord;
            }

            // Without word forms or an affix file no flags can be derived, so the argument is
            // written as a bare line.
            if (possibleWords == null || !File.Exists(affPath))
            {
                using (StreamWriter file = File.AppendText(dicPath))
                {
                    file.WriteLine(rootWord);
                }
            }
            else
            {
                // A separate SpellCheckDictionary is parsed from both files only to read their
                // affix rules; it is not added to the cache.
                DictionaryData dictionary = new DictionaryData() { DictionaryPath = dicPath, AffixPath = affPath };
                SpellCheckDictionary dict = new SpellCheckDictionary(dictionary);
                StringBuilder possibleRules = new StringBuilder();
                // ConstructRule matches each form against the rules and returns the flag of a
                // prefix or suffix rule that turns the root into that form, or null. Flags are
                // concatenated without separators, each appended only when the text so far does
                // not already contain it. For root "walk" with forms licensed by flags D and G,
                // the line written is "walk/DG".
                foreach (string suggestedWord in possibleWords)
                {
                    string rule = ConstructRule(this.rootWord, suggestedWord, dict);
                    if ((rule != null && possibleRules.Length == 0) || (rule != null && possibleRules.Length > 0 && !possibleRules.ToString().Contains(rule)))
                    {
                        possibleRules.Append(rule);
                    }
                }

                using (StreamWriter file = File.AppendText(dicPath))
                {
                    string wordsToAdd = this.rootWord;
                    // A root with no derivable flag is written without the slash, the same as in
                    // the bare-word branch.
                    if (!string.IsNullOrEmpty(possibleRules.ToString()))
                    {
                        wordsToAdd = this.rootWord + "/" + possibleRules.ToString();
                    }

                    file.WriteLine(wordsToAdd);
                }
            }

            // The lock is needed because spellDictionaryColl is static, and LoadDictionary may be
            // iterating or changing it on another thread.
            lock (GetDictionaryLock)
            {
                SpellCheckDictionary spellDictToRemove = GetDictionary(dicPath);
                if (spellDictToRemove != null)
                {
                    spellDictionaryColl.Remove(spellDictToRemove);
                }
            }

            this.rootWord = string.Empty;
        }

        /// <summary>
        /// Write the data of SpellChecker instance to the serialization info.
        /// </summary>
        /// <param name="info">The serialization information to be populated with data.</param>
        /// <param name="context">The destination context of the serialization.</param>
#pragma warning disable CA1033 // Interface methods should be callable by child types
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Validates the argument, then hands off to the protected virtual overload so a
            // derived class can add its own values.
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            GetObjectData(info, context);
        }
#pragma warning restore CA1033 // Interface methods should be callable by child types

        // Suggestion
        internal static bool CheckReverseSubset(string value, string word)
        {
            // value is an affix written backwards (see SpellCheckDictionary.Reversed), so value[0]
            // is compared with the last character of word, value[1] with the one before, and so
            // on; '.' in value matches any character. With value "de" and word "walked", 'd' and
            // 'e' match the last two letters, so the result is true. A value longer than word
            // fails at once.
            if (word.Length < value.Length)
            {
                return false;
            }

            int index = 0;
            int position = word.Length - 1;

            while (index < value.Length)
            {
                if (value[index] != '.')
                {
                    if (value[index] != word[position])
                    {
                        return false;
                    }
                }

                index++;
                position--;
            }

            return true;
        }

        /// <summary>
        /// Write the data of spellcheck instance to the serialization info.
        /// </summary>
        /// <param name="info">The serialization information to be populated with data.</param>
        /// <param name="context">The destination context of the serialization.</param>
        protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only these three values are written; the cached dictionaries, formattedText and the
            // working fields are not part of the serialized state.
            info.AddValue("SpellCollection", this.spellCollection);
            info.AddValue("HasSpellingError", this.hasSpellingError);
            info.AddValue("Suggestions", this.suggestions);
        }

        /// <summary>
        /// Holding the lock across lookup, eviction and build means two callers that miss the cache
        /// for the same language cannot both build and add it. No thread changes the list while
        /// another iterates it.
        /// </summary>
        private static SpellCheckDictionary LoadDictionary(int language)
        {
            lock (GetDictionaryLock)
            {
                SpellCheckDictionary spellCheckerDictionary = GetDictionary(language);
                if (spellCheckerDictionary != null)
                {
                    return spellCheckerDictionary;
                }

                // Eviction is first in, first out by load order, not by use, and it runs before
                // the matching DictionaryData is searched. With a limit of 1 and English cached,
                // asking for French removes English and builds French. Asking for a language with
                // no DictionaryData also removes English, and then null is returned.
                while (dictionariesCacheLimit <= spellDictionaryColl.Count)
                {
                    spellDictionaryColl.RemoveAt(0);
                }

                foreach (DictionaryData dictionary in dictionaryDataColl)
                {
                    if (dictionary.LanguadeID == language)
                    {
                        // The personal path is written into the shared DictionaryData object
                        // itself. The fallback therefore sticks for later builds of this language
                        // and is visible to whoever owns the list.
                        if (string.IsNullOrEmpty(dictionary.PersonalDictPath) && !string.IsNullOrEmpty(customDictionaryPath))
                        {
                            dictionary.PersonalDictPath = customDictionaryPath;
                        }

                        // Only the first DictionaryData with this language id is used; the break
                        // ends the search.
                        spellCheckerDictionary = new SpellCheckDictionary(dictionary);
                        spellDictionaryColl.Add(spellCheckerDictionary);
                        break;
                    }
                }

                return spellCheckerDictionary;
            }
        }

        /// <summary>
        /// Returns the cached dictionary for the language id. It first merges the custom dictionary
        /// file when that file's UTC write time differs from the stored LastModified, adding each
        /// non-empty line that is not yet a key of DictionaryTable as a word with no flags. It is
        /// called only from LoadDictionary while GetDictionaryLock is held, since it can change a
        /// shared dictionary.
        /// </summary>
        private static SpellCheckDictionary GetDictionary(int language)
        {
            foreach (SpellCheckDictionary dictionary in spellDictionaryColl)
            {
                if (language == dictionary.LanguageID)
                {
                    DateTime newModifiedDate = File.GetLastWriteTimeUtc(dictionary.CustomDicPath);
                    if (dictionary.LastModified != newModifiedDate)
                    {
                        string allLines = File.ReadAllText(dictionary.CustomDicPath);
                        if (!string.IsNullOrEmpty(allLines))
                        {
                            // Splitting on CRLF as well as LF keeps the carriage return of Windows
                            // line endings out of the words. Lines are not trimmed, so trailing
                            // spaces stay part of a word.
                            string[] wordCollection = allLines.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToArray();
                            foreach (string word in wordCollection)
                            {
                                if (!dictionary.DictionaryTable.Keys.Contains(word))
                                {
                                    dictionary.AddWord(word, new string[0]);
                                    dictionary.LastModified = newModifiedDate;
                                }
                            }
                        }
                    }

                    return dictionary;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches by exact, case-sensitive path string and does no file refresh. AddNewWord calls
        /// it under the lock to find the cached copy to drop.
        /// </summary>
        private static SpellCheckDictionary GetDictionary(string dicPath)
        {
            foreach (SpellCheckDictionary dictionary in spellDictionaryColl)
            {
                if (dicPath == dictionary.DictionaryPath)
                {
                    return dictionary;
                }
            }

            return null;
        }

        /// <summary>
        /// Tests an affix condition. Empty text never passes, a null pattern means the entry has no
        /// condition, and otherwise the pattern must match. With a pattern requiring a final 'y',
        /// "carry" passes and "walk" does not.
        /// </summary>
        private static bool CheckCondition(Regex pattern, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (pattern != null && !pattern.IsMatch(text))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks that value matches the start of word, with '.' in value standing for any
        /// character. "un" against "undo" is true, "re" against "undo" is false, and a value longer
        /// than the word is always false. Used to pre-select prefix entries by their added text.
        /// </summary>
        private static bool CheckSubset(string value, string word)
        {
            if (value.Length > word.Length)
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != '.' && value[i] != word[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a prefixed form of a dictionary word. The word must be longer than the entry's
        /// removal text, satisfy its condition and start with that text; the removal text is then
        /// cut off and Add is put in front. With Add "un" and nothing to remove, "do" becomes
        /// "undo". An empty result means the entry does not apply, and callers skip it. The removal
        /// Regex's pattern text is used as plain characters.
        /// </summary>
        private static string PrefixAdd(Entry entry, string word)
        {
            string add = entry.Add;
            string remove = entry.Remove != null ? entry.Remove.ToString() : string.Empty;

            if (word.Length > remove.Length && (entry.Match == null || entry.Match.IsMatch(word)))
            {
                if (remove.Length == 0 || word.StartsWith(remove, StringComparison.Ordinal))
                {
                    return add + word.Substring(remove.Length, word.Length - remove.Length);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Suffix counterpart of PrefixAdd: the removal text must end the word; it is cut off and
        /// Add is appended. With Remove "y" and Add "ied", "carry" becomes "carr" + "ied" =
        /// "carried". Returns an empty string when the word is too short, fails the condition or
        /// lacks the ending.
        /// </summary>
        private static string SuffixAdd(Entry entry, string word)
        {
            string add = entry.Add;
            string remove = entry.Remove != null ? entry.Remove.ToString() : string.Empty;

            if (word.Length > remove.Length && (entry.Match == null || entry.Match.IsMatch(word)))
            {
                if (remove.Length == 0 || word.Substring(word.Length - remove.Length).Equals(remove, StringComparison.Ordinal))
                {
                    return word.Substring(0, word.Length - remove.Length) + add;
                }
            }

            return string.Empty;
        }

        // Suggestion
        private static int GetCommonSubSequenceLength(string text1, string text2)
        {
            // Counts a common subsequence by walking the step table from its last cell. A 1 counts
            // one character and steps diagonally, a 0 steps up a row, and the walk ends on
            // reaching row or column zero. For "abc" against "abc" every step is diagonal and the
            // count is 3. NGramSuggestion uses the count as a closeness score.
            LongestCommonSubSequence(text1, text2, out int row, out int lastColumn, out int[] commonArray);
            if (commonArray == null)
            {
                return 0;
            }

            int column = lastColumn;
            int count = 0;
            while ((row != 0) && (column != 0))
            {
                if (commonArray[row * (lastColumn + 1) + column] == 1)
                {
                    count++;
                    row--;
                    column--;
                }
                else if (commonArray[row * (lastColumn + 1) + column] == 0)
                {
                    row--;
                }
                else
                {
                    column--;
                }
            }

            return count;
        }

        /// <summary>
        /// Fills two flat tables of (length1 + 1) × (length2 + 1) cells; cell (i, j) sits at i ×
        /// (length2 + 1) + j, and row and column zero stay 0. lengths holds the common-subsequence
        /// length of the first i characters of text1 and the first j of text2. commonArray holds
        /// the step code read back by GetCommonSubSequenceLength. Comparison is case-sensitive, and
        /// memory grows with the product of the two lengths.
        /// </summary>
        private static void LongestCommonSubSequence(string text1, string text2, out int length1, out int length2, out int[] commonArray)
        {
            length1 = text1.Length;
            length2 = text2.Length;

            int rowWidth = length2 + 1;

            int[] lengths = new int[(length1 + 1) * rowWidth];
            commonArray = new int[(length1 + 1) * rowWidth];

            for (int i = 1; i <= length1; i++)
            {
                int previousRow = i - 1;
                for (int j = 1; j <= length2; j++)
                {
                    int cell = (i * rowWidth) + j;
                    int previousColumn = j - 1;
                    int previousRowStart = previousRow * rowWidth;
                    // Equal characters extend the diagonal neighbour by one. Otherwise the larger
                    // of the upper and left neighbours is carried over, with ties going to the
                    // upper one.
                    if (text1[previousRow] == text2[previousColumn])
                    {
                        lengths[cell] = lengths[previousRowStart + previousColumn] + 1;
                        commonArray[cell] = 1;
                    }
                    else
                    {
                        int upLength = lengths[previousRowStart + j];
                        int leftLength = lengths[cell - 1];

                        if (upLength >= leftLength)
                        {
                            lengths[cell] = upLength;
                            commonArray[cell] = 0;
                        }
                        else
                        {
                            lengths[cell] = leftLength;
                            commonArray[cell] = 1;
                        }
                    }
                }
            }
        }

        // Suggestion

        private static int GetCommonCharacterPositions(string text1, string text2, ref bool isSwap)
        {
            // Compares text1 position by position with a lowercased text2, up to the shorter
            // length, counting equal positions and remembering the first two that differ. isSwap
            // is true only when both strings have the same length, exactly two positions differ
            // and those two characters are crossed. "form" against "from" differs at indexes 1 and
            // 2 with 'o' and 'r' exchanged, so isSwap is true and 2 is returned. text1 itself is
            // not lowercased.
            string lowerText2 = text2.ToLower();
            int matches = 0;
            int mismatches = 0;
            int firstMismatch = 0;
            int secondMismatch = 0;

            int i = 0;

            while ((i < lowerText2.Length) && (i < text1.Length))
            {
                if (text1[i] == lowerText2[i])
                {
                    matches++;
                }
                else
                {
                    if (mismatches == 0)
                    {
                        firstMismatch = i;
                    }
                    else if (mismatches == 1)
                    {
                        secondMismatch = i;
                    }

                    mismatches++;
                }

                i++;
            }

            // The length and mismatch-count tests come first, so the recorded mismatch indexes are
            // only read when exactly two mismatches exist.
            isSwap = (((mismatches == 2) && (i == lowerText2.Length)) && (i == text1.Length)) && ((text1[firstMismatch] == lowerText2[secondMismatch]) && (text1[secondMismatch] == lowerText2[firstMismatch]));
            return matches;
        }

        /// <summary>
        /// Returns the length of the common prefix, except that a differing first character gives
        /// 0. Only the first character is compared case-insensitively, and only by lowering text2;
        /// later characters must match exactly. "hello" against "Help" passes on 'h'/'H', matches
        /// 'e' and 'l', stops at 'l'/'p' and returns 3. Both strings must be non-empty.
        /// </summary>
        private static int GetLeftStringIndex(string text1, string text2)
        {
            if ((text1[0] != text2[0]) && (text1[0] != char.ToLower(text2[0])))
            {
                return 0;
            }

            int minLength = Math.Min(text1.Length, text2.Length);
            int index = 1;

            while ((index < minLength) && (text1[index] == text2[index]))
            {
                index++;
            }

            return index;
        }

        /// <summary>
        /// Scores how many n-grams of text1, for lengths 1 to n, occur in text2. Lowering lowers
        /// text2 only, so callers pass an already lowercase text1. LongerWorst penalises text2 for
        /// being more than two characters longer; Mismatch penalises a length difference of more
        /// than two either way. A penalty of zero or less is ignored. With a 5-character text1, a
        /// 9-character text2 and LongerWorst, 2 is subtracted. An empty text2 scores 0.
        /// </summary>
        private static int NGramMethod(string text1, int n, string text2, NGramOption option)
        {
            if (text2.Length == 0)
            {
                return 0;
            }

            if (HasFlag(option, NGramOption.Lowering))
            {
                text2 = text2.ToLower();
            }

            int result;
            if (HasFlag(option, NGramOption.Weighted))
            {
                result = FindNGramWeighted(n, text1, text2);
            }
            else
            {
                result = FindNGramNonWeighted(n, text1, text2);
            }

            int penalty;
            if (HasFlag(option, NGramOption.LongerWorst))
            {
                penalty = ((text2.Length - text1.Length) - 2);
            }
            else if (HasFlag(option, NGramOption.Mismatch))
            {
                penalty = (Math.Abs(text2.Length - text1.Length) - 2);
            }
            else
            {
                penalty = 0;
            }

            if (penalty > 0)
            {
                result -= penalty;
            }

            return result;
        }

        /// <summary>
        /// Each gram of each length from 1 to n earns 1 when it occurs anywhere in text2. A missing
        /// gram costs 2 at the first or last position and 1 elsewhere. For "cat" against "cut" with
        /// n = 2: c +1, a −1, t +1 gives 1; "ca" and "at" are both missing at the ends, −2 each, so
        /// the score is −3. Gram lengths above text1's length add nothing.
        /// </summary>
        private static int FindNGramWeighted(int n, string text1, string text2)
        {
            int score = 0;
            int lastIndex = text1.Length - 1;
            for (int i = 0; i <= lastIndex; i++)
            {
                if (text2.Contains(text1[i].ToString()))
                {
                    score++;
                }
                else if ((i == 0) || (i == lastIndex))
                {
                    score -= 2;
                }
                else
                {
                    score--;
                }
            }

            for (int j = 2; j <= n; j++)
            {
                int gramScore = 0;
                int lastStart = text1.Length - j;
                for (int k = 0; k <= lastStart; k++)
                {
                    if (text2.Contains(text1.Substring(k, j)))
                    {
                        gramScore++;
                    }
                    else if ((k == 0) || (k == lastStart))
                    {
                        gramScore -= 2;
                    }
                    else
                    {
                        gramScore--;
                    }
                }

                score += gramScore;
            }

            return score;
        }

        /// <summary>
        /// Adds up the matched grams for each length, but stops moving to a longer gram length once
        /// the previous length matched fewer than two grams. For "cat" against "cart" with n = 3,
        /// all three letters match (3). Of "ca" and "at" only "ca" matches (1), so length 3 is
        /// never tried and the total is 4.
        /// </summary>
        private static int FindNGramNonWeighted(int n, string text1, string text2)
        {
            int matches = 0;
            for (int i = 0; i < text1.Length; i++)
            {
                if (text2.Contains(text1[i].ToString()))
                {
                    matches++;
                }
            }

            int total = matches;
            for (int j = 2; (j <= n) && (matches >= 2); j++)
            {
                int gramMatches = 0;
                int lastStart = text1.Length - j;
                for (int k = 0; k <= lastStart; k++)
                {
                    if (text2.Contains(text1.Substring(k, j)))
                    {
                        gramMatches++;
                    }
                }

                matches = gramMatches;
                total += matches;
            }

            return total;
        }

        /// <summary>
        /// NGramOption values are combined with |; a flag counts as set only when all its bits are
        /// present in option.
        /// </summary>
        private static bool HasFlag(NGramOption option, NGramOption flag)
        {
            return (option & flag) == flag;
        }

        // Suggestion
        private static void SwapString(StringBuilder stringBuilder, int index1, int index2)
        {
            char tempChar = stringBuilder[index1];
            stringBuilder[index1] = stringBuilder[index2];
            stringBuilder[index2] = tempChar;
        }

        /// <summary>
        /// Trims whitespace, then strips runs of the listed punctuation, digits, curly quotes,
        /// dashes and box characters from both ends; characters inside the word are kept.
        /// "(Hello2)," becomes "Hello". Because '.' is in the set, a trailing period is removed,
        /// which is why CheckSpelling records it before calling this.
        /// </summary>
        private static string FormatText(string text)
        {
            text = Regex.Replace(text, "^[\\s]*", string.Empty);
            text = Regex.Replace(text, "[\\s]*$", string.Empty);
            text = Regex.Replace(text, @"^[#@!~\$%^&\*\(\)\-_\+\.=\{\}\[\]:;,<>\?'\\\""\“\”\//0123456789\u2013\u2610\u2611\u2612\u25A1]+", string.Empty);
            text = Regex.Replace(text, @"[#@!~\$%^&\*\(\)\-_\+\.=\{\}\[\]:;,<>\?'\\\""\“\”\//0123456789\u2013\u2610\u2611\u2612\u25A1]+$", string.Empty);
            return text;
        }

        /// <summary>
        /// Any digit anywhere makes the text count as numeric, so CheckSpelling treats "abc1" and
        /// "2nd" as correctly spelled. char.IsDigit accepts every Unicode decimal digit, not only 0
        /// to 9.
        /// </summary>
        private static bool CheckForNumerics(string text)
        {
            Regex r = new Regex("^[0-9]+$");
            if (r.IsMatch(text))
            {
                return true;
            }

            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsDigit(text[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The length check keeps a lone « from being stripped. "«»" becomes an empty string, which
        /// CheckSpelling then accepts.
        /// </summary>
        private static string ExtractPlaceholderText(string text)
        {
            if (text.Length >= 2 && text[0] == '\u00AB' && text[text.Length - 1] == '\u00BB')
            {
                // Extract the text inside "«...»"
                return text.Substring(1, text.Length - 2);
            }

            return text;
        }

        /// <summary>
        /// Prepares the word returned in SpellInfo.Text. Unlike FormatText it keeps digits, and '.'
        /// is stripped only at the start, so a trailing period stays. A quoted word followed by a
        /// comma loses the quotes and the comma, while "3rd." is unchanged. Whitespace-only input
        /// gives an empty string.
        /// </summary>
        private static string ReplaceSymbols(string text)
        {
            text = text.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                text = Regex.Replace(text, @"^[#@!~\$%^&\*\(\)\-_\+\.=\{\}\[\]:;,<>\?'\\\""\“\”\//\u2013\u2610\u2611\u2612\u25A1]+", string.Empty);
                text = Regex.Replace(text, @"[#@!~\$%^&\*\(\)\-_\+\=\{\}\[\]:;,<>\?'\\\""\“\”\//\u2013\u2610\u2611\u2612\u25A1]+$", string.Empty);
                return text;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the flag of a rule that turns rootWord into word. Prefixes are tried first and
        /// suffixes only when no prefix fits; the result is null when neither does.
        /// </summary>
        private static string ConstructRule(string rootWord, string word, SpellCheckDictionary spellCheckDictionary)
        {
            string rule = TestPrefix(rootWord, word, spellCheckDictionary);
            if (rule == null)
            {
                rule = TestSuffix(rootWord, word, null, null, false, spellCheckDictionary);
            }

            return rule;
        }

        /// <summary>
        /// This function checks if the given word must be forbidden using the given prefix description "Entry".
        /// </summary>
        /// <param name="rootWord">Root Word</param>
        /// <param name="word">Actual Word</param>
        /// <param name="spellCheckDictionary">Dictionary Instance</param>
        /// <returns>Prefix rule</returns>
        private static string TestPrefix(string rootWord, string word, SpellCheckDictionary spellCheckDictionary)
        {
            // Used while adding a word. Gathers the prefix entries indexed under word's first
            // character whose added text begins the word, then returns the first flag that
            // TestWordPrefix confirms. word must be non-empty. The order in which the index yields
            // entries decides which flag wins when several rules fit.
            List<Dictionary<string, Entry>> preCondition = new List<Dictionary<string, Entry>>();

            if (spellCheckDictionary.PrefixIndexedByKey != null && spellCheckDictionary.PrefixIndexedByKey.TryGetValue(word[0], out Dictionary<string, Rule>? dictionary))
            {
                foreach (KeyValuePair<string, Rule> item in dictionary)
                {
                    foreach (Entry entry in item.Value.Entries)
                    {
                        if (CheckSubset(entry.Add, word))
                        {
                            // Each candidate is wrapped in a one-pair dictionary so its rule flag
                            // travels with the entry; the list keeps the index order.
                            preCondition.Add(new Dictionary<string, Entry>() { { item.Key, entry } });
                        }
                    }
                }
            }

            foreach (Dictionary<string, Entry> condition in preCondition)
            {
                string key = condition.Keys.ElementAt(0);
                Entry prefixEntry = condition.Values.ElementAt(0);
                // When both compound flags are defined, an entry is skipped if its continuation
                // classes include the compound-only flag or lack the compound-permit flag. Entries
                // without continuation classes are always tried.
                if (spellCheckDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && spellCheckDictionary.Flag.RuleTypes.ContainsKey("COMPOUNDPERMITFLAG"))
                {
                    string onlyincompoundValue = spellCheckDictionary.Flag.RuleTypes["ONLYINCOMPOUND"];
                    string compoundpermitValue = spellCheckDictionary.Flag.RuleTypes["COMPOUNDPERMITFLAG"];
                    if (prefixEntry.ContinuationClasses != null && (prefixEntry.ContinuationClasses.Contains(onlyincompoundValue) || !prefixEntry.ContinuationClasses.Contains(compoundpermitValue)))
                    {
                        continue;
                    }
                }

                string wordPrefix = TestWordPrefix(rootWord, key, prefixEntry, word, spellCheckDictionary);

                if (wordPrefix != null)
                {
                    return wordPrefix;
                }
            }

            return null;
        }

        /// <summary>
        /// This function checks if the given word with prefix must be accepted using the given prefix description "Entry" and the suffix description "mySfx".
        /// Note that This method is one of the basic methods for affix manager.
        /// </summary>
        /// <param name="rootWord">Root Word</param>
        /// <param name="prefixFlag">Prefix Flag</param>
        /// <param name="entry">Entry</param>
        /// <param name="word">Actual Word</param>
        /// <param name="spellCheckDictionary">Dictionary Instance</param>
        /// <returns>Prefix Rule</returns>
        private static string TestWordPrefix(string rootWord, string prefixFlag, Entry entry, string word, SpellCheckDictionary spellCheckDictionary)
        {
            // Recovers the stem by dropping the prefix's added text and putting back its removal
            // text: with Add "un" and nothing removed, "undo" gives "do". If the stem passes the
            // condition and equals rootWord, the prefix flag is returned. This happens only when
            // the entry has no continuation classes, or they omit the NEEDAFFIX flag the
            // dictionary defines. Otherwise the stem is tried with suffixes in cross-product mode.
            if (word.Length - entry.Add.Length > 0)
            {
                string stem;
                string remove = entry.Remove == null ? string.Empty : entry.Remove.ToString();
                string extension = word.Substring(entry.Add.Length);
                if (string.IsNullOrEmpty(remove))
                {
                    stem = extension;
                }
                else if (string.IsNullOrEmpty(extension))
                {
                    stem = remove;
                }
                else
                {
                    stem = remove + extension;
                }

                if (CheckCondition(entry.Match, stem))
                {
                    if (stem == rootWord)
                    {
                        if (entry.ContinuationClasses == null || (entry.ContinuationClasses != null && spellCheckDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && !entry.ContinuationClasses.Contains(spellCheckDictionary.Flag.RuleTypes["NEEDAFFIX"])))
                        {
                            return prefixFlag;
                        }
                    }

                    string wordSuffix = TestSuffix(rootWord, stem, prefixFlag, entry, true, spellCheckDictionary);
                    if (wordSuffix != null)
                    {
                        return wordSuffix;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// This function checks whether word can be found in the dictionary spell checker.
        /// </summary>
        /// <param name="rootWord">IsRoot</param>
        /// <param name="word">Word</param>
        /// <param name="prefixFlag">Prefix Flag</param>
        /// <param name="prefixEntry">Prefix Entry</param>
        /// <param name="isCrossProduct">isCrossProduct</param>
        /// <param name="spellCheckDictionary">Dictionary</param>
        /// <returns>Return Dictionary with Spell suffix</returns>
        private static string TestSuffix(string rootWord, string word, string prefixFlag, Entry prefixEntry, bool isCrossProduct, SpellCheckDictionary spellCheckDictionary)
        {
            // Suffix search shared by ConstructRule and TestWordPrefix. nextAffix becomes true
            // when a prefix entry is given and it either has no continuation classes or they omit
            // the defined NEEDAFFIX flag. Candidates are the suffix entries indexed under word's
            // last character whose reversed added text matches the word's end. From ConstructRule,
            // prefixEntry is null and isCrossProduct false, so every candidate is tested.
            bool nextAffix = false;
            string checkCompoundFlag = string.Empty;
            if (spellCheckDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND"))
            {
                checkCompoundFlag = spellCheckDictionary.Flag.RuleTypes["ONLYINCOMPOUND"];
            }

            if (prefixEntry != null && prefixEntry.ContinuationClasses != null && spellCheckDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX"))
            {
                string needAffix = spellCheckDictionary.Flag.RuleTypes["NEEDAFFIX"];
                nextAffix = !prefixEntry.ContinuationClasses.Contains(needAffix);
            }
            else if (prefixEntry != null && prefixEntry.ContinuationClasses == null)
            {
                nextAffix = true;
            }

            List<Dictionary<string, Entry>> preCondition = new List<Dictionary<string, Entry>>();

            if (spellCheckDictionary.SuffixIndexedByKey != null && spellCheckDictionary.SuffixIndexedByKey.TryGetValue(word[word.Length - 1], out Dictionary<string, Rule>? dictionary))
            {
                foreach (KeyValuePair<string, Rule> item in dictionary)
                {
                    foreach (Entry entry in item.Value.Entries)
                    {
                        if (CheckReverseSubset(SpellCheckDictionary.Reversed(entry.Add), word))
                        {
                            preCondition.Add(new Dictionary<string, Entry>() { { item.Key, entry } });
                        }
                    }
                }
            }

            foreach (Dictionary<string, Entry> suffix in preCondition)
            {
                string key = suffix.Keys.ElementAt(0);
                Entry entry = suffix.Values.ElementAt(0);

                // A candidate is tested when there is no prefix context, when the prefix allows a
                // further affix, or when the suffix's own continuation classes omit the NEEDAFFIX
                // flag.
                if (((!isCrossProduct && prefixEntry == null) || nextAffix) || (entry.ContinuationClasses != null && spellCheckDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && !entry.ContinuationClasses.Contains(spellCheckDictionary.Flag.RuleTypes["NEEDAFFIX"])))
                {
                    string suffixRule = TestWordSuffix(rootWord, key, entry, word, prefixFlag, prefixEntry, checkCompoundFlag, isCrossProduct, spellCheckDictionary);

                    if (suffixRule != null)
                    {
                        return suffixRule;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// This function checks whether word can be found in the dictionary spell checker with suffix.
        /// </summary>
        /// <param name="rootWord">Root Word</param>
        /// <param name="affixKey">Affix Key</param>
        /// <param name="entry">Entry</param>
        /// <param name="word">Dictionary word</param>
        /// <param name="prefixFlag">Prefix Flag</param>
        /// <param name="prefixEntry">Prefix Entry</param>
        /// <param name="checkCompoundFlag">Compound Flag</param>
        /// <param name="isCrossProduct">Cross Product</param>
        /// <param name="spellCheckDictionary">Dictionary</param>
        /// <returns>Suffix Rule</returns>
        private static string TestWordSuffix(string rootWord, string affixKey, Entry entry, string word, string prefixFlag, Entry prefixEntry, string checkCompoundFlag, bool isCrossProduct, SpellCheckDictionary spellCheckDictionary)
        {
            // Recovers the root by cutting the suffix's added text off the end and appending the
            // removal pattern's text with its '$' anchors removed: Add "ied" with Remove "y$"
            // turns "carried" into "carr" + "y" = "carry". A missing condition or removal becomes
            // an empty Regex, which matches anything and adds no text. The flag is returned when
            // the root equals rootWord, or when the prefix's continuation classes carry this
            // suffix flag. In cross-product mode, the suffix's continuation classes must also
            // carry the prefix flag.
            int wordLength = word.Length - entry.Add.Length;

            Regex pattern = entry.Match == null ? new Regex(string.Empty) : entry.Match;

            if (wordLength > 0)
            {
                Regex remove = entry.Remove == null ? new Regex(string.Empty) : entry.Remove;
                string extractWord = word.Substring(0, wordLength) + remove.ToString().Replace("$", string.Empty);
                if (pattern.IsMatch(extractWord))
                {
                    if (extractWord == rootWord || (prefixEntry != null && prefixEntry.ContinuationClasses != null && prefixEntry.ContinuationClasses.Contains(affixKey)))
                    {
                        if (!isCrossProduct || (prefixEntry != null && entry.ContinuationClasses != null && entry.ContinuationClasses.Contains(prefixFlag)))
                        {
                            return affixKey;
                        }
                    }
                }
            }

            return null;
        }

        // Suggestion
        private void CheckDoubleCharacters(List<string> suggestions, string word)
        {
            // Catches a pair of letters typed twice in a row, found as characters equal to the one
            // two positions back. In "vacacation", index 3 repeats index 1 and index 4 repeats
            // index 2. At the second repeat (i = 4), characters 3 and 4 are cut, giving "vac" +
            // "ation" = "vacation". Words under five characters are skipped.
            if (word.Length < 5)
            {
                return;
            }

            int counter = -1;
            int repeats = 0;
            StringBuilder sb = new StringBuilder(word.Length);
            for (int i = 2; i < word.Length; i++)
            {
                if (word[i] == word[i - 2])
                {
                    repeats++;
                    // A run is acted on once it reaches two repeats with i at least 4, or three
                    // repeats. The run restarts after each attempt, so later doubled pairs are
                    // tried on their own.
                    if ((repeats == 3) || ((repeats == 2) && (i >= 4)))
                    {
                        sb.Clear();
                        sb.Append(word, 0, i - 1);
                        sb.Append(word, i + 1, (word.Length - i) - 1);
                        this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                        repeats = 0;
                    }
                }
                else
                {
                    repeats = 0;
                }
            }
        }

        /// <summary>
        /// Replaces each position, from the last to the first, with each character of the
        /// dictionary's TRY set, restoring the original before the next try. A budget of 200
        /// candidate tests ends the search once spent, so characters early in TRY get the most
        /// coverage.
        /// </summary>
        private void CheckBadCharacter(List<string> suggestions, string word)
        {
            int counter = 200;
            string tryCharacters = currentSpellDictionary.Flag.RuleTypes["TRY"];
            if (string.IsNullOrEmpty(tryCharacters))
            {
                return;
            }

            StringBuilder sb = new StringBuilder(word);
            for (int i = 0; i < tryCharacters.Length; i++)
            {
                for (int j = sb.Length - 1; j >= 0; j--)
                {
                    char ch = sb[j];
                    if (tryCharacters[i] != ch)
                    {
                        sb[j] = tryCharacters[i];
                        this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                        sb[j] = ch;
                        if (counter == 0)
                        {
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves one character up to MaxDistance places by repeated adjacent swaps, testing only
        /// moves of two or more places. The first pass moves each character right and the second
        /// moves each left. In "pplea", the 'a' moved four places left gives "apple".
        /// </summary>
        private void CheckMoveCharacter(List<string> suggestions, string word)
        {
            if (word.Length < 2)
            {
                return;
            }

            int counter = -1;
            StringBuilder stringBuilder = new StringBuilder(word.Length);
            for (int i = 0; i < word.Length; i++)
            {
                stringBuilder.Clear();
                stringBuilder.Append(word);
                // Clamps the end so the moved character never passes the last index or goes beyond
                // MaxDistance places.
                int length = Math.Min(MaxDistance + i + 1, stringBuilder.Length);
                for (int j = i + 1; j < length; j++)
                {
                    SwapString(stringBuilder, j, j - 1);
                    int distance = j - i;
                    if (distance >= 2)
                    {
                        this.TestSuggestions(suggestions, stringBuilder.ToString(), ref counter);
                    }
                }
            }

            for (int k = word.Length - 1; k >= 0; k--)
            {
                stringBuilder.Clear();
                stringBuilder.Append(word);
                int start = Math.Max(k - MaxDistance, 0);
                for (int m = k - 1; m >= start; m--)
                {
                    SwapString(stringBuilder, m, m + 1);
                    int distance = k - m;
                    if (distance >= 2)
                    {
                        this.TestSuggestions(suggestions, stringBuilder.ToString(), ref counter);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts each TRY character at every position from the end back to the start, including
        /// before the first and after the last character. "aple" with 'p' inserted at index 2 gives
        /// "ap" + 'p' + "le" = "apple". The search stops after 200 candidate tests.
        /// </summary>
        private void CheckForgotCharacter(List<string> suggestions, string word)
        {
            int counter = 200;
            string tryCharacters = currentSpellDictionary.Flag.RuleTypes["TRY"];

            if (string.IsNullOrEmpty(tryCharacters))
            {
                return;
            }

            StringBuilder sb = new StringBuilder(word, (word.Length + 1));

            foreach (char ch in tryCharacters)
            {
                for (int i = sb.Length; i >= 0; i--)
                {
                    string str;
                    if (i == 0)
                    {
                        str = ch + sb.ToString();
                    }
                    else if (i == sb.Length)
                    {
                        str = sb.ToString() + ch;
                    }
                    else
                    {
                        str = sb.ToString(0, i) + ch + sb.ToString(i, sb.Length - i);
                    }

                    this.TestSuggestions(suggestions, str, ref counter);
                    if (counter == 0)
                    {
                        return;
                    }
                }
            }
        }

        // End Suggestion

        /// <summary>
        /// This function looks up a word in the dictionary table, trying several casings of the word.
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>List of Rule of attributes</returns>
        private List<List<string>> FindRuleFromDictionary(string value)
        {
            // Looks a word up trying several casings in order. First the trimmed text. For more
            // than one character, the first letter lowered ("Hello" → "hello"), and for an
            // all-uppercase word the whole word lowered ("HELLO" → "hello"); for one character,
            // its lowercase. For more than two characters, title case ("HELLO" → "Hello"). Each
            // variant is skipped when it equals the input. Returns the entry's list of flag lists,
            // or an empty list, never null.
            string val = value.Trim();
            if (string.IsNullOrEmpty(val))
            {
                return new List<List<string>>();
            }

            if (this.currentSpellDictionary.DictionaryTable.TryGetValue(val, out var rules))
            {
                return rules;
            }

            string variant;
            if (val.Length > 1)
            {
                variant = val[0].ToString().ToLower() + val.Substring(1);
                if (variant != val && this.currentSpellDictionary.DictionaryTable.TryGetValue(variant, out rules))
                {
                    return rules;
                }

                if ((val.ToUpper() == val) && (variant != val) && this.currentSpellDictionary.DictionaryTable.TryGetValue(val.ToLower(), out rules))
                {
                    return rules;
                }
            }
            else
            {
                variant = val.ToLower();
                if (variant != val && this.currentSpellDictionary.DictionaryTable.TryGetValue(variant, out rules))
                {
                    return rules;
                }
            }

            // Try second upper case because we already checked first and lower case, we check second upper case (Abcd)
            if (val.Length > 2)
            {
                // If val is ABCDEF, we check Abcdef here
                variant = val.Substring(0, 1).ToUpper() + val.Substring(1).ToLower();

                if (variant != val && this.currentSpellDictionary.DictionaryTable.TryGetValue(variant, out rules))
                {
                    return rules;
                }
            }

            return new List<List<string>>();
        }

        // Suggestion - Start

        /// <summary>
        /// This function is the primary routine primary method of SpellCheck. It implements n-gram-similarity, edit-distance and
        /// character-rearrangement algorithms to find the best suggestions for a given mis-spelled word.
        /// </summary>
        /// <param name="word"> A misspelled word for suggestions.</param>
        /// <returns>A list of suggestions base on the misspelled word.</returns>
        private List<string> Suggest(string word)
        {
            // Punctuation is stripped before generating, and isUpperCase is taken from the
            // stripped word so the final list can be uppercased to match.
            word = FormatText(word);
            if (string.IsNullOrEmpty(word))
            {
                return new List<string>();
            }

            bool isUpperCase = word.ToUpper() == word;

            var headSuggestions = new List<string>();

            // The generators run in this fixed order and append to one list, so earlier
            // generators' results are offered first; CheckTwoWords can also insert at the front.
            // Several generators stop early through their own test budgets.
            this.CheckReplacement(headSuggestions, word);
            this.CheckMapCharacters(headSuggestions, word);
            this.CheckSwapCharacter(headSuggestions, word);
            this.CheckLongSwapCharacter(headSuggestions, word);
            this.CheckBadCharacterKey(headSuggestions, word);
            this.CheckExtraCharacter(headSuggestions, word);
            this.CheckForgotCharacter(headSuggestions, word);
            this.CheckMoveCharacter(headSuggestions, word);
            this.CheckBadCharacter(headSuggestions, word);
            this.CheckDoubleCharacters(headSuggestions, word);
            this.CheckTwoWords(headSuggestions, word);

            var tailSuggestions = new List<string>();
            var lowerSuggestions = new List<string>();

            // Keeps the first spelling of each case-insensitive duplicate. Since the break happens
            // once the count exceeds 15, at most 16 suggestions are kept.
            for (int i = 0; i < headSuggestions.Count; i++)
            {
                if (tailSuggestions.Count > 15)
                {
                    break;
                }

                string lowerWord = headSuggestions[i].ToLower();
                if (lowerSuggestions.IndexOf(lowerWord) < 0)
                {
                    tailSuggestions.Add(headSuggestions[i]);
                    lowerSuggestions.Add(lowerWord);
                }
            }

            // The slower n-gram search over the whole dictionary runs only when no generator found
            // anything, and it is given a lowercased word.
            if (tailSuggestions.Count == 0)
            {
                this.NGramSuggestion(tailSuggestions, word.ToLower());
            }

            // When the misspelling was all uppercase, a suggestion "the" is returned as "THE".
            if ((tailSuggestions.Count > 0) & (isUpperCase))
            {
                tailSuggestions = tailSuggestions.Select(s => s.ToUpper()).ToList();
            }

            return tailSuggestions;
        }

        /// <summary>
        /// N-Gram suggestion method.
        /// </summary>
        /// <param name="suggestions">Stringbuilder of the word.</param>
        /// <param name="word">Misspelled word.</param>
        private void NGramSuggestion(List<string> suggestions, string word)
        {
            // Works in stages. It keeps the 100 dictionary entries scoring best against the word,
            // expands each into affixed forms, keeps the 200 best forms above a threshold,
            // rescores them with finer measures, and appends the top ones to suggestions. Each
            // top-N buffer is filled by overwriting its current lowest slot and then rescanning
            // for the new lowest.
            int minimumLength, maximumLength;
            const int MAX_SUGGESTION_WEIGHTED = 100;

            var guesses = new NGramSuggestion[MAX_SUGGESTION_WEIGHTED];

            for (int i = 0; i < MAX_SUGGESTION_WEIGHTED; i++)
            {
                guesses[i] = new NGramSuggestion(i);
            }

            int index = guesses.Length - 1;

            // Only keys within four characters of the word's length are scored: a 7-letter word
            // considers keys of 3 to 11 characters. The filtered pairs are copied into a new
            // dictionary before scoring.
            minimumLength = Math.Max(word.Length - 4, 0);
            maximumLength = word.Length + 4;
            var candidates = (from s in this.currentSpellDictionary.DictionaryTable where s.Key.Length >= minimumLength && s.Key.Length <= maximumLength select s)
                .ToDictionary(s => s.Key, s => s.Value);

            foreach (KeyValuePair<string, List<List<string>>> candidate in candidates)
            {
                foreach (List<string> rules in candidate.Value)
                {
                    string rest = candidate.Key.Substring(1);
                    // Keys whose first letter is uppercase and whose remaining letters are
                    // lowercase are skipped; keys in all capitals and lowercase keys are scored. A
                    // key with several flag lists is scored once per list.
                    if (!char.IsUpper(candidate.Key[0]) || !(candidate.Key.Substring(1).ToLower() == rest))
                    {
                        // The score is the trigram similarity, penalised when the key is more than
                        // two characters longer than the word, plus the common-prefix length.
                        int weighted = NGramMethod(word, 3, candidate.Key, NGramOption.LongerWorst | NGramOption.Lowering) + GetLeftStringIndex(word, candidate.Key);
                        if (weighted > guesses[index].Weighted)
                        {
                            guesses[index].Weighted = weighted;
                            guesses[index].WordDetails = new Dictionary<string, List<string>>() { { candidate.Key, rules } };

                            int lowest = weighted;
                            for (int j = 0; j < guesses.Length; j++)
                            {
                                if (guesses[j].Weighted < lowest)
                                {
                                    index = j;
                                    lowest = guesses[j].Weighted;
                                }
                            }
                        }
                    }
                }
            }

            // Scores three copies of the word against the word itself, each with every fourth
            // character replaced by '*', starting at index 1, 2 and 3; for "spelling" the first
            // copy masks indexes 1 and 5. The average of the three scores, minus one, is the bar
            // that expanded forms must exceed.
            int threshold = 0;
            var builder = new StringBuilder(word.Length);
            for (int start = 1; start < 4; start++)
            {
                builder.Clear();
                builder.Append(word);

                int position = start;
                while (position < builder.Length)
                {
                    builder[position] = '*';
                    position += 4;
                }

                threshold += NGramMethod(word, word.Length, builder.ToString(), NGramOption.Mismatch | NGramOption.Lowering);
            }

            threshold = (threshold / 3) - 1;
            var rankedWords = new NGramWord[MAX_SUGGESTION_WEIGHTED * 2];
            for (int i = 0; i < rankedWords.Length; i++)
            {
                rankedWords[i] = new NGramWord(i);
            }

            index = rankedWords.Length - 1;

            var wordGuesses = new WordGuess[MAX_SUGGESTION_WEIGHTED];

            for (int g = 0; g < guesses.Length; g++)
            {
                Dictionary<string, List<string>> entry = guesses[g].WordDetails;
                if (entry != null)
                {
                    // ConstructBaseWord refills the shared wordGuesses buffer for each kept entry
                    // and returns how many slots are valid, so only those are read.
                    int guessCount = this.ConstructBaseWord(wordGuesses, entry, word);
                    for (int i = 0; i < guessCount; i++)
                    {
                        WordGuess currentWordDetails = wordGuesses[i];
                        // Forms are scored with n-grams up to the word's full length and a
                        // length-mismatch penalty, plus the common prefix. Forms at or below the
                        // threshold, or not beating the lowest kept score, are cleared instead of
                        // ranked.
                        int weighted = NGramMethod(word, word.Length, currentWordDetails.Word, NGramOption.Mismatch | NGramOption.Lowering) + GetLeftStringIndex(word, currentWordDetails.Word);
                        if (weighted > threshold)
                        {
                            if (weighted > rankedWords[index].Weighted)
                            {
                                rankedWords[index].Weighted = weighted;
                                rankedWords[index].Word = currentWordDetails.Word;
                                rankedWords[index].Origin = currentWordDetails.Origin;

                                int lowest = weighted;
                                for (int x = 0; x < rankedWords.Length; x++)
                                {
                                    if (rankedWords[x].Weighted < lowest)
                                    {
                                        index = x;
                                        lowest = rankedWords[x].Weighted;
                                    }
                                }
                            }
                            else
                            {
                                currentWordDetails.Clear();
                            }
                        }
                        else
                        {
                            currentWordDetails.Clear();
                        }

                        wordGuesses[i] = currentWordDetails;
                    }
                }
            }

            wordGuesses = null;
            // Sorted best first before rescoring. The loop below breaks at the first candidate
            // that has the word's length and whose whole length is a common subsequence. It adds
            // 2000 to that candidate and leaves the entries after it with their earlier scores.
            Array.Sort(rankedWords, (a, b) => b.Weighted.CompareTo(a.Weighted));
            bool isCommon = false;
            for (int i = 0; i < rankedWords.Length; i++)
            {
                if (rankedWords[i].Word != null)
                {
                    string lowerCandidate = rankedWords[i].Word.ToLower();
                    int length = rankedWords[i].Word.Length;
                    int commonSubSequenceLength = GetCommonSubSequenceLength(word, lowerCandidate);

                    if (word.Length == length && word.Length == commonSubSequenceLength)
                    {
                        rankedWords[i].Weighted += 2000;
                        break;
                    }

                    int biGramScore = NGramMethod(word, 2, lowerCandidate, NGramOption.Mismatch | NGramOption.Lowering | NGramOption.Weighted) + NGramMethod(lowerCandidate, 2, word, NGramOption.Mismatch | NGramOption.Lowering | NGramOption.Weighted);

                    // The final score starts with twice the common subsequence minus the length
                    // difference. It adds the common prefix, 1 when any position holds the same
                    // character, and 10 when the two differ by one swapped pair. It also adds the
                    // 4-gram score and the two-way weighted bigram score. A bigram score below the
                    // combined lengths costs 1000. For "form" and "from" the swap bonus applies.
                    rankedWords[i].Weighted = (((((((2 * commonSubSequenceLength) - Math.Abs(word.Length - length)) + GetLeftStringIndex(word, lowerCandidate)) + (GetCommonCharacterPositions(word, lowerCandidate, ref isCommon) != 0 ? 1 : 0)) + (isCommon ? 10 : 0)) + NGramMethod(word, 4, lowerCandidate, NGramOption.Mismatch | NGramOption.Lowering)) + biGramScore) + ((biGramScore < (word.Length + length)) ? -1000 : 0);
                }
            }

            // Sorted again so the strongest rescored candidates are taken first. Called from
            // Suggest with an empty list, at most four n-gram suggestions are added.
            Array.Sort(rankedWords, (a, b) => b.Weighted.CompareTo(a.Weighted));
            int count = suggestions.Count;
            int maxSuggestions = Math.Min(15, count + 4);
            bool onlyStrongMatches = false;
            for (int i = 0; i < rankedWords.Length; i++)
            {
                if (rankedWords[i].Word != null)
                {
                    if (suggestions.Count < maxSuggestions)
                    {
                        // Once a score above 1000 is seen, only other scores above 1000 are taken.
                        // A score below −100 switches to the same mode, and it is dropped if this
                        // call has already added a suggestion.
                        if ((!onlyStrongMatches) || (rankedWords[i].Weighted > 1000))
                        {
                            if (rankedWords[i].Weighted > 1000)
                            {
                                onlyStrongMatches = true;
                            }
                            else if (rankedWords[i].Weighted < -100)
                            {
                                onlyStrongMatches = true;
                                if (suggestions.Count > count)
                                {
                                    rankedWords[i].Clear();
                                    continue;
                                }
                            }

                            // A candidate is rejected when it contains an earlier suggestion as a
                            // substring or when CheckSuggWord refuses it. The test runs once for
                            // each suggestion already in the list.
                            bool accepted = true;
                            for (int m = 0; m < suggestions.Count; m++)
                            {
                                int counter = -1;
                                if ((rankedWords[i].Origin == null && rankedWords[i].Word.Contains(suggestions[m])) || ((rankedWords[i].Origin != null && rankedWords[i].Origin.Contains(suggestions[m])) || !this.CheckSuggWord(rankedWords[i].Word, ref counter)))
                                {
                                    accepted = false;
                                    break;
                                }
                            }

                            if (accepted && rankedWords[i].Origin == null)
                            {
                                suggestions.Add(rankedWords[i].Word);
                            }
                        }
                    }

                    rankedWords[i].Clear();
                }
            }
        }

        // one term extended suggestion using suffixes and prefixes
        private int ConstructBaseWord(WordGuess[] suggestions, Dictionary<string, List<string>> entry, string badWord)
        {
            // Fills the suggestions buffer from slot 0 with forms of one dictionary entry. First
            // the root itself, unless its flags include NEEDAFFIX or ONLYINCOMPOUND, then suffixed
            // forms, then prefixes on combineable suffixed forms, then prefixed roots. Each step
            // stops adding once the buffer is full, and the number of filled slots is returned.
            int count = 0;
            List<string> rules = entry.Values.ElementAt(0);
            string root = entry.Keys.ElementAt(0);
            if (count < suggestions.Length && !(currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && rules.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])) && !(currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && rules.Contains(currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"])))
            {
                suggestions[count].Word = root;
                if (suggestions[count].Word == null)
                {
                    return 0;
                }

                suggestions[count].Allow = false;
                suggestions[count].Origin = null;
                count++;
            }

            int suffixedCount;
            if (currentSpellDictionary.Suffixes != null)
            {
                List<Dictionary<string, Rule>> suffixRules = new List<Dictionary<string, Rule>>();
                foreach (string affixFlag in rules)
                {
                    if (currentSpellDictionary.Suffixes.ContainsKey(affixFlag))
                    {
                        Rule rule = currentSpellDictionary.Suffixes[affixFlag];
                        suffixRules.Add(new Dictionary<string, Rule>() { { affixFlag, rule } });
                    }
                }

                for (int i = 0; i < suffixRules.Count; i++)
                {
                    KeyValuePair<string, Rule> suffix = suffixRules[i].ElementAt(0);
                    for (int j = 0; j < suffix.Value.Entries.Count; j++)
                    {
                        Entry suffixEntry = suffix.Value.Entries[j];
                        string reversedAdd = SpellCheckDictionary.Reversed(suffixEntry.Add);
                        // A suffix is applied only when it adds nothing or when the misspelling
                        // already ends with its added text. For root "carry" and misspelling
                        // "caried", an entry adding "ied" qualifies and SuffixAdd yields
                        // "carried". Entries whose continuation classes carry NEEDAFFIX or
                        // ONLYINCOMPOUND are skipped.
                        if (string.IsNullOrEmpty(reversedAdd) || (badWord.Length > reversedAdd.Length && badWord.Substring(badWord.Length - reversedAdd.Length).Equals(suffixEntry.Add, StringComparison.Ordinal)))
                        {
                            if (suffixEntry.ContinuationClasses == null || !((currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && suffixEntry.ContinuationClasses.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])) || (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && suffixEntry.ContinuationClasses.Contains(currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"]))))
                            {
                                string suffixed = SuffixAdd(suffixEntry, root);
                                if (suffixed.Length != 0 && count < suggestions.Length)
                                {
                                    suggestions[count].Word = suffixed;
                                    suggestions[count].Allow = suffix.Value.Combineable;
                                    suggestions[count].Origin = null;
                                    count++;
                                }
                            }
                        }
                    }
                }
            }

            suffixedCount = count;
            if (currentSpellDictionary.Prefixes != null)
            {
                // Slot 0 is skipped, and only slots marked Allow, which hold forms from
                // combineable suffix rules, receive prefixes. Bounding the loop by suffixedCount
                // keeps the new prefixed forms from being prefixed again.
                for (int k = 1; k < suffixedCount; k++)
                {
                    if (suggestions[k].Allow)
                    {
                        Dictionary<string, Rule> prefixRules = new Dictionary<string, Rule>();
                        foreach (string affixFlag in rules)
                        {
                            if (currentSpellDictionary.Prefixes.ContainsKey(affixFlag))
                            {
                                Rule rule = currentSpellDictionary.Prefixes[affixFlag];
                                if (!prefixRules.ContainsKey(affixFlag))
                                {
                                    prefixRules.Add(affixFlag, rule);
                                }
                            }
                        }

                        foreach (KeyValuePair<string, Rule> prefix in prefixRules)
                        {
                            foreach (Entry prefixEntry in prefix.Value.Entries)
                            {
                                // A prefix joins a suffixed form only when its rule is combineable
                                // and the prefix either adds nothing or its added text starts the
                                // misspelling.
                                if (prefix.Value.Combineable && (prefixEntry.Add.Length == 0 || (badWord.Length > prefixEntry.Add.Length && badWord.StartsWith(prefixEntry.Add, StringComparison.Ordinal))))
                                {
                                    string prefixed = PrefixAdd(prefixEntry, suggestions[k].Word);
                                    if (prefixed.Length != 0 && count < suggestions.Length)
                                    {
                                        suggestions[count].Word = prefixed;
                                        suggestions[count].Allow = prefix.Value.Combineable;
                                        suggestions[count].Origin = null;
                                        count++;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Plain prefixed roots come last. They are filtered the same way: by the start of the
            // misspelling and by the NEEDAFFIX and ONLYINCOMPOUND flags.
            if (currentSpellDictionary.Prefixes != null)
            {
                List<Dictionary<string, Rule>> prefixRules = new List<Dictionary<string, Rule>>();
                foreach (string affixFlag in rules)
                {
                    if (currentSpellDictionary.Prefixes.ContainsKey(affixFlag))
                    {
                        Rule rule = currentSpellDictionary.Prefixes[affixFlag];
                        prefixRules.Add(new Dictionary<string, Rule>() { { affixFlag, rule } });
                    }
                }

                foreach (Dictionary<string, Rule> prefixRule in prefixRules)
                {
                    KeyValuePair<string, Rule> prefix = prefixRule.ElementAt(0);
                    foreach (Entry prefixEntry in prefix.Value.Entries)
                    {
                        string prefixAdd = prefixEntry.Add;
                        if (prefixAdd.Length == 0 || (badWord.Length > prefixAdd.Length && badWord.StartsWith(prefixAdd, StringComparison.Ordinal)))
                        {
                            if (prefixEntry.ContinuationClasses == null || (prefixEntry.ContinuationClasses != null && !((currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && prefixEntry.ContinuationClasses.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])) || (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && prefixEntry.ContinuationClasses.Contains(currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"])))))
                            {
                                string prefixed = PrefixAdd(prefixEntry, root);
                                if (prefixed.Length != 0 && count < suggestions.Length)
                                {
                                    suggestions[count].Word = prefixed;
                                    suggestions[count].Allow = prefix.Value.Combineable;
                                    suggestions[count].Origin = null;
                                    count++;
                                }
                            }
                        }
                    }
                }
            }

            return count;
        }

        // Suggestion End

        private void GetSuggestions(SpellCheckDictionary spellCheckDictionary, string data, bool checkSpelling, bool checkSuggestion, bool addWord, bool? ignoreUppercase = default, string userName = null)
        {
            // Resets the result fields, then lends the dictionary to the helper methods through
            // currentSpellDictionary, which every lookup below reads. The field is set back to
            // null at the end, so those helpers work only within this call. Adding a word skips
            // the spelling check, so hasSpellingError stays false. Suggestions stay null unless
            // checkSuggestion is set and either spelling was not checked or an error was found.
            this.hasSpellingError = false;
            this.suggestions = null;
            this.currentSpellDictionary = spellCheckDictionary;
            this.formattedText = data;
            if (addWord)
            {
                if (!string.IsNullOrEmpty(userName))
                {
                    this.currentSpellDictionary.AddWordToUserDictionary(data, userName);
                }
                else
                {
                    this.currentSpellDictionary.AddWordToDictionary(data);
                }
            }
            else if (checkSpelling)
            {
                // With ignoreUppercase true, a word whose every character is an uppercase letter
                // or not a letter or digit, such as "NASA,", is never flagged. A digit makes that
                // test fail, though CheckSpelling accepts words with digits anyway. Otherwise the
                // word is an error when the user or shared dictionary check returns false.
                this.hasSpellingError = !(ignoreUppercase == true && data.All(character => char.IsUpper(character) || !char.IsLetterOrDigit(character))) && !(string.IsNullOrEmpty(userName) ? this.CheckSpelling(data) : this.CheckSpellingWithUserDictionary(data, userName));
            }

            if (checkSuggestion && ((checkSpelling && this.hasSpellingError) || !checkSpelling))
            {
                this.suggestions = this.Suggest(data);
            }

            // formattedText is trimmed from the raw data even when a word was added, so
            // SpellInfo.Text shows the trimmed form.
            this.formattedText = ReplaceSymbols(this.formattedText);
            this.currentSpellDictionary = null;
        }

        /// <summary>
        /// The user dictionary is searched with the punctuation-stripped word; on a miss, the
        /// shared dictionary check decides.
        /// </summary>
        private bool CheckSpellingWithUserDictionary(string word, string userName)
        {
            if (!string.IsNullOrEmpty(userName) && this.currentSpellDictionary.ExistsInUserDictionary(FormatText(word), userName))
            {
                return true;
            }

            return this.CheckSpelling(word);
        }

        /// <summary>
        /// Accepts, in this order: any word containing a digit; text that is empty once guillemets
        /// and edge punctuation are removed; a dictionary or affix match of the stripped word or of
        /// a casing or trailing-period variant; and a hyphenated word whose parts pass. Everything
        /// else is a spelling error.
        /// </summary>
        private bool CheckSpelling(string word)
        {
            if (CheckForNumerics(word))
            {
                return true;
            }

            word = ExtractPlaceholderText(word);
            string rule;
            // Recorded before FormatText removes the period, so abbreviations stored with a final
            // period, such as "etc.", can still be found.
            bool isPeriod = word.EndsWith(".");

            string formattedString = FormatText(word);

            if (string.IsNullOrEmpty(formattedString))
            {
                return true;
            }

            // isAllCaps ends up true only for a word of two or more characters whose first letter
            // is its only uppercase one: "Hello" yes; "HELLO", "HeLLo" and "hello" no.
            bool startWithUpper = formattedString.Length > 1 && char.IsUpper(formattedString[0]);
            bool isAllCaps = startWithUpper;
            if (isAllCaps)
            {
                for (int i = 1; i < formattedString.Length; i++)
                {
                    if (char.IsUpper(formattedString[i]))
                    {
                        isAllCaps = false;
                        break;
                    }
                }
            }

            rule = this.CheckWord(formattedString);
            if (rule == null)
            {
                string secondWord;
                // An all-uppercase word is retried in title case: "HELLO" becomes "Hello".
                if (formattedString.ToUpper() == formattedString)
                {
                    secondWord = formattedString[0] + formattedString.Substring(1).ToLower();
                    rule = this.CheckWord(secondWord);
                }

                // A word whose only uppercase letter is the first is retried with that letter
                // lowered: "Hello" becomes "hello".
                if (rule == null && isAllCaps)
                {
                    secondWord = formattedString[0].ToString().ToLower() + formattedString.Substring(1);
                    rule = this.CheckWord(secondWord);
                }

                if (rule == null && isPeriod)
                {
                    rule = this.CheckWord(formattedString + ".");
                }

                if (rule == null && isPeriod)
                {
                    rule = this.CheckWord(formattedString + ".");
                }
            }

            if (!string.IsNullOrEmpty(rule))
            {
                return true;
            }

            // When there are two hyphens and the second is not last, the split is at the second
            // one. "mother-in-law" splits into "mother-in" and "law", and the recursive check
            // splits the left part again. The right part is checked first, and a failure ends the
            // check. A first hyphen at either end is not split.
            const string hyphen = "-";
            if (formattedString.Contains(hyphen))
            {
                int hyphenIndex = formattedString.IndexOf(hyphen);
                int lastIndex = formattedString.Length - 1;
                if ((hyphenIndex > 0) && (hyphenIndex < lastIndex))
                {
                    int nextHyphenIndex = formattedString.IndexOf(hyphen, hyphenIndex + 1);
                    if ((nextHyphenIndex > 0) && (nextHyphenIndex < lastIndex))
                    {
                        hyphenIndex = nextHyphenIndex;
                    }

                    if (!this.CheckCombinedWord(formattedString.Substring(hyphenIndex + 1)))
                    {
                        return false;
                    }

                    if (this.CheckCombinedWord(formattedString.Substring(0, hyphenIndex)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool CheckCombinedWord(string word)
        {
            return this.CheckSpelling(word);
        }

        /// <summary>
        /// Returns a non-empty string when the word is accepted and null otherwise; callers only
        /// test for null or empty. Characters in the IGNORE set are removed first, and a word made
        /// only of them is rejected. Then come input conversions, a direct lookup, an affix match
        /// and, when the dictionary defines compound settings, a two-part split.
        /// </summary>
        private string CheckWord(string word)
        {
            string spellCheckDescription = null;
            if (string.IsNullOrEmpty(word))
            {
                return null;
            }

            if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("IGNORE") && !string.IsNullOrEmpty(currentSpellDictionary.Flag.RuleTypes["IGNORE"]))
            {
                char[] ignore = currentSpellDictionary.Flag.RuleTypes["IGNORE"].ToCharArray();
                for (int j = 0; j < ignore.Length; j++)
                {
                    word = word.Replace(ignore[j].ToString(), string.Empty);
                }

                if (word.Length == 0)
                {
                    return null;
                }
            }

            // For each input conversion whose source text occurs in the word, the converted word
            // goes through the full CheckSpelling again. The first success accepts the word
            // unchanged.
            if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ICONV") && !string.IsNullOrEmpty(currentSpellDictionary.Flag.RuleTypes["ICONV"]))
            {
                foreach (var item in currentSpellDictionary.Flag.IconvTypes)
                {
                    string actual = item.Key;
                    string replaceWith = item.Value;
                    if (word.Contains(actual))
                    {
                        string formatWord = word.Replace(actual, replaceWith);
                        if (this.CheckSpelling(formatWord))
                        {
                            return word;
                        }
                    }
                }

                if (word.Length == 0)
                {
                    return null;
                }
            }

            // Dictionary entries carrying NEEDAFFIX are ignored. The first remaining entry
            // decides: a FORBIDDENWORD flag on it rejects the word even when other entries exist.
            List<List<string>> spellDescription = this.FindRuleFromDictionary(word).Where(rule => !(currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"]))).ToList();
            if (spellDescription.Count != 0)
            {
                List<string> rule = spellDescription[0];
                if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("FORBIDDENWORD") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["FORBIDDENWORD"]))
                {
                    return null;
                }
                else
                {
                    return word;
                }
            }

            // Affix matches whose root carries ONLYINCOMPOUND are dropped, and a root carrying
            // FORBIDDENWORD rejects the word; otherwise the recovered root is returned.
            Dictionary<string, List<string>> tryAffix = this.TestAffix(word);
            if (tryAffix != null)
            {
                if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && tryAffix.Values.ElementAt(0).Contains(currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"]))
                {
                    tryAffix = null;
                }
            }

            if (tryAffix != null)
            {
                if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("FORBIDDENWORD") && tryAffix.Values.ElementAt(0).Contains(currentSpellDictionary.Flag.RuleTypes["FORBIDDENWORD"]))
                {
                    return null;
                }
                else
                {
                    spellCheckDescription = tryAffix.Keys.ElementAt(0);
                }
            }
            else if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("COMPOUNDPERMITFLAG") && currentSpellDictionary.Flag.RuleTypes.ContainsKey("COMPOUNDMIN"))
            {
                // Tries every split that leaves at least COMPOUNDMIN characters on each side. With
                // a minimum of 3, "sunlight" is tried as "sun"+"light", "sunl"+"ight" and
                // "sunli"+"ght", stopping at the first split where both halves pass CheckSpelling.
                // A minimum of 1 or less disables splitting. The second half is also tried with
                // its first letter uppercased.
                int minimumBreak = int.Parse(currentSpellDictionary.Flag.RuleTypes["COMPOUNDMIN"]);
                if (minimumBreak > 1)
                {
                    for (int i = minimumBreak; i < word.Length - minimumBreak + 1; i++)
                    {
                        string firstWord = word.Substring(0, i);
                        if (this.CheckSpelling(firstWord))
                        {
                            string secondWord = word.Substring(i);
                            bool secondWordFound = this.CheckSpelling(secondWord);
                            if (!secondWordFound && secondWord.Length > 0)
                            {
                                string title = char.ToUpper(secondWord[0]) + secondWord.Substring(1);
                                secondWordFound = this.CheckSpelling(title);
                            }

                            if (secondWordFound)
                            {
                                spellCheckDescription = firstWord;
                                break;
                            }
                        }
                    }
                }
            }

            return spellCheckDescription;
        }

        /// <summary>
        /// Test Prefix and Suffix
        /// Returns a dictionary which value is of <see cref="Entry"/>
        /// </summary>
        /// <param name="word">Word</param>
        /// <returns>Dictionary - Entry attributes</returns>
        private Dictionary<string, List<string>> TestAffix(string word)
        {
            // Tries prefix stripping first, which itself also tries prefix-plus-suffix
            // combinations, then suffix stripping alone. The result maps the recovered root to the
            // flag list that licensed it, or is null.
            Dictionary<string, List<string>> entry = this.TestPrefix(word);

            if (entry == null)
            {
                entry = this.TestSuffix(word, null, null, false);
            }

            return entry;
        }

        /// <summary>
        /// Same candidate selection and compound filtering as the static TestPrefix used for adding
        /// words. Here, though, each recovered stem is confirmed against the dictionary rather than
        /// compared with a given root. word must be non-empty.
        /// </summary>
        private Dictionary<string, List<string>> TestPrefix(string word)
        {
            List<Dictionary<string, Entry>> preCondition = new List<Dictionary<string, Entry>>();

            if (currentSpellDictionary.PrefixIndexedByKey != null && currentSpellDictionary.PrefixIndexedByKey.TryGetValue(word[0], out Dictionary<string, Rule>? dictionary))
            {
                foreach (KeyValuePair<string, Rule> item in dictionary)
                {
                    foreach (Entry entry in item.Value.Entries)
                    {
                        if (CheckSubset(entry.Add, word))
                        {
                            preCondition.Add(new Dictionary<string, Entry>() { { item.Key, entry } });
                        }
                    }
                }
            }

            foreach (Dictionary<string, Entry> condition in preCondition)
            {
                string key = condition.Keys.ElementAt(0);
                Entry prefixEntry = condition.Values.ElementAt(0);
                if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && currentSpellDictionary.Flag.RuleTypes.ContainsKey("COMPOUNDPERMITFLAG"))
                {
                    string onlyincompoundValue = currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"];
                    string compoundpermitValue = currentSpellDictionary.Flag.RuleTypes["COMPOUNDPERMITFLAG"];
                    if (prefixEntry.ContinuationClasses != null && (prefixEntry.ContinuationClasses.Contains(onlyincompoundValue) || !prefixEntry.ContinuationClasses.Contains(compoundpermitValue)))
                    {
                        continue;
                    }
                }

                Dictionary<string, List<string>> wordPrefix = this.TestWordPrefix(key, prefixEntry, word);
                if (wordPrefix != null)
                {
                    return wordPrefix;
                }
            }

            return null;
        }

        /// <summary>
        /// A stem passes when one of its dictionary entries carries this prefix's flag and the
        /// prefix entry has no continuation classes or they omit the defined NEEDAFFIX flag. "undo"
        /// with Add "un" is accepted when "do" is listed with that prefix's flag. If no entry
        /// qualifies, the stem is tried with suffixes in cross-product mode.
        /// </summary>
        private Dictionary<string, List<string>> TestWordPrefix(string prefixFlag, Entry entry, string word)
        {
            if (word.Length - entry.Add.Length > 0)
            {
                string stem;
                string remove = entry.Remove == null ? string.Empty : entry.Remove.ToString();
                string extension = word.Substring(entry.Add.Length);
                if (string.IsNullOrEmpty(remove))
                {
                    stem = extension;
                }
                else if (string.IsNullOrEmpty(extension))
                {
                    stem = remove;
                }
                else
                {
                    stem = remove + extension;
                }

                if (CheckCondition(entry.Match, stem))
                {
                    foreach (List<string> rule in this.FindRuleFromDictionary(stem))
                    {
                        if (rule.Contains(prefixFlag))
                        {
                            if (entry.ContinuationClasses == null || (entry.ContinuationClasses != null && currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && !entry.ContinuationClasses.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])))
                            {
                                return new Dictionary<string, List<string>>() { { stem, rule } };
                            }
                        }
                    }

                    Dictionary<string, List<string>> suffix = this.TestSuffix(stem, prefixFlag, entry, true);
                    if (suffix != null)
                    {
                        return suffix;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the entries in SuffixEmptyKey first, with no end-of-word prefilter and without the
        /// gate used below. Then it tries the suffix entries indexed under the word's last
        /// character whose reversed added text matches the word's end. nextAffix follows the same
        /// rule as in the static TestSuffix.
        /// </summary>
        private Dictionary<string, List<string>> TestSuffix(string word, string prefixFlag, Entry prefixEntry, bool isCrossProduct)
        {
            Dictionary<string, List<string>> spellCheckDescription;
            bool nextAffix = false;
            string checkCompoundFlag = string.Empty;
            if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND"))
            {
                checkCompoundFlag = currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"];
            }

            if (prefixEntry != null && prefixEntry.ContinuationClasses != null && currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX"))
            {
                string needAffix = currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"];
                nextAffix = !prefixEntry.ContinuationClasses.Contains(needAffix);
            }
            else if (prefixEntry != null && prefixEntry.ContinuationClasses == null)
            {
                nextAffix = true;
            }

            List<Dictionary<string, Entry>> preCondition = new List<Dictionary<string, Entry>>();

            foreach (KeyValuePair<string, Entry> item in currentSpellDictionary.SuffixEmptyKey)
            {
                string key = item.Key;
                spellCheckDescription = this.TestWordSuffix(key, item.Value, word, prefixFlag, prefixEntry, checkCompoundFlag, isCrossProduct);

                if (spellCheckDescription != null)
                {
                    return spellCheckDescription;
                }
            }

            if (currentSpellDictionary.SuffixIndexedByKey != null && currentSpellDictionary.SuffixIndexedByKey.TryGetValue(word[word.Length - 1], out Dictionary<string, Rule>? dictionary))
            {
                foreach (KeyValuePair<string, Rule> item in dictionary)
                {
                    foreach (Entry entry in item.Value.Entries)
                    {
                        if (CheckReverseSubset(SpellCheckDictionary.Reversed(entry.Add), word))
                        {
                            preCondition.Add(new Dictionary<string, Entry>() { { item.Key, entry } });
                        }
                    }
                }
            }

            foreach (Dictionary<string, Entry> suffix in preCondition)
            {
                string key = suffix.Keys.ElementAt(0);
                Entry entry = suffix.Values.ElementAt(0);

                // Same gate as in the static TestSuffix: no prefix context, a prefix that permits
                // another affix, or a suffix whose continuation classes omit NEEDAFFIX.
                if (((!isCrossProduct && prefixEntry == null) || nextAffix) || (entry.ContinuationClasses != null && currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && !entry.ContinuationClasses.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])))
                {
                    spellCheckDescription = this.TestWordSuffix(key, entry, word, prefixFlag, prefixEntry, checkCompoundFlag, isCrossProduct);

                    if (spellCheckDescription != null)
                    {
                        return spellCheckDescription;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Recovers the root as the static TestWordSuffix does, then checks each of its dictionary
        /// entries. The entry must carry the suffix flag, or the prefix's continuation classes
        /// must. In cross-product mode, the root entry or the suffix's continuation classes must
        /// also carry the prefix flag. The entry must not carry checkCompoundFlag; without an
        /// ONLYINCOMPOUND setting that flag is the empty string, which blocks only an entry listing
        /// an empty flag.
        /// </summary>
        private Dictionary<string, List<string>> TestWordSuffix(string affixKey, Entry entry, string word, string prefixFlag, Entry prefixEntry, string checkCompoundFlag, bool isCrossProduct)
        {
            int wordLength = word.Length - entry.Add.Length;

            Regex pattern = entry.Match == null ? new Regex(string.Empty) : entry.Match;

            if (wordLength > 0)
            {
                Regex remove = entry.Remove == null ? new Regex(string.Empty) : entry.Remove;
                string extractWord = word.Substring(0, wordLength) + remove.ToString().Replace("$", string.Empty);
                if (pattern.IsMatch(extractWord))
                {
                    foreach (List<string> rule in this.FindRuleFromDictionary(extractWord))
                    {
                        if (rule.Contains(affixKey) || (prefixEntry != null && prefixEntry.ContinuationClasses != null && prefixEntry.ContinuationClasses.Contains(affixKey)))
                        {
                            if (!isCrossProduct || (prefixEntry != null && (rule.Contains(prefixFlag) || (entry.ContinuationClasses != null && entry.ContinuationClasses.Contains(prefixFlag)))))
                            {
                                if (!rule.Contains(checkCompoundFlag))
                                {
                                    return new Dictionary<string, List<string>>() { { extractWord, rule } };
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes one character at a time to find suggestions.
        /// </summary>
        /// <param name="suggestions">Stringbuilder of the word.</param>
        /// <param name="word">Misspelled word.</param>
        private void CheckExtraCharacter(List<string> suggestions, string word)
        {
            // Deletes one character at a time, from the last to the first. Three of the deletions
            // in "appple" yield "apple", and TestSuggestions keeps just one. There is no test
            // budget.
            int counter = -1;
            if (word.Length < 2)
            {
                return;
            }

            for (int i = word.Length - 1; i >= 0; i--)
            {
                string str;
                int lastIndex = word.Length - 1;
                if (i == 0)
                {
                    str = word.Substring(1);
                }
                else if (i == lastIndex)
                {
                    str = word.Substring(0, lastIndex);
                }
                else
                {
                    StringBuilder builder = new StringBuilder(lastIndex);
                    builder.Append(word, 0, i);
                    builder.Append(word, i + 1, lastIndex - i);
                    str = builder.ToString();
                }

                this.TestSuggestions(suggestions, str, ref counter);
            }
        }

        /// <summary>
        /// At each position, tries the uppercase form of the character and the characters beside it
        /// in the KEY layout string, where '|' separates keyboard rows and so is never a neighbour.
        /// With a layout containing "asd", an 's' is tried as 'a' and as 'd'. Every occurrence of
        /// the character in the layout is used, and the original is restored before moving on.
        /// </summary>
        private void CheckBadCharacterKey(List<string> suggestions, string word)
        {
            int counter = -1;
            StringBuilder sb = new StringBuilder(word);

            string layout = currentSpellDictionary.Flag.RuleTypes["KEY"];
            for (int i = 0; i < sb.Length; i++)
            {
                char ch = sb[i];
                sb[i] = char.ToUpper(ch);
                if (ch != sb[i])
                {
                    this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                    sb[i] = ch;
                }

                int keyIndex = layout.IndexOf(ch);
                while (keyIndex >= 0)
                {
                    int index = keyIndex - 1;
                    if ((index >= 0) && (layout[index] != '|'))
                    {
                        sb[i] = layout[index];
                        this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                    }

                    index = keyIndex + 1;
                    if ((index < layout.Length) && (layout[index] != '|'))
                    {
                        sb[i] = layout[index];
                        this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                    }

                    // Searching on from the right neighbour finds the next occurrence of the same
                    // character; the loop ends when none is left.
                    keyIndex = layout.IndexOf(ch, index);
                }

                sb[i] = ch;
            }
        }

        /// <summary>
        /// Exchanges each character with every other one two to MaxDistance places away in either
        /// direction, restoring both before the next try; adjacent pairs are left to
        /// CheckSwapCharacter. Exchanging positions 0 and 2 of "batle" gives "table". Each pair
        /// comes up twice, once from each side, and TestSuggestions drops the repeat.
        /// </summary>
        private void CheckLongSwapCharacter(List<string> suggestions, string word)
        {
            int counter = -1;
            StringBuilder sb = new StringBuilder(word, word.Length);

            for (int i = 0; i < sb.Length; i++)
            {
                char ch = sb[i];
                int end = Math.Min(sb.Length, i + MaxDistance + 1);
                int previous = i - 1;
                int next = i + 1;

                for (int index = Math.Max(0, i - MaxDistance); index < end; index++)
                {
                    if ((index < previous) || (index > next))
                    {
                        char other = sb[index];
                        sb[index] = ch;
                        sb[i] = other;
                        this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                        sb[index] = other;
                        sb[i] = ch;
                    }
                }
            }
        }

        /// <summary>
        /// Builds every spelling reachable by replacing text with other members of its MAP group; a
        /// group holding "e" and "é" turns "cafe" into "café". Words under two characters are
        /// skipped. A budget of 100 candidate tests, shared across the recursion, ends the search.
        /// </summary>
        private void CheckMapCharacters(List<string> suggestions, string word)
        {
            if (word.Length < 2 || currentSpellDictionary.MapCharacter == null)
            {
                return;
            }

            string defaultString = string.Empty;

            int counter = 100;
            this.CheckMapping(word, ref defaultString, 0, suggestions, ref counter);
        }

        /// <summary>
        /// Recursively extends nominee from index. When some group member starts the remaining
        /// text, that member is consumed and one branch is explored for each member of the group,
        /// the unchanged one included. When none matches, the character is copied. nominee is
        /// passed by reference and reset to orgNominee before each branch, so branches do not leak
        /// into each other.
        /// </summary>
        private void CheckMapping(string word, ref string nominee, int index, List<string> suggestions, ref int iterationCount)
        {
            // A finished nominee is added when it is new and CheckSuggWord accepts it. The
            // unchanged word is built this way too, and it only passes when it is itself a valid
            // suggestion.
            if (index >= word.Length)
            {
                if (!suggestions.Contains(nominee) && this.CheckSuggWord(nominee, ref iterationCount))
                {
                    suggestions.Add(nominee);
                }

                return;
            }

            bool match = false;
            foreach (List<string> maps in currentSpellDictionary.MapCharacter)
            {
                foreach (string item in maps)
                {
                    if (word.Substring(index).StartsWith(item))
                    {
                        match = true;
                        string orgNominee = nominee;
                        foreach (string mapString in maps)
                        {
                            nominee = orgNominee + mapString;
                            this.CheckMapping(word, ref nominee, index + item.Length, suggestions, ref iterationCount);
                            if (iterationCount == 0)
                            {
                                return;
                            }
                        }
                    }
                }
            }

            if (!match)
            {
                nominee += word[index];
                this.CheckMapping(word, ref nominee, index + 1, suggestions, ref iterationCount);
            }
        }

        /// <summary>
        /// Swaps each adjacent pair in turn and restores it. Four- and five-letter words also get a
        /// double swap of the first and last pairs, so "ahev" gives "have". Five-letter words
        /// additionally get characters 1 and 2 swapped together with the last pair.
        /// </summary>
        private void CheckSwapCharacter(List<string> suggestions, string word)
        {
            int counter = -1;
            if (word.Length < 2)
            {
                return;
            }

            StringBuilder sb = new StringBuilder(word, word.Length);

            for (int i = sb.Length - 1, j = 0; j < i; j++)
            {
                int next = j + 1;
                char ch = sb[j];
                sb[j] = sb[next];
                sb[next] = ch;

                this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                sb[next] = sb[j];
                sb[j] = ch;
            }

            if (sb.Length == 4 || sb.Length == 5)
            {
                sb[0] = word[1];
                sb[1] = word[0];
                sb[2] = word[2];
                sb[sb.Length - 2] = word[sb.Length - 1];
                sb[sb.Length - 1] = word[sb.Length - 2];
                this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                if (sb.Length == 5)
                {
                    sb[0] = word[0];
                    sb[1] = word[2];
                    sb[2] = word[1];
                    this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                }
            }
        }

        /// <summary>
        /// At each split point, first asks whether the spaced form is itself a dictionary entry
        /// and, if so, puts it at the front of the list. Until such an entry is found, it also
        /// offers the split when both halves are accepted words. "alot" yields "a lot" when "a" and
        /// "lot" are listed. Words under three characters are skipped.
        /// </summary>
        private void CheckTwoWords(List<string> suggestions, string word)
        {
            bool foundSpacedWord = false;

            if (string.IsNullOrEmpty(word) || word.Length < 3)
            {
                return;
            }

            for (int i = 1; i < word.Length; i++)
            {
                string spacedWord = word.Substring(0, i) + " " + word.Substring(i);
                if (this.CheckWord(spacedWord) != null)
                {
                    if (!foundSpacedWord)
                    {
                        foundSpacedWord = true;
                    }

                    suggestions.Insert(0, spacedWord);
                }

                if (!foundSpacedWord)
                {
                    string firstPart = word.Substring(0, i);
                    string secondPart = word.Substring(i);
                    if (this.CheckWord(firstPart) != null && this.CheckWord(secondPart) != null)
                    {
                        if (!suggestions.Contains(firstPart + ' ' + secondPart))
                        {
                            suggestions.Add(firstPart + ' ' + secondPart);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each pair in the replacement table, every occurrence of the first string is replaced
        /// by the second, one occurrence at a time: a pair ("f", "ph") turns "fone" into "phone".
        /// Pairs with an empty source are skipped, and an empty target produces no candidate. The
        /// search advances by one character, so overlapping occurrences are each tried.
        /// </summary>
        private void CheckReplacement(List<string> suggestions, string word)
        {
            int counter = -1;
            if (word.Length < 2 || currentSpellDictionary.ReplacementTable == null)
            {
                return;
            }

            for (int i = 0; i < currentSpellDictionary.ReplacementTable.Count; i++)
            {
                List<string> replacement = currentSpellDictionary.ReplacementTable[i];
                if (!string.IsNullOrEmpty(replacement[0]))
                {
                    int position = word.IndexOf(replacement[0], StringComparison.Ordinal);
                    while (position >= 0)
                    {
                        if (!string.IsNullOrEmpty(replacement[1]))
                        {
                            int after = position + replacement[0].Length;
                            int tailLength = word.Length - after;
                            StringBuilder builder = new StringBuilder(position + replacement[1].Length + tailLength);
                            builder.Append(word, 0, position);
                            builder.Append(replacement[1]);
                            builder.Append(word, after, tailLength);
                            this.TestSuggestions(suggestions, builder.ToString(), ref counter);
                        }

                        position = word.IndexOf(replacement[0], position + 1, StringComparison.Ordinal);
                    }
                }
            }
        }

#pragma warning disable SA1300 // Element should begin with upper-case letter
        /// <summary>
        /// Splits the text on DELIMITERS and checks each word through GetSuggestions with spelling
        /// on and with suggestions and adding off. It appends one SpellInfo per word, in text
        /// order. spellCollection is replaced at the start, so a text that yields no words or no
        /// dictionary leaves it empty. The dictionary is loaded once for all words.
        /// </summary>
        private void CheckSpelling(int languageID, string textToCheck, bool? ignoreUppercase = default, string userName = null)
#pragma warning restore SA1300 // Element should begin with upper-case letter
        {
            this.spellCollection = new List<SpellInfo>();

            if (string.IsNullOrEmpty(textToCheck))
            {
                return;
            }

            string[] words = textToCheck.Trim().Split(DELIMITERS, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }

            SpellCheckDictionary spellCheckerDictionary = LoadDictionary(languageID);
            if (spellCheckerDictionary == null)
            {
                return;
            }

            foreach (var word in words)
            {
                this.GetSuggestions(spellCheckerDictionary, word, true, false, false, ignoreUppercase, userName);
                this.spellCollection.Add(new SpellInfo() { Text = this.formattedText, HasSpellError = this.hasSpellingError });
            }
        }

        /// <summary>
        /// The Contains check runs first, so a repeated candidate neither spends the test budget
        /// nor is looked up again.
        /// </summary>
        private void TestSuggestions(List<string> suggestions, string nominee, ref int counter)
        {
            if (!suggestions.Contains(nominee) && this.CheckSuggWord(nominee, ref counter))
            {
                suggestions.Add(nominee);
            }
        }

        /// <summary>
        /// counter is a test budget: −1 means unlimited, otherwise each call spends one, and at 0
        /// the call refuses without a lookup, which lets generators stop. A direct entry is refused
        /// if its first flag list carries FORBIDDENWORD, NOSUGGEST or SUBSTANDARD. Flag lists
        /// marked NEEDAFFIX or ONLYINCOMPOUND are passed over, and if none remains the suffix
        /// search decides. A word with no direct entry goes through the prefix search and then the
        /// suffix search.
        /// </summary>
        private bool CheckSuggWord(string word, ref int counter)
        {
            if (counter != -1)
            {
                if (counter == 0)
                {
                    return false;
                }

                counter--;
            }

            Dictionary<string, List<string>> spellCheckDescription;
            List<List<string>> spellDescription = this.FindRuleFromDictionary(word);
            if (spellDescription.Count != 0)
            {
                List<string> rule = spellDescription[0];
                if ((currentSpellDictionary.Flag.RuleTypes.ContainsKey("FORBIDDENWORD") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["FORBIDDENWORD"])) ||
                    (currentSpellDictionary.Flag.RuleTypes.ContainsKey("NOSUGGEST") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["NOSUGGEST"])) ||
                    (currentSpellDictionary.Flag.RuleTypes.ContainsKey("SUBSTANDARD") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["SUBSTANDARD"])))
                {
                    return false;
                }

                int index = 0;
                while (rule != null && ((currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])) || (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"]))))
                {
                    index++;
                    rule = index < spellDescription.Count ? spellDescription[index] : null;
                }

                spellCheckDescription = rule != null ? new Dictionary<string, List<string>>() : null;
                spellCheckDescription?.Add(word, rule);
            }
            else
            {
                spellCheckDescription = this.TestPrefix(word);
            }

            if (spellCheckDescription == null)
            {
                spellCheckDescription = this.TestSuffix(word, null, null, false);
            }

            // Whatever matched, the licensing flag list must not carry FORBIDDENWORD, NOSUGGEST or
            // ONLYINCOMPOUND.
            if (spellCheckDescription != null)
            {
                List<string> rule = spellCheckDescription.Values.ElementAt(0);
                if ((currentSpellDictionary.Flag.RuleTypes.ContainsKey("FORBIDDENWORD") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["FORBIDDENWORD"])) ||
                    (currentSpellDictionary.Flag.RuleTypes.ContainsKey("NOSUGGEST") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["NOSUGGEST"])) ||
                    (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && rule.Contains(currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"])))
                {
                    return false;
                }

                if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("COMPOUNDFLAG"))
                {
                    if (rule.Contains(currentSpellDictionary.Flag.RuleTypes["COMPOUNDFLAG"]))
                    {
                        return true;
                    }
                    else
                    {
                        return true;
                    }
                }

                return true;
            }

            return false;
        }
    }
}

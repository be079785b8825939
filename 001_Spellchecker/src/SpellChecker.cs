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
        private const int MaxDistance = 4;

        private static string customDictionaryPath;

        /// <summary>
        /// Lock that guards the shared dictionary collections.
        /// </summary>
        private static readonly object GetDictionaryLock = new object();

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

        private bool hasSpellingError;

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
            if (dictionaryCacheLimit <= 0)
            {
              throw new InvalidOperationException("Dictionary cache limit must be greater than zero");
            }

            if(dictionaryColl == null || (dictionaryColl != null && dictionaryColl.Count == 0))
            {
                throw new InvalidOperationException("DictionaryData collection should contain atleast one element");
            }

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
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            SpellCheckDictionary spellCheckDictionary = LoadDictionary(languageID);
            if (spellCheckDictionary != null)
            {
                this.GetSuggestions(spellCheckDictionary, data, checkSpelling, checkSuggestion, addWord, false, null);
            }
        }

        /// <summary>
        /// Checks whether the requested text has any errors.
        /// </summary>
        /// <param name="spellCheckData">The object containing the data for spell checking.</param>
        public void GetSuggestions(SpellCheckOptions spellCheckData)
        {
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
            if (!File.Exists(dicPath))
            {
                return;
            }

            if (!string.IsNullOrEmpty(rootWord))
            {
                this.rootWord = rootWord;
            }

            if (possibleWords == null || !File.Exists(affPath))
            {
                using (StreamWriter file = File.AppendText(dicPath))
                {
                    file.WriteLine(rootWord);
                }
            }
            else
            {
                DictionaryData dictionary = new DictionaryData() { DictionaryPath = dicPath, AffixPath = affPath };
                SpellCheckDictionary dict = new SpellCheckDictionary(dictionary);
                StringBuilder possibleRules = new StringBuilder();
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
                    if (!string.IsNullOrEmpty(possibleRules.ToString()))
                    {
                        wordsToAdd = this.rootWord + "/" + possibleRules.ToString();
                    }

                    file.WriteLine(wordsToAdd);
                }
            }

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
            info.AddValue("SpellCollection", this.spellCollection);
            info.AddValue("HasSpellingError", this.hasSpellingError);
            info.AddValue("Suggestions", this.suggestions);
        }

        private static SpellCheckDictionary LoadDictionary(int language)
        {
            lock (GetDictionaryLock)
            {
                SpellCheckDictionary spellCheckerDictionary = GetDictionary(language);
                if (spellCheckerDictionary != null)
                {
                    return spellCheckerDictionary;
                }

                while (dictionariesCacheLimit <= spellDictionaryColl.Count)
                {
                    spellDictionaryColl.RemoveAt(0);
                }

                foreach (DictionaryData dictionary in dictionaryDataColl)
                {
                    if (dictionary.LanguadeID == language)
                    {
                        if (string.IsNullOrEmpty(dictionary.PersonalDictPath) && !string.IsNullOrEmpty(customDictionaryPath))
                        {
                            dictionary.PersonalDictPath = customDictionaryPath;
                        }

                        spellCheckerDictionary = new SpellCheckDictionary(dictionary);
                        spellDictionaryColl.Add(spellCheckerDictionary);
                        break;
                    }
                }

                return spellCheckerDictionary;
            }
        }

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

        private static string PrefixAdd(Entry entry, string word)
        {
            string add = entry.Add;
            string remove = entry.Remove != null ? entry.Remove!.ToString() : string.Empty;

            if (word.Length > remove.Length && entry.Match != null && entry.Match.IsMatch(word))
            {
                if (remove.Length == 0 || word.StartsWith(remove, StringComparison.Ordinal))
                {
                    return add + word.Substring(remove.Length, word.Length - remove.Length);
                }
            }

            return string.Empty;
        }

        private static string SuffixAdd(Entry entry, string word)
        {
            string add = entry.Add;
            string remove = entry.Remove != null ? entry.Remove!.ToString() : string.Empty;

            if (word.Length > remove.Length && entry.Match != null && entry.Match.IsMatch(word))
            {
                if (remove.Length == 0 || word.Substring(word.Length - remove.Length).Equals(remove, StringComparison.Ordinal))
                {
                    return word.Substring(0, word.Length - remove.Length) + add;
                }
            }

            return string.Empty;
        }

        // Suggestion
        private static int GetCommonSubSequenceLength(string s, string text2)
        {
            LongestCommonSubSequence(s, text2, out int length, out int index, out int[] commonArray);
            if (commonArray == null)
            {
                return 0;
            }

            int l = index;
            int r = 0;
            while ((length != 0) && (l != 0))
            {
                if (commonArray[length * (index + 1) + l] == 1)
                {
                    r++;
                    length--;
                    l--;
                }
                else if (commonArray[length * (index + 1) + l] == 0)
                {
                    length--;
                }
                else
                {
                    l--;
                }
            }

            return r;
        }

        private static void LongestCommonSubSequence(string text, string text2, out int length, out int index, out int[] commonArray)
        {
            length = text.Length;
            index = text2.Length;

            int lengthLimit = index + 1;

            int[] numArray = new int[(length + 1) * lengthLimit];
            commonArray = new int[(length + 1) * lengthLimit];

            for (int i = 1; i <= length; i++)
            {
                int num2 = i - 1;
                for (int j = 1; j <= index; j++)
                {
                    int num4 = (i * lengthLimit) + j;
                    int num5 = j - 1;
                    int num6 = num2 * lengthLimit;
                    if (text[num2] == text2[num5])
                    {
                        numArray[num4] = numArray[num6 + num5] + 1;
                        commonArray[num4] = 1;
                    }
                    else
                    {
                        int num7 = numArray[num6 + j];
                        int num8 = numArray[num4 - 1];

                        if (num7 >= num8)
                        {
                            numArray[num4] = num7;
                            commonArray[num4] = 0;
                        }
                        else
                        {
                            numArray[num4] = num8;
                            commonArray[num4] = 1;
                        }
                    }
                }
            }
        }

        // Suggestion

        private static int GetCommonCharacterPositions(string text1, string text2, ref bool isSwap)
        {
            string text = text2.ToLower();
            int index = 0;
            int num2 = 0;
            int num3 = 0;
            int num4 = 0;

            int i = 0;

            while ((i < text.Length) && (i < text1.Length))
            {
                if (text1[i] == text[i])
                {
                    index++;
                }
                else
                {
                    if (num2 == 0)
                    {
                        num3 = i;
                    }
                    else if (num2 == 1)
                    {
                        num4 = i;
                    }

                    num2++;
                }

                i++;
            }

            isSwap = (((num2 == 2) && (i == text.Length)) && (i < text1.Length)) && ((text1[num3] == text[num4]) && (text1[num4] == text[num3]));
            return index;
        }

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

        private static int NGramMethod(string text1, int index, string text2, NGramOption option)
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
                result = FindNGramWeighted(index, text1, text2);
            }
            else
            {
                result = FindNGramNonWeighted(index, text1, text2);
            }

            int num2;
            if (HasFlag(option, NGramOption.LongerWorst))
            {
                num2 = ((text2.Length - text1.Length) - 2);
            }
            else if (HasFlag(option, NGramOption.Mismatch))
            {
                num2 = (Math.Abs(text2.Length - text1.Length) - 2);
            }
            else
            {
                num2 = 0;
            }

            if (num2 > 0)
            {
                result -= num2;
            }

            return result;
        }

        private static int FindNGramWeighted(int index, string text1, string text2)
        {
            int value = 0;
            int num2 = text1.Length - 1;
            for (int i = 0; i <= num2; i++)
            {
                if (text2.Contains(text1[i].ToString()))
                {
                    value++;
                }
                else if ((i == 0) || (i == num2))
                {
                    value -= 2;
                }
                else
                {
                    value--;
                }
            }

            for (int j = 2; j <= index; j++)
            {
                int num5 = 0;
                int num6 = text1.Length - j;
                for (int k = 0; k <= num6; k++)
                {
                    if (text2.Contains(text1.Substring(k, j)))
                    {
                        num5++;
                    }
                    else if ((k == 0) || (k == num6))
                    {
                        num5 -= 2;
                    }
                    else
                    {
                        num5--;
                    }
                }

                value += num5;
            }

            return value;
        }

        private static int FindNGramNonWeighted(int index, string text1, string text2)
        {
            int num = 0;
            for (int i = 0; i < text1.Length; i++)
            {
                if (text2.Contains(text1[i].ToString()))
                {
                    num++;
                }
            }

            int num2 = num;
            for (int j = 2; (j <= index) && (num >= 2); j++)
            {
                int num4 = 0;
                int num5 = text1.Length - j;
                for (int k = 0; k <= num5; k++)
                {
                    if (text2.Contains(text1.Substring(k, j)))
                    {
                        num4++;
                    }
                }

                num = num4;
                num2 += num;
            }

            return num2;
        }

        private static bool HasFlag(NGramOption option, NGramOption flag)
        {
            return ((option & flag) == flag) ? true : false;
        }

        // Suggestion
        private static void SwapString(StringBuilder stringBuilder, int index1, int index2)
        {
            char tempChar = stringBuilder[index1];
            stringBuilder[index1] = stringBuilder[index2];
            stringBuilder[index2] = tempChar;
        }

        private static string FormatText(string text)
        {
            text = Regex.Replace(text, "^[\\s]*", string.Empty);
            text = Regex.Replace(text, "[\\s]*$", string.Empty);
            text = Regex.Replace(text, @"^[#@!~\$%^&\*\(\)\-_\+\.=\{\}\[\]:;,<>\?'\\\""\“\”\//0123456789\u2013\u2610\u2611\u2612\u25A1]+", string.Empty);
            text = Regex.Replace(text, @"[#@!~\$%^&\*\(\)\-_\+\.=\{\}\[\]:;,<>\?'\\\""\“\”\//0123456789\u2013\u2610\u2611\u2612\u25A1]+$", string.Empty);
            return text;
        }

        private static bool CheckForNumerics(string text)
        {
            Regex r = new Regex("^[0-9]+$");
            if (r.IsMatch(text))
            {
                return true;
            }

            string s = text;
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsDigit(s[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private static string ExtractPlaceholderText(string text)
        {
            if (text.Length >= 2 && text[0] == '\u00AB' && text[text.Length - 1] == '\u00BB')
            {
                // Extract the text inside "«...»"
                return text.Substring(1, text.Length - 2);
            }

            return text;
        }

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

        private static string ConstructRule(string rootWord, string word, SpellCheckDictionary spellCheckDictionary)
        {
            string frule = TestPrefix(rootWord, word, spellCheckDictionary);
            if (frule == null)
            {
                frule = TestSuffix(rootWord, word, null, null, false, spellCheckDictionary);
            }

            return frule;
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
            List<Dictionary<string, Entry>> preCondition = new List<Dictionary<string, Entry>>();

            if (spellCheckDictionary.PrefixIndexedByKey != null && spellCheckDictionary.PrefixIndexedByKey.TryGetValue(word[0], out Dictionary<string, Rule>? dictionary))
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

            foreach (Dictionary<string, Entry> entry in preCondition)
            {
                string key = entry.Keys.ElementAt(0);
                Entry value1 = entry.Values.ElementAt(0);
                if (spellCheckDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && spellCheckDictionary.Flag.RuleTypes.ContainsKey("COMPOUNDPERMITFLAG"))
                {
                    string onlyincompoundValue = spellCheckDictionary.Flag.RuleTypes["ONLYINCOMPOUND"];
                    string compoundpermitValue = spellCheckDictionary.Flag.RuleTypes["COMPOUNDPERMITFLAG"];
                    if (value1.ContinuousClass != null && (value1.ContinuousClass.Contains(onlyincompoundValue) || !value1.ContinuousClass.Contains(compoundpermitValue)))
                    {
                        continue;
                    }
                }

                string wordPrefix = TestWordPrefix(rootWord, key, value1, word, spellCheckDictionary);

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
            if (word.Length - entry.Add.Length > 0)
            {
                string val;
                string remove = entry.Remove == null ? string.Empty : entry.Remove.ToString();
                string extension = word.Substring(entry.Add.Length);
                if (string.IsNullOrEmpty(remove))
                {
                    val = extension;
                }
                else if (string.IsNullOrEmpty(extension))
                {
                    val = remove;
                }
                else
                {
                    val = remove + extension;
                }

                if (CheckCondition(entry.Match, val))
                {
                    if (val == rootWord)
                    {
                        if (entry.ContinuousClass == null || (entry.ContinuousClass != null && spellCheckDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && !entry.ContinuousClass.Contains(spellCheckDictionary.Flag.RuleTypes["NEEDAFFIX"])))
                        {
                            return prefixFlag;
                        }
                    }

                    string wordSuffix = TestSuffix(rootWord, val, prefixFlag, entry, true, spellCheckDictionary);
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
            bool nextAffix = false;
            string checkCompoundFlag = string.Empty;
            if (spellCheckDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND"))
            {
                checkCompoundFlag = spellCheckDictionary.Flag.RuleTypes["ONLYINCOMPOUND"];
            }

            if (prefixEntry != null && prefixEntry.ContinuousClass != null && spellCheckDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX"))
            {
                string needAffix = spellCheckDictionary.Flag.RuleTypes["NEEDAFFIX"];
                nextAffix = !prefixEntry.ContinuousClass.Contains(needAffix);
            }
            else if (prefixEntry != null && prefixEntry.ContinuousClass == null)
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

                if (((!isCrossProduct && prefixEntry == null) || nextAffix) || (entry.ContinuousClass != null && spellCheckDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && !entry.ContinuousClass.Contains(spellCheckDictionary.Flag.RuleTypes["NEEDAFFIX"])))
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
            int wordLength = word.Length - entry.Add.Length;

            Regex pattern = entry.Match == null ? new Regex(string.Empty) : entry.Match;

            if (wordLength > 0)
            {
                Regex remove = entry.Remove == null ? new Regex(string.Empty) : entry.Remove;
                string extractWord = word.Substring(0, wordLength) + remove.ToString().Replace("$", string.Empty);
                if (pattern.IsMatch(extractWord))
                {
                    if (extractWord == rootWord || (prefixEntry != null && prefixEntry.ContinuousClass != null && prefixEntry.ContinuousClass.Contains(affixKey)))
                    {
                        if (!isCrossProduct || (prefixEntry != null && entry.ContinuousClass != null && entry.ContinuousClass.Contains(prefixFlag)))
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
            if (word.Length < 5)
            {
                return;
            }

            int counter = -1;
            int num2 = 0;
            StringBuilder sb = new StringBuilder(word.Length);
            for (int i = 2; i < word.Length; i++)
            {
                if (word[i] == word[i - 2])
                {
                    num2++;
                    if ((num2 == 3) || ((num2 == 2) && (i >= 4)))
                    {
                        sb.Clear();
                        sb.Append(word, 0, i - 1);
                        sb.Append(word, i + 1, (word.Length - i) - 1);
                        this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                        num2 = 0;
                    }
                }
                else
                {
                    num2 = 0;
                }
            }
        }

        private void CheckBadCharacter(List<string> suggestions, string word)
        {
            int counter = 200;
            string ruleName = currentSpellDictionary.Flag.RuleTypes["TRY"];
            if (string.IsNullOrEmpty(ruleName))
            {
                return;
            }

            StringBuilder sb = new StringBuilder(word);
            for (int i = 0; i < ruleName.Length; i++)
            {
                for (int j = sb.Length - 1; j >= 0; j--)
                {
                    char ch = sb[j];
                    if (ruleName[i] != ch)
                    {
                        sb[j] = ruleName[i];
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
                int length = Math.Min(MaxDistance + i + 1, stringBuilder.Length);
                for (int j = i + 1; j < length; j++)
                {
                    SwapString(stringBuilder, j, j - 1);
                    int num4 = j - i;
                    if (num4 >= 2)
                    {
                        this.TestSuggestions(suggestions, stringBuilder.ToString(), ref counter);
                    }
                }
            }

            for (int k = word.Length - 1; k >= 0; k--)
            {
                stringBuilder.Clear();
                stringBuilder.Append(word);
                int num6 = Math.Max(k - MaxDistance, 0);
                for (int m = k - 1; m >= num6; m--)
                {
                    SwapString(stringBuilder, m, m + 1);
                    int num7 = k - m;
                    if (num7 >= 2)
                    {
                        this.TestSuggestions(suggestions, stringBuilder.ToString(), ref counter);
                    }
                }
            }
        }

        private void CheckForgotCharacter(List<string> suggestions, string word)
        {
            int counter = 200;
            string ruleName = currentSpellDictionary.Flag.RuleTypes["TRY"];

            if (string.IsNullOrEmpty(ruleName))
            {
                return;
            }

            StringBuilder sb = new StringBuilder(word, (word.Length + 1));

            foreach (char ch in ruleName)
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
            string val = value.Trim();
            if (string.IsNullOrEmpty(val))
            {
                return new List<List<string>>();
            }

            if (this.currentSpellDictionary.DictionaryTable.TryGetValue(val, out var rules))
            {
                return rules;
            }

            string lower;
            if (val.Length > 1)
            {
                lower = val[0].ToString().ToLower() + val.Substring(1);
                if (lower != val && this.currentSpellDictionary.DictionaryTable.TryGetValue(lower, out rules))
                {
                    return rules;
                }

                if ((val.ToUpper() == val) && (lower != val) && this.currentSpellDictionary.DictionaryTable.TryGetValue(val.ToLower(), out rules))
                {
                    return rules;
                }
            }
            else
            {
                lower = val.ToLower();
                if (lower != val && this.currentSpellDictionary.DictionaryTable.TryGetValue(lower, out rules))
                {
                    return rules;
                }
            }

            // Try second upper case because we already checked first and lower case, we check second upper case (Abcd)
            if (val.Length > 2)
            {
                // If val is ABCDEF, we check Abcdef here
                lower = val.Substring(0, 1).ToUpper() + val.Substring(1).ToLower();

                if (lower != val && this.currentSpellDictionary.DictionaryTable.TryGetValue(lower, out rules))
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
            word = FormatText(word);
            if (string.IsNullOrEmpty(word))
            {
                return new List<string>();
            }

            string upper = word.ToUpper();
            bool isUpperCase = upper == word ? true : false;

            var headSuggestions = new List<string>();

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

            for (int i = 0; i < headSuggestions.Count; i++)
            {
                if (tailSuggestions.Count > 15)
                {
                    break;
                }

                string sWord = headSuggestions[i].ToLower();
                if (lowerSuggestions.IndexOf(sWord) < 0)
                {
                    tailSuggestions.Add(headSuggestions[i]);
                    lowerSuggestions.Add(sWord);
                }
            }

            if (tailSuggestions.Count == 0)
            {
                this.NGramSuggestion(tailSuggestions, word.ToLower());
            }

            if ((tailSuggestions.Count > 0) & (isUpperCase))
            {
                tailSuggestions = tailSuggestions.Select(s =>
                       {
                           s = s.ToUpper();
                           return s;
                       }).ToList();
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
            int minimumLength, maximumLength;
            const int MAX_SUGGESTION_WEIGHTED = 100;

            var guesses = new NGramSuggestion[MAX_SUGGESTION_WEIGHTED];

            for (int i = 0; i < MAX_SUGGESTION_WEIGHTED; i++)
            {
                guesses[i] = new NGramSuggestion(i);
            }

            int index = guesses.Length - 1;

            minimumLength = Math.Max(word.Length - 4, 0);
            maximumLength = word.Length + 4;
            var num5 = (from s in this.currentSpellDictionary.DictionaryTable where s.Key.Length >= minimumLength && s.Key.Length <= maximumLength select s)
                .ToDictionary(s => s.Key, s => s.Value);

            foreach (KeyValuePair<string, List<List<string>>> item2 in num5)
            {
                foreach (List<string> item3 in item2.Value)
                {
                    string input = item2.Key.Substring(1);
                    if (!char.IsUpper(item2.Key[0]) || !(item2.Key.Substring(1).ToLower() == input))
                    {
                        int weighted = NGramMethod(word, 3, item2.Key, NGramOption.LongerWorst | NGramOption.Lowering) + GetLeftStringIndex(word, item2.Key);
                        if (weighted > guesses[index].Weighted)
                        {
                            guesses[index].Weighted = weighted;
                            guesses[index].WordDetails = new Dictionary<string, List<string>>() { { item2.Key, item3 } };

                            int data = weighted;
                            for (int j = 0; j < guesses.Length; j++)
                            {
                                if (guesses[j].Weighted < data)
                                {
                                    index = j;
                                    data = guesses[j].Weighted;
                                }
                            }
                        }
                    }
                }
            }

            int sum = 0;
            var builder = new StringBuilder(word.Length);
            for (int a = 1; a < 4; a++)
            {
                builder.Clear();
                builder.Append(word);

                int b = a;
                while (b < builder.Length)
                {
                    builder[b] = '*';
                    b += 4;
                }

                sum += NGramMethod(word, word.Length, builder.ToString(), NGramOption.Mismatch | NGramOption.Lowering);
            }

            sum = (sum / 3) - 1;
            var data1 = new NGramWord[MAX_SUGGESTION_WEIGHTED * 2];
            for (int i = 0; i < data1.Length; i++)
            {
                data1[i] = new NGramWord(i);
            }

            index = data1.Length - 1;

            var dataArray = new WordGuess[MAX_SUGGESTION_WEIGHTED];

            for (int g = 0; g < guesses.Length; g++)
            {
                Dictionary<string, List<string>> entry = guesses[g].WordDetails;
                if (entry != null)
                {
                    int baseWord = this.ConstructBaseWord(dataArray, entry, word);
                    for (int i = 0; i < baseWord; i++)
                    {
                        WordGuess currentWordDetails = dataArray[i];
                        int weighted = NGramMethod(word, word.Length, currentWordDetails.Word, NGramOption.Mismatch | NGramOption.Lowering) + GetLeftStringIndex(word, currentWordDetails.Word);
                        if (weighted > sum)
                        {
                            if (weighted > data1[index].Weighted)
                            {
                                data1[index].Weighted = weighted;
                                data1[index].Word = currentWordDetails.Word;
                                data1[index].Origin = currentWordDetails.Origin;

                                int data = weighted;
                                for (int x = 0; x < data1.Length; x++)
                                {
                                    if (data1[x].Weighted < data)
                                    {
                                        index = x;
                                        data = data1[x].Weighted;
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

                        dataArray[i] = currentWordDetails;
                    }
                }
            }

            dataArray = null;
            Array.Sort(data1, (a, b) => b.Weighted.CompareTo(a.Weighted));
            bool isCommon = false;
            for (int i = 0; i < data1.Length; i++)
            {
                if (data1[i].Word != null)
                {
                    string name = data1[i].Word.ToLower();
                    int length = data1[i].Word.Length;
                    int commonSubSequenceLength = GetCommonSubSequenceLength(word, name);

                    if (word.Length == length && word.Length == commonSubSequenceLength)
                    {
                        data1[i].Weighted += 2000;
                        break;
                    }

                    int value = NGramMethod(word, 2, name, NGramOption.Mismatch | NGramOption.Lowering | NGramOption.Weighted) + NGramMethod(name, 2, word, NGramOption.Mismatch | NGramOption.Lowering | NGramOption.Weighted);

                    data1[i].Weighted = (((((((2 * commonSubSequenceLength) - Math.Abs(word.Length - length)) + GetLeftStringIndex(word, name)) + (GetCommonCharacterPositions(word, name, ref isCommon) != 0 ? 1 : 0)) + (isCommon ? 10 : 0)) + NGramMethod(word, 4, name, NGramOption.Mismatch | NGramOption.Lowering)) + value) + ((value < ((word.Length + length) * 1D)) ? -1000 : 0);
                }
            }

            Array.Sort(data1, (a, b) => b.Weighted.CompareTo(a.Weighted));
            int count = suggestions.Count;
            int num11 = Math.Min(15, count + 4);
            bool flag4 = false;
            for (int i = 0; i < data1.Length; i++)
            {
                if (data1[i].Word != null)
                {
                    if (suggestions.Count < num11)
                    {
                        if ((!flag4) || (data1[i].Weighted > 1000))
                        {
                            if (data1[i].Weighted > 1000)
                            {
                                flag4 = true;
                            }
                            else if (data1[i].Weighted < -100)
                            {
                                flag4 = true;
                                if (suggestions.Count > count)
                                {
                                    data1[i].Clear();
                                    continue;
                                }
                            }

                            bool flag5 = true;
                            for (int m = 0; m < suggestions.Count; m++)
                            {
                                int counter = -1;
                                if ((data1[i].Origin == null && data1[i].Word.Contains(suggestions[m])) || ((data1[i].Origin != null && data1[i].Origin.Contains(suggestions[m])) || !this.CheckSuggWord(data1[i].Word, ref counter)))
                                {
                                    flag5 = false;
                                    break;
                                }
                            }

                            if (flag5 && data1[i].Origin == null)
                            {
                                suggestions.Add(data1[i].Word);
                            }
                        }
                    }

                    data1[i].Clear();
                }
            }
        }

        // one term extended suggestion using suffixes and prefixes
        private int ConstructBaseWord(WordGuess[] suggestions, Dictionary<string, List<string>> entry, string badWord)
        {
            int num = 0;
            List<string> list = entry.Values.ElementAt(0);
            string text = entry.Keys.ElementAt(0);
            if (num < suggestions.Length && !(currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && list.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])) && !(currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && list.Contains(currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"])))
            {
                suggestions[num].Word = text;
                if (suggestions[num].Word == null)
                {
                    return 0;
                }

                suggestions[num].Allow = false;
                suggestions[num].Origin = null;
                num++;
            }

            int num2;
            if (currentSpellDictionary.Suffixes != null)
            {
                List<Dictionary<string, Rule>> list2 = new List<Dictionary<string, Rule>>();
                foreach (string item2 in list)
                {
                    if (currentSpellDictionary.Suffixes.ContainsKey(item2))
                    {
                        Rule value = currentSpellDictionary.Suffixes[item2];
                        list2.Add(new Dictionary<string, Rule>() { { item2, value } });
                    }
                }

                for (int i = 0; i < list2.Count; i++)
                {
                    KeyValuePair<string, Rule> keyValuePair = list2[i].ElementAt(0);
                    for (int j = 0; j < keyValuePair.Value.Entries.Count; j++)
                    {
                        Entry entry2 = keyValuePair.Value.Entries[j];
                        string value2 = SpellCheckDictionary.Reversed(entry2.Add);
                        if (string.IsNullOrEmpty(value2) || (badWord.Length > value2.Length && badWord.Substring(badWord.Length - value2.Length).Equals(entry2.Add, StringComparison.Ordinal)))
                        {
                            if (entry2.ContinuousClass == null || !((currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && entry2.ContinuousClass.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])) || (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && entry2.ContinuousClass.Contains(currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"]))))
                            {
                                string text2 = SuffixAdd(entry2, text);
                                if (text2.Length != 0 && num < suggestions.Length)
                                {
                                    suggestions[num].Word = text2;
                                    suggestions[num].Allow = keyValuePair.Value.Combineable;
                                    suggestions[num].Origin = null;
                                    num++;
                                }
                            }
                        }
                    }
                }
            }

            num2 = num;
            if (currentSpellDictionary.Prefixes != null)
            {
                for (int k = 1; k < num2; k++)
                {
                    if (suggestions[k].Allow)
                    {
                        Dictionary<string, Rule> dictionary = new Dictionary<string, Rule>();
                        foreach (string item3 in list)
                        {
                            if (currentSpellDictionary.Prefixes.ContainsKey(item3))
                            {
                                Rule value3 = currentSpellDictionary.Prefixes[item3];
                                if (!dictionary.ContainsKey(item3))
                                {
                                    dictionary.Add(item3, value3);
                                }
                            }
                        }

                        foreach (KeyValuePair<string, Rule> item4 in dictionary)
                        {
                            foreach (Entry entry3 in item4.Value.Entries)
                            {
                                if (item4.Value.Combineable && (entry3.Add.Length == 0 || (badWord.Length > entry3.Add.Length && badWord.StartsWith(entry3.Add, StringComparison.Ordinal))))
                                {
                                    string text3 = PrefixAdd(entry3, suggestions[k].Word);
                                    if (text3.Length != 0 && num < suggestions.Length)
                                    {
                                        suggestions[num].Word = text3;
                                        suggestions[num].Allow = item4.Value.Combineable;
                                        suggestions[num].Origin = null;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (currentSpellDictionary.Prefixes != null)
            {
                List<Dictionary<string, Rule>> list3 = new List<Dictionary<string, Rule>>();
                foreach (string item5 in list)
                {
                    if (currentSpellDictionary.Prefixes.ContainsKey(item5))
                    {
                        Rule value4 = currentSpellDictionary.Prefixes[item5];
                        list3.Add(new Dictionary<string, Rule>() { { item5, value4 } });
                    }
                }

                foreach (Dictionary<string, Rule> item6 in list3)
                {
                    KeyValuePair<string, Rule> keyValuePair2 = item6.ElementAt(0);
                    foreach (Entry entry4 in keyValuePair2.Value.Entries)
                    {
                        string remove = entry4.Add;
                        if (remove.Length == 0 || (badWord.Length > remove.Length && badWord.StartsWith(remove, StringComparison.Ordinal)))
                        {
                            if (entry4.ContinuousClass == null || (entry4.ContinuousClass != null && !((currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && entry4.ContinuousClass.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])) || (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && entry4.ContinuousClass.Contains(currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"])))))
                            {
                                string text4 = PrefixAdd(entry4, text);
                                if (text4.Length != 0 && num < suggestions.Length)
                                {
                                    suggestions[num].Word = text4;
                                    suggestions[num].Allow = keyValuePair2.Value.Combineable;
                                    suggestions[num].Origin = null;
                                    num++;
                                }
                            }
                        }
                    }
                }
            }

            return num;
        }

        // Suggestion End

        private void GetSuggestions(SpellCheckDictionary spellCheckDictionary, string data, bool checkSpelling, bool checkSuggestion, bool addWord, bool? ignoreUppercase = default, string userName = null)
        {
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
                this.hasSpellingError = !(ignoreUppercase == true && data.All(chars => char.IsUpper(chars) || !char.IsLetterOrDigit(chars))) && !(string.IsNullOrEmpty(userName) ? this.CheckSpelling(data) : this.CheckSpellingWithUserDictionary(data, userName));
            }

            if (checkSuggestion && ((checkSpelling && this.hasSpellingError) || !checkSpelling))
            {
                this.suggestions = this.Suggest(data);
            }

            this.formattedText = ReplaceSymbols(this.formattedText);
            this.currentSpellDictionary = null;
        }

        private bool CheckSpellingWithUserDictionary(string word, string userName)
        {
            if (!string.IsNullOrEmpty(userName) && this.currentSpellDictionary.ExistsInUserDictionary(FormatText(word), userName))
            {
                return true;
            }

            return this.CheckSpelling(word);
        }

        private bool CheckSpelling(string word)
        {
            if (CheckForNumerics(word))
            {
                return true;
            }

            word = ExtractPlaceholderText(word);
            string rule;
            bool isPeriod = word.EndsWith(".");

            string formattedString = FormatText(word);

            if (string.IsNullOrEmpty(formattedString))
            {
                return true;
            }

            bool startWithUpper = (formattedString.Length > 1) ? char.IsUpper(formattedString[0]) : false;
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
                if (formattedString.ToUpper() == formattedString)
                {
                    secondWord = formattedString[0] + formattedString.Substring(1).ToLower();
                    rule = this.CheckWord(secondWord);
                }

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

            const string hyphen = "-";
            if (formattedString.Contains(hyphen))
            {
                int hyphenIndex = formattedString.IndexOf(hyphen);
                int lastIndex = formattedString.Length - 1;
                if ((hyphenIndex > 0) && (hyphenIndex < lastIndex))
                {
                    int num2 = formattedString.IndexOf(hyphen, hyphenIndex + 1);
                    if ((num2 > 0) && (num2 < lastIndex))
                    {
                        hyphenIndex = num2;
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

            if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ICONV") && !string.IsNullOrEmpty(currentSpellDictionary.Flag.RuleTypes["ICONV"]))
            {
                foreach (var item in currentSpellDictionary.Flag.IconvTypes)
                {
                    string actual = item.Key;
                    string replaceWith = item.Value;
                    if (word.Contains(actual))
                    {
                        string formatWord = word;
                        formatWord = formatWord.Replace(actual, replaceWith);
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

            List<List<string>> spellDescription = this.FindRuleFromDictionary(word);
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
            Dictionary<string, List<string>> entry = this.TestPrefix(word);

            if (entry == null)
            {
                entry = this.TestSuffix(word, null, null, false);
            }

            return entry;
        }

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

            foreach (Dictionary<string, Entry> entry in preCondition)
            {
                string key = entry.Keys.ElementAt(0);
                Entry value1 = entry.Values.ElementAt(0);
                if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND") && currentSpellDictionary.Flag.RuleTypes.ContainsKey("COMPOUNDPERMITFLAG"))
                {
                    string onlyincompoundValue = currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"];
                    string compoundpermitValue = currentSpellDictionary.Flag.RuleTypes["COMPOUNDPERMITFLAG"];
                    if (value1.ContinuousClass != null && (value1.ContinuousClass.Contains(onlyincompoundValue) || !value1.ContinuousClass.Contains(compoundpermitValue)))
                    {
                        continue;
                    }
                }

                Dictionary<string, List<string>> wordPrefix = this.TestWordPrefix(key, value1, word);
                if (wordPrefix != null)
                {
                    return wordPrefix;
                }
            }

            return null;
        }

        private Dictionary<string, List<string>> TestWordPrefix(string prefixFlag, Entry entry, string word)
        {
            if (word.Length - entry.Add.Length > 0)
            {
                string val;
                string remove = entry.Remove == null ? string.Empty : entry.Remove.ToString();
                string extension = word.Substring(entry.Add.Length);
                if (string.IsNullOrEmpty(remove))
                {
                    val = extension;
                }
                else if (string.IsNullOrEmpty(extension))
                {
                    val = remove;
                }
                else
                {
                    val = remove + extension;
                }

                if (CheckCondition(entry.Match, val))
                {
                    foreach (List<string> rule in this.FindRuleFromDictionary(val))
                    {
                        if (rule.Contains(prefixFlag))
                        {
                            if (entry.ContinuousClass == null || (entry.ContinuousClass != null && currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && !entry.ContinuousClass.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])))
                            {
                                return new Dictionary<string, List<string>>() { { val, rule } };
                            }
                        }
                    }

                    Dictionary<string, List<string>> suffix = this.TestSuffix(val, prefixFlag, entry, true);
                    if (suffix != null)
                    {
                        return suffix;
                    }
                }
            }

            return null;
        }

        private Dictionary<string, List<string>> TestSuffix(string word, string prefixFlag, Entry prefixEntry, bool isCrossProduct)
        {
            Dictionary<string, List<string>> spellCheckDescription;
            bool nextAffix = false;
            string checkCompoundFlag = string.Empty;
            if (currentSpellDictionary.Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND"))
            {
                checkCompoundFlag = currentSpellDictionary.Flag.RuleTypes["ONLYINCOMPOUND"];
            }

            if (prefixEntry != null && prefixEntry.ContinuousClass != null && currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX"))
            {
                string needAffix = currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"];
                nextAffix = !prefixEntry.ContinuousClass.Contains(needAffix);
            }
            else if (prefixEntry != null && prefixEntry.ContinuousClass == null)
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

                if (((!isCrossProduct && prefixEntry == null) || nextAffix) || (entry.ContinuousClass != null && currentSpellDictionary.Flag.RuleTypes.ContainsKey("NEEDAFFIX") && !entry.ContinuousClass.Contains(currentSpellDictionary.Flag.RuleTypes["NEEDAFFIX"])))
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
                    string key = affixKey;
                    foreach (List<string> rule in this.FindRuleFromDictionary(extractWord))
                    {
                        if (rule.Contains(key) || (prefixEntry != null && prefixEntry.ContinuousClass != null && prefixEntry.ContinuousClass.Contains(key)))
                        {
                            if (!isCrossProduct || (prefixEntry != null && (rule.Contains(prefixFlag) || (entry.ContinuousClass != null && entry.ContinuousClass.Contains(prefixFlag)))))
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
            int counter = -1;
            if (word.Length < 2)
            {
                return;
            }

            for (int i = word.Length - 1; i >= 0; i--)
            {
                string str;
                int num2 = word.Length - 1;
                if (i == 0)
                {
                    str = word.Substring(1);
                }
                else if (i == num2)
                {
                    str = word.Substring(0, num2);
                }
                else
                {
                    StringBuilder builder = new StringBuilder(num2);
                    builder.Append(word, 0, i);
                    builder.Append(word, i + 1, num2 - i);
                    str = builder.ToString();
                }

                this.TestSuggestions(suggestions, str, ref counter);
            }
        }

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

                int num3 = layout.IndexOf(ch);
                while (num3 >= 0)
                {
                    int index = num3 - 1;
                    if ((index >= 0) && (layout[index] != '|'))
                    {
                        sb[i] = layout[index];
                        this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                    }

                    index = num3 + 1;
                    if ((index < layout.Length) && (layout[index] != '|'))
                    {
                        sb[i] = layout[index];
                        this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                    }

                    num3 = layout.IndexOf(ch, index);
                }

                sb[i] = ch;
            }
        }

        private void CheckLongSwapCharacter(List<string> suggestions, string word)
        {
            int counter = -1;
            StringBuilder sb = new StringBuilder(word, word.Length);

            for (int i = 0; i < sb.Length; i++)
            {
                char ch = sb[i];
                int num2 = Math.Min(sb.Length, i + MaxDistance + 1);
                int num3 = i - 1;
                int num4 = i + 1;

                for (int index = Math.Max(0, i - MaxDistance); index < num2; index++)
                {
                    if ((index < num3) || (index > num4))
                    {
                        char ch2 = sb[index];
                        sb[index] = ch;
                        sb[i] = ch2;
                        this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                        sb[index] = ch2;
                        sb[i] = ch;
                    }
                }
            }
        }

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

        private void CheckMapping(string word, ref string nominee, int index, List<string> suggestions, ref int iterationCount)
        {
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
                int num3 = j + 1;
                char ch = sb[j];
                sb[j] = sb[num3];
                sb[num3] = ch;

                this.TestSuggestions(suggestions, sb.ToString(), ref counter);
                sb[num3] = sb[j];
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

        private void CheckTwoWords(List<string> suggestions, string word)
        {
            bool hasSpellingError = false;

            if (string.IsNullOrEmpty(word) || word.Length < 3)
            {
                return;
            }

            for (int i = 1; i < word.Length; i++)
            {
                string firstWord = word.Substring(0, i) + " " + word.Substring(i);
                if (this.CheckWord(firstWord) != null)
                {
                    if (!hasSpellingError)
                    {
                        hasSpellingError = true;
                    }

                    suggestions.Insert(0, firstWord);
                }

                if (!hasSpellingError)
                {
                    string secondString = word.Substring(0, i);
                    string secondWord = word.Substring(i);
                    if (this.CheckWord(secondString) != null && this.CheckWord(secondWord) != null)
                    {
                        if (!suggestions.Contains(secondString + ' ' + secondWord))
                        {
                            suggestions.Add(secondString + ' ' + secondWord);
                        }
                    }
                }
            }
        }

        private void CheckReplacement(List<string> suggestions, string word)
        {
            int counter = -1;
            if (word.Length < 2 || currentSpellDictionary.ReplacementTable == null)
            {
                return;
            }

            for (int i = 0; i < currentSpellDictionary.ReplacementTable.Count; i++)
            {
                List<string> list = currentSpellDictionary.ReplacementTable[i];
                if (!string.IsNullOrEmpty(list[0]))
                {
                    int num2 = word.IndexOf(list[0], StringComparison.Ordinal);
                    while (num2 >= 0)
                    {
                        if (!string.IsNullOrEmpty(list[1]))
                        {
                            int num3 = num2 + list[0].Length;
                            int num4 = word.Length - num3;
                            StringBuilder builder = new StringBuilder(num2 + list[1].Length + num4);
                            builder.Append(word, 0, num2);
                            builder.Append(list[1]);
                            builder.Append(word, num3, num4);
                            this.TestSuggestions(suggestions, builder.ToString(), ref counter);
                        }

                        num2 = word.IndexOf(list[0], num2 + 1, StringComparison.Ordinal);
                    }
                }
            }
        }

#pragma warning disable SA1300 // Element should begin with upper-case letter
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

        private void TestSuggestions(List<string> suggestions, string nominee, ref int counter)
        {
            if (!suggestions.Contains(nominee) && this.CheckSuggWord(nominee, ref counter))
            {
                suggestions.Add(nominee);
            }
        }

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

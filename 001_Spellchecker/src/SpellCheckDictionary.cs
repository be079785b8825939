/*
 * Loads a language's affix (.aff) and word (.dic) files into in-memory tables, and keeps a
 * personal word file and per-user word lists beside them. The constructor calls Initialize, which
 * reads both files and runs Parse. ParseAFF turns the affix text into rules, directive values,
 * replacement and map tables, and compound rules. Prefix and suffix rules are then indexed by
 * their edge character, and ParseDictionary fills the word table with each word's flag lists.
 * ParseCustomDictionary adds the personal file's words to that same table. User words live in
 * per-user sets that are loaded lazily and rewritten to one file per user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;

namespace Syncfusion.EJ2.SpellChecker
{
    public class SpellCheckDictionary
    {
        /// <summary>
        /// Fallback for the KEY directive when the affix file sets none; groups are separated by
        /// '|'.
        /// </summary>
        private const string DefaultKeyboardLayout = "qwertzuop|yxcvbnm|qaw|say|wse|dsx|sy|edr|fdc|dx|rft|gfv|fc|tgz|hgb|gv|zhu|jhn|hb|uji|kjm|jn|iko|lkm";

#region Declarations
        /// <summary>
        /// Raw .aff text, read in Initialize and consumed by ParseAFF.
        /// </summary>
        private string affixData;

        /// <summary>
        /// Raw .dic text, consumed by ParseDictionary.
        /// </summary>
        private string dictionaryData;

        /// <summary>
        /// Maps each character found in a compound rule, plus the first character of
        /// ONLYINCOMPOUND, to a word list; Parse turns a character into an alternation group only
        /// when its list is non-empty.
        /// </summary>
        private Dictionary<char, List<string>> compoundRuleCodes;

        /// <summary>
        /// Maps a word to its flag lists; each dictionary line or AddWord call adds one list, so a
        /// repeated word gets several lists.
        /// </summary>
        private Dictionary<string, List<List<string>>> internalDictionaryTable;

        /// <summary>
        /// All PFX and SFX rules keyed by flag code, as built by ParseAFF.
        /// </summary>
        private Dictionary<string, Rule> rules;

        /// <summary>
        /// Static, so the file read and append in AddWordToDictionary is serialized across every
        /// instance in the process, not only this one.
        /// </summary>
        private static readonly object AddToDictionaryLock = new object();
        /// <summary>
        /// Static; guards the table update in AddWordToDictionary across all instances.
        /// </summary>
        private static readonly object AddToDictionaryTableLock = new object();
        
        // User dictionaries storage
        private Dictionary<string, HashSet<string>> userDictionaries = new Dictionary<string, HashSet<string>>();
        
#endregion

        /// <summary>
        /// Null input throws ArgumentException; otherwise both files are read at once, so a missing
        /// or unreadable path surfaces as an exception from this constructor.
        /// </summary>
        public SpellCheckDictionary(DictionaryData item)
        {
            if (item == null)
            {
                throw new System.ArgumentException("Path cannot be empty");
            }
            else
            {
                Initialize(item);
            }
        }

        /// <summary>
        /// Clears and drops the instance tables; the static locks and the per-user sets are left as
        /// they are.
        /// </summary>
        ~SpellCheckDictionary()
        {
            affixData = null;
            dictionaryData = null;
            CustomDicPath = null;
            UserDictionaryPath = null;
            Alphabet = null;
            Flag = null;
            rules = null;
            internalDictionaryTable = null;
            DictionaryTable = null;
            compoundRuleCodes = null;
            if (CompoundRules != null && CompoundRules.Count > 0)
            {
                CompoundRules.Clear();
            }

            CompoundRules = null;
            if (ReplacementTable != null && ReplacementTable.Count > 0)
            {
                ReplacementTable.Clear();
            }

            ReplacementTable = null;
            if (MapCharacter != null && MapCharacter.Count > 0)
            {
                MapCharacter.Clear();
            }

            MapCharacter = null;
            if (PrefixIndexedByKey != null && PrefixIndexedByKey.Count > 0)
            {
                PrefixIndexedByKey.Clear();
            }

            PrefixIndexedByKey = null;
            if (SuffixIndexedByKey != null && SuffixIndexedByKey.Count > 0)
            {
                SuffixIndexedByKey.Clear();
            }

            SuffixIndexedByKey = null;
            if (Prefixes != null && Prefixes.Count > 0)
            {
                Prefixes.Clear();
            }

            Prefixes = null;
            if (Suffixes != null && Suffixes.Count > 0)
            {
                Suffixes.Clear();
            }

            Suffixes = null;
            if (SuffixEmptyKey != null && SuffixEmptyKey.Count > 0)
            {
                SuffixEmptyKey.Clear();
            }

            SuffixEmptyKey = null;
        }

#region Internal Properties
        /// <summary>
        /// Rule code and entry pairs for every parsed entry whose add text is empty, collected from
        /// prefixes and suffixes alike.
        /// </summary>
        internal List<KeyValuePair<string, Entry>> SuffixEmptyKey { get; set; } = new List<KeyValuePair<string, Entry>>();


        /// <summary>
        /// UTC write time of the personal dictionary file when it was read during loading.
        /// </summary>
        internal DateTime LastModified { get; set; }

        internal Flag Flag { get; set; }

        /// <summary>
        /// Personal dictionary file; when it is null or empty, AddWordToDictionary does nothing and
        /// ExistsInUserDictionary skips the table lookup.
        /// </summary>
        internal string CustomDicPath { get; set; }

        internal string DictionaryPath { get; set; }

        /// <summary>
        /// Gets or sets the user dictionary path.
        /// </summary>
        internal string UserDictionaryPath { get; set; }

        /// <summary>
        /// Filled by ParseAFF with raw COMPOUNDRULE patterns, then rewritten in place by Parse into
        /// their expanded form with "i" appended.
        /// </summary>
        internal List<string> CompoundRules { get; set; }

        /// <summary>
        /// One [from, to] pair per REP line.
        /// </summary>
        internal List<List<string>> ReplacementTable { get; set; }

        /// <summary>
        /// Refers to the same object as the private word table once Parse has run, so words added
        /// later are seen here too.
        /// </summary>
        internal Dictionary<string, List<List<string>>> DictionaryTable { get; set; }

        internal int LanguageID { get; set; }

        /// <summary>
        /// One list per MAP line, with each character of that line's second field stored as its own
        /// string.
        /// </summary>
        internal List<List<string>> MapCharacter { get; set; }

        /// <summary>
        /// PFX rules keyed by flag code.
        /// </summary>
        internal Dictionary<string, Rule> Prefixes { get; set; }

        /// <summary>
        /// SFX rules keyed by flag code.
        /// </summary>
        internal Dictionary<string, Rule> Suffixes { get; set; }

        /// <summary>
        /// For each first character of an entry's add text (' ' when it is empty), the prefix rules
        /// reduced to the entries with that character; the Entry objects are shared with Prefixes.
        /// </summary>
        internal Dictionary<char, Dictionary<string, Rule>> PrefixIndexedByKey { get; set; }

        /// <summary>
        /// The same grouping as for prefixes, but keyed by the last character of each suffix's add
        /// text.
        /// </summary>
        internal Dictionary<char, Dictionary<string, Rule>> SuffixIndexedByKey { get; set; }
#endregion

#region Private properties
        /// <summary>
        /// The 26 lowercase letters in a fixed order, used to complete TRY and as its default; it
        /// must be set before ParseAFF runs.
        /// </summary>
        private string Alphabet { get; set; }
#endregion

#region Functions
        /// <summary>
        /// Builds the string back to front, so "abc" gives "cba"; null and strings of length 0 or 1
        /// come back unchanged.
        /// </summary>
        internal static string Reversed(string text)
        {
            if (text == null || text.Length <= 1)
            {
                return text;
            }

            StringBuilder result = new StringBuilder();
            var lastIndex = text.Length - 1;
            for (int i = 0; i < text.Length; i++)
            {
                result.Append(text[lastIndex - i]);
            }

            return result.ToString();
        }

        /// <summary>
        /// Tries to check whether the word entered needs to be added to the dictionary.
        /// </summary>
        /// <param name="textToAdd">add given text to custom dictionary.</param>
        internal void AddWordToDictionary(string textToAdd)
        {
            // Without a personal file path, the word is neither stored in a file nor added to the
            // table.
            if (!string.IsNullOrEmpty(CustomDicPath))
            {
                lock (AddToDictionaryLock)
                {
                    // Reading and appending under one lock keeps the check for an existing line
                    // and the append together; a missing file makes ReadAllText throw.
                    string customDictText = File.ReadAllText(CustomDicPath);
                    // The word is appended only when no line equals it exactly, case-sensitively;
                    // adding foo to a file that already has a line foo writes nothing.
                    if (string.IsNullOrEmpty(customDictText) || !customDictText.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).Contains(textToAdd))
                    {
                        File.AppendAllText(CustomDicPath, textToAdd + "\r\n");
                    }
                }

                lock (AddToDictionaryTableLock)
                {
                    // The table is updated whether or not the file already had the word, so repeat
                    // calls give the word extra empty flag lists.
                    AddWord(textToAdd, new string[0]);
                }
            }
        }

        /// <summary>
        /// Tries to add the word to user's personal dictionary.
        /// </summary>
        /// <param name="word">Word to add.</param>
        /// <param name="userName">Username for user-specific dictionary.</param>
        internal void AddWordToUserDictionary(string word, string userName)
        {
            // An empty word or user name is ignored.
            if (string.IsNullOrEmpty(word) || string.IsNullOrEmpty(userName))
            {
                return;
            }

            // Words are stored lowercased, so Foo and foo are one entry.
            word = word.ToLower();

            // Load user's dictionary if not already loaded
            if (!userDictionaries.ContainsKey(userName))
            {
                // The empty set is created before loading because LoadUserDictionaryFromFile adds
                // straight into it.
                userDictionaries[userName] = new HashSet<string>();
                LoadUserDictionaryFromFile(userName);
            }

            // Add word to user's personal dictionary
            if (!userDictionaries[userName].Contains(word))
            {
                userDictionaries[userName].Add(word);
                // Only a new word triggers a save, which rewrites the user's whole file from the
                // set.
                SaveUserDictionaryToFile(userName);
            }
        }

        /// <summary>
        /// Checks whether the word exists in the dictionary.
        /// </summary>
        /// <param name="word">Word to check.</param>
        /// <param name="userName">Username for user-specific dictionary.</param>
        /// <returns>True if word exists in user's dictionary or global dictionary.</returns>
        internal bool ExistsInUserDictionary(string word, string userName)
        {
            if (string.IsNullOrEmpty(word))
            {
                return false;
            }

            // Lowercasing matches the lowercased user sets, and it also means the table lookup
            // below only finds words stored in lowercase.
            word = word.ToLower();

            // Check user-specific dictionary first
            if (!string.IsNullOrEmpty(userName))
            {
                // Load user's dictionary if not already loaded
                if (!userDictionaries.ContainsKey(userName))
                {
                    // Same lazy load as in AddWordToUserDictionary; a read failure is rethrown
                    // from here.
                    userDictionaries[userName] = new HashSet<string>();
                    LoadUserDictionaryFromFile(userName);
                }

                if (userDictionaries[userName].Contains(word))
                {
                    return true;
                }
            }

            // Check the custom dictionary
            if (!string.IsNullOrEmpty(CustomDicPath) && internalDictionaryTable.TryGetValue(word, out List<List<string>> rules) && rules.Any(rule => !(Flag.RuleTypes.ContainsKey("NEEDAFFIX") && rule.Contains(Flag.RuleTypes["NEEDAFFIX"]))))
            {
                // Reached only when a personal path is set, the lowercased word is in the shared
                // table (which holds .dic words as well as personal ones), and at least one of its
                // flag lists lacks the NEEDAFFIX flag; a word added with no flags has an empty
                // list and so passes.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Appends the flags as a new list instead of merging them; AddWord("cat", {"A"}) followed
        /// by AddWord("cat", {}) leaves cat with [[A], []].
        /// </summary>
        internal void AddWord(string word, string[] rules)
        {
            if (!internalDictionaryTable.ContainsKey(word))
            {
                internalDictionaryTable[word] = new List<List<string>>();
            }

            internalDictionaryTable[word].Add(rules.ToList());
        }

        /// <summary>
        /// Puts every entry under one character: the first character of its add text for prefixes,
        /// the last one for suffixes, and ' ' when the add text is empty. Under each character, the
        /// rule code maps to a new Rule that copies Type and Combineable but holds only the entries
        /// with that character. Suffix entries adding s and es under code A both go under 's'; a
        /// prefix adding un goes under 'u'.
        /// </summary>
        private static Dictionary<char, Dictionary<string, Rule>> GetAffixIndexedByKey(Dictionary<string, Rule> affixes, bool isForSuffix)
        {
            Dictionary<char, Dictionary<string, Rule>> affixesIndexedByKey = new Dictionary<char, Dictionary<string, Rule>>();

            foreach (KeyValuePair<string, Rule> affix in affixes)
            {
                List<Entry> entries = affix.Value.Entries;
                for (int i = 0; i < entries.Count; i++)
                {
                    Entry item = entries[i];
                    char key;
                    if (isForSuffix)
                    {
                        // Reversed moves the last character to index 0; for a null or empty add,
                        // the key falls back to ' ' before reverseAdd is read.
                        string reverseAdd = Reversed(item.Add);
                        key = string.IsNullOrEmpty(item.Add) ? ' ' : reverseAdd[0];
                    }
                    else
                    {
                        key = string.IsNullOrEmpty(item.Add) ? ' ' : item.Add[0];
                    }

                    Dictionary<string, Rule> rulesForKey;
                    if (!affixesIndexedByKey.TryGetValue(key, out rulesForKey))
                    {
                        Rule ruleItem = new Rule() { Combineable = affix.Value.Combineable, Type = affix.Value.Type, Entries = new List<Entry>() };
                        rulesForKey = new Dictionary<string, Rule>() { { affix.Key, ruleItem } };
                        ruleItem.Entries.Add(item);
                        affixesIndexedByKey.Add(key, rulesForKey);
                    }
                    else if (rulesForKey.ContainsKey(affix.Key))
                    {
                        // This code already has a Rule under this key, so the entry joins it.
                        rulesForKey[affix.Key].Entries.Add(item);
                    }
                    else
                    {
                        Rule ruleItem = new Rule() { Combineable = affix.Value.Combineable, Type = affix.Value.Type, Entries = new List<Entry>() };
                        ruleItem.Entries.Add(item);
                        rulesForKey.Add(affix.Key, ruleItem);
                    }
                }
            }

            return affixesIndexedByKey;
        }

        /// <summary>
        /// Blanks every line that begins with a tab, leaving an empty line that ParseDictionary's
        /// filter then drops.
        /// </summary>
        private static string RemoveDictionaryComments(string data)
        {
            return Regex.Replace(data, "^\t.*$", string.Empty, RegexOptions.Multiline);
        }

        /// <summary>
        /// Makes one string per character and stops at the first tab, so AB followed by a tab and x
        /// gives [A, B].
        /// </summary>
        private static List<string> ConvertCharToStringArray(char[] array)
        {
            List<string> flags = new List<string>();
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] == '\t')
                {
                    break;
                }

                flags.Add(array[i].ToString());
            }

            return flags;
        }

        /// <summary>
        /// Order matters: Flag, CompoundRules, ReplacementTable, MapCharacter, the word table and
        /// Alphabet must all exist before Parse writes into them. ParseCustomDictionary must follow
        /// Parse so that personal words join the table ParseDictionary built.
        /// </summary>
        private void Initialize(DictionaryData item)
        {
            if (item != null)
            {
                Flag = new Flag();
                CompoundRules = new List<string>();
                dictionaryData = File.ReadAllText(item.DictionaryPath);
                LanguageID = item.LanguadeID;
                affixData = File.ReadAllText(item.AffixPath);
                DictionaryPath = item.DictionaryPath;
                CustomDicPath = item.PersonalDictPath;
                // Without an explicit user folder, the per-user files go in the .dic file's
                // folder.
                UserDictionaryPath = !string.IsNullOrEmpty(item.UserDictionaryPath) ? item.UserDictionaryPath : Path.GetDirectoryName(item.DictionaryPath);
                ReplacementTable = new List<List<string>>();
                MapCharacter = new List<List<string>>();
                internalDictionaryTable = new Dictionary<string, List<List<string>>>();
                Alphabet = "etaoinshrdlcumwfgypbvkjxqz";
                Parse();
                ParseCustomDictionary();
            }
        }

        private void Parse()
        {
            // An empty affix file stops loading with ArgumentException.
            if (string.IsNullOrEmpty(affixData))
            {
                throw new System.ArgumentException("Invalid dictionary to parse");
            }

            Dictionary<string, Rule> rules = ParseAFF(affixData);

            #region Prefixes

            // Rules are split by type, and each set is then indexed by its edge character.
            Prefixes = rules.Where(r => r.Value.Type == "PFX").ToDictionary(r => r.Key, r => r.Value);
            PrefixIndexedByKey = GetAffixIndexedByKey(Prefixes, false);
            #endregion

            #region Suffixes

            Suffixes = rules.Where(r => r.Value.Type == "SFX").ToDictionary(r => r.Key, r => r.Value);
            SuffixIndexedByKey = GetAffixIndexedByKey(Suffixes, true);
            // Every character of every compound rule gets an empty list here, so the lookup in the
            // expansion loop below never misses a key.
            compoundRuleCodes = new Dictionary<char, List<string>>();
            for (int i = 0, ii = CompoundRules.Count; i < ii; i++)
            {
                string rule = CompoundRules[i];
                for (int j = 0, jj = rule.Length; j < jj; j++)
                {
                    compoundRuleCodes[rule[j]] = new List<string>();
                }
            }

            if (Flag.RuleTypes.ContainsKey("ONLYINCOMPOUND"))
            {
                // The first character of the ONLYINCOMPOUND value also gets a key.
                compoundRuleCodes[Flag.RuleTypes["ONLYINCOMPOUND"][0]] = new List<string>();
            }
            #endregion

            // Runs after ParseAFF so that the FLAG and NEEDAFIX values from the affix file already
            // shape how word flags are read.
            DictionaryTable = ParseDictionary(dictionaryData);
            // Rewrites each compound rule: a character whose word list is non-empty becomes a
            // non-capturing alternation of those words, any other character stays as it is, and
            // "i" is appended. A rule AB where A's list is [x, y] and B's list is empty becomes
            // (?:x|y)Bi.
            for (int i = 0, ii = CompoundRules.Count; i < ii; i++)
            {
                string rule = CompoundRules[i];
                string expanded = string.Empty;
                for (int j = 0, jj = rule.Length; j < jj; j++)
                {
                    var c = rule[j];
                    if (compoundRuleCodes[c].Count > 0)
                    {
                        expanded += "(?:" + string.Join("|", compoundRuleCodes[c]) + ")";
                    }
                    else
                    {
                        expanded += c;
                    }
                }

                CompoundRules[i] = expanded + "i";
            }
        }

        /// <summary>
        /// Loads user's dictionary from file if available.
        /// </summary>
        /// <param name="userName">Username for user-specific dictionary.</param>
        private void LoadUserDictionaryFromFile(string userName)
        {
            // Nothing is loaded when no user folder is set or the file path falls outside it;
            // lines are trimmed and lowercased, and blank ones are skipped.
            if (!string.IsNullOrEmpty(UserDictionaryPath))
            {
                string userDictPath = GetUserDictionaryFilePath(userName);
                if (userDictPath != null && File.Exists(userDictPath))
                {
                    try
                    {
                        string[] words = File.ReadAllLines(userDictPath);
                        foreach (string word in words)
                        {
                            if (!string.IsNullOrWhiteSpace(word))
                            {
                                userDictionaries[userName].Add(word.Trim().ToLower());
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Forget the unread dictionary, so that no later add saves over its words
                        userDictionaries.Remove(userName);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Saves user's dictionary to file.
        /// </summary>
        /// <param name="userName">Username for user-specific dictionary.</param>
        private void SaveUserDictionaryToFile(string userName)
        {
            // Without a user folder nothing is written; otherwise the folder is created first if
            // needed.
            if (!string.IsNullOrEmpty(UserDictionaryPath))
            {
                // Ensure directory exists
                if (!Directory.Exists(UserDictionaryPath))
                {
                    Directory.CreateDirectory(UserDictionaryPath);
                }

                string userDictPath = GetUserDictionaryFilePath(userName);
                if (userDictPath == null)
                {
                    return;
                }

                try
                {
                    // Writes one word per line in the set's enumeration order and replaces the
                    // file's previous content.
                    File.WriteAllLines(userDictPath, userDictionaries[userName].ToArray());
                }
                catch (Exception)
                {
                    // Handle file writing errors silently
                }
            }
        }

        /// <summary>
        /// Gets the full path of the user's dictionary file inside the user dictionary folder.
        /// </summary>
        /// <param name="userName">Username for user-specific dictionary.</param>
        /// <returns>The file path, or null when it does not lie inside the user dictionary folder.</returns>
        private string GetUserDictionaryFilePath(string userName)
        {
            // The user name becomes name.dict under the full folder path, and the normalized
            // result must start with the folder plus a separator, compared ordinally and
            // case-sensitively. With folder /d/u, the name ../v/x resolves to /d/v/x.dict and
            // gives null; the added separator also rejects a sibling such as /d/u2, which a bare
            // /d/u prefix would accept.
            try
            {
                string baseFolder = Path.GetFullPath(UserDictionaryPath);
                string filePath = Path.GetFullPath(Path.Combine(baseFolder, userName + ".dict"));
                string prefix = Path.EndsInDirectorySeparator(baseFolder) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;
                return filePath.StartsWith(prefix, StringComparison.Ordinal) ? filePath : null;
            }
            catch (ArgumentException)
            {
                // Paths that Path rejects with ArgumentException also give null.
                return null;
            }
        }

        private void ParseCustomDictionary()
        {
            if (!string.IsNullOrEmpty(CustomDicPath))
            {
                // Records the file's UTC write time before reading it.
                LastModified = File.GetLastWriteTimeUtc(CustomDicPath);
                string customDictText = File.ReadAllText(CustomDicPath);
                if (customDictText.Length > 0)
                {
                    // Splits on any line ending and drops empty lines; each word is added
                    // untrimmed and with no flags.
                    string[] words = customDictText.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string word in words)
                    {
                        AddWord(word, new string[0]);
                    }
                }
            }
        }

        private Dictionary<string, List<List<string>>> ParseDictionary(string data)
        {
            // Remove comment lines from  dictionary
            data = RemoveDictionaryComments(data);
            // Splits on CRLF or LF, then drops blank lines and lines whose first non-space
            // character is '#'.
            string[] lines = data.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Where(s => !string.IsNullOrWhiteSpace(s) && s.Trim()[0] != '#').ToArray();

            // Starts at 1, so the first remaining line is treated as a header and skipped.
            for (int i = 1, ii = lines.Length; i < ii; i++)
            {
                // The line walk/AB gives the word walk and flags parsed from AB; only the first
                // slash-separated flag field is read.
                string[] parts = lines[i].Trim().Split('/');
                string word = parts[0];
                if (parts.Length > 1)
                {
                    List<string> defaultParts = ParseRuleCodes(parts[1]);
                    // When the affix file defined NEEDAFIX and the word's flags contain it, the
                    // word is left out of the table.
                    if (!Flag.RuleTypes.ContainsKey("NEEDAFIX") || defaultParts.IndexOf(Flag.RuleTypes["NEEDAFIX"]) < 0)
                    {
                        AddWord(word, defaultParts.ToArray());
                    }
                }
                else
                {
                    // A line without flags becomes a word with an empty flag list.
                    AddWord(word.Trim(), new string[0]);
                }
            }

            return internalDictionaryTable;
        }

        private Dictionary<string, Rule> ParseAFF(string affData)
        {
            rules = new Dictionary<string, Rule>();
            // Splits on CRLF or LF, drops empty lines and skips any line that starts with '#';
            // each kept line is then split on whitespace, with parts[0] as the directive.
            string[] lines = affData.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Where(s => s[0] != '#').ToArray();
            for (int i = 0, ii = lines.Length; i < ii; i++)
            {
                string line = lines[i];
                string[] parts = Regex.Split(line, @"\s+");
                string type = parts[0];
                if (type == "PFX" || type == "SFX")
                {
                    // A header such as SFX A Y 2 gives code A, is combinable only when the third
                    // field is Y, and says 2 entry lines follow.
                    string ruleCode = parts[1];
                    string combineable = parts[2];
                    int numEntries;
                    // An unparsable count leaves numEntries at 0, giving a rule with no entries.
                    int.TryParse(parts[3],out numEntries);
                    List<Entry> entries = new List<Entry>();
                    // The j < lines.Length bound stops early when the file ends before the
                    // declared count.
                    for (int j = i + 1, jj = i + 1 + numEntries; j < jj && j < lines.Length; j++)
                    {
                        line = lines[j];
                        string[] lineParts = Regex.Split(line, @"\s+");
                        // In an entry line, field 2 is the text to remove, field 3 the text to add
                        // with optional /flags, and field 4 the condition.
                        string charactersToRemove = lineParts[2];
                        string[] addParts = Regex.Split(lineParts[3], "/");
                        string charactersToAdd = addParts[0];
                        // A value of "0" means nothing is added.
                        if (charactersToAdd == "0")
                        {
                            charactersToAdd = string.Empty;
                        }

                        // Continuation flags use whatever FLAG value has been read so far, so a
                        // FLAG line later in the file does not affect entries above it.
                        string[] continuationClasses = addParts.Length > 1 ? ParseRuleCodes(addParts[1]).ToArray() : new string[0];
                        string regexToMatch = lineParts.Length > 4 ? lineParts[4] : string.Empty;
                        Entry entry = new Entry();
                        entry.Add = charactersToAdd;
                        if (continuationClasses.Length != 0)
                        {
                            entry.ContinuationClasses = continuationClasses;
                        }

                        try
                        {
                            // The condition "." leaves Match null; other conditions are
                            // HTML-decoded, then anchored at the end for suffixes and at the start
                            // for prefixes, so the suffix condition [^aeiou]y becomes [^aeiou]y$.
                            if (regexToMatch != ".")
                            {
                                if (type == "SFX")
                                {
                                    regexToMatch = System.Net.WebUtility.HtmlDecode(regexToMatch);
                                    entry.Match = new Regex(regexToMatch + "$");
                                }
                                else
                                {
                                    regexToMatch = System.Net.WebUtility.HtmlDecode(regexToMatch);
                                    entry.Match = new Regex("^" + regexToMatch);
                                }
                            }

                            // A removal of "0" leaves Remove null; suffix removals are anchored at
                            // the end, while prefix removals are not anchored.
                            if (charactersToRemove != "0")
                            {
                                if (type == "SFX")
                                {
                                    charactersToRemove = System.Net.WebUtility.HtmlDecode(charactersToRemove);
                                    entry.Remove = new Regex(charactersToRemove + "$");
                                }
                                else
                                {
                                    charactersToRemove = System.Net.WebUtility.HtmlDecode(charactersToRemove);
                                    entry.Remove = new Regex(charactersToRemove);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // An invalid pattern drops only this entry; the outer index still
                            // skips its line.
                            entry = null;
                        }

                        if (entry != null)
                        {
                            // Entries that add nothing are also recorded in SuffixEmptyKey, for
                            // PFX and SFX alike.
                            if (string.IsNullOrEmpty(charactersToAdd))
                            {
                                SuffixEmptyKey.Add(new KeyValuePair<string, Entry>(ruleCode, entry));
                            }

                            entries.Add(entry);
                        }
                    }

                    // A later header with the same code replaces the earlier rule.
                    Rule rule = new Rule() { Type = type, Combineable = (combineable == "Y"), Entries = entries };
                    if (rules.ContainsKey(ruleCode))
                    {
                        rules[ruleCode] = rule;
                    }
                    else
                    {
                        rules.Add(ruleCode, rule);
                    }

                    // Skips the entry lines just read, so they are not parsed as directives.
                    i += numEntries;
                }
                else if (type == "COMPOUNDRULE")
                {
                    // The header COMPOUNDRULE 2 is followed by two lines whose second field is the
                    // pattern; int.Parse throws on a non-numeric count.
                    int numEntries = int.Parse(parts[1]);
                    for (int j = i + 1, jj = i + 1 + numEntries; j < jj; j++)
                    {
                        line = lines[j];
                        string[] lineParts = Regex.Split(line, @"\s+");
                        CompoundRules.Add(lineParts[1]);
                    }

                    i += numEntries;
                }
                else if (type == "REP")
                {
                    int lastEntry = i + Convert.ToInt32(parts[1],10);
                    while (++i <= lastEntry)
                    {
                        string[] lineParts = Regex.Split(lines[i], @"\s+");
                        ReplacementTable.Add(new List<string>() { lineParts[1], lineParts[2] });
                    }

                    i--;
                }
                else if (type == "TRY")
                {
                    // TRY keeps the characters of its value that equal their lowercase form, then
                    // appends each Alphabet letter absent from the original value; TRY esiaAB
                    // gives esia followed by tonhrdlcumwfgypbvkjxqz.
                    StringBuilder tryValue = new StringBuilder();
                    string ruleValue = Regex.Split(line, @"\s+")[1];
                    for (int t = 0; t < ruleValue.Length; t++)
                    {
                        if (char.ToLower(ruleValue[t]) == ruleValue[t])
                        {
                            tryValue.Append(ruleValue[t]);
                        }
                    }

                    for (int t = 0; t < Alphabet.Length; t++)
                    {
                        if (ruleValue.IndexOf(Alphabet[t]) < 0)
                        {
                            tryValue.Append(Alphabet[t]);
                        }
                    }

                    Flag.RuleTypes.Add(type, tryValue.ToString());
                }
                else if (type == "KEY")
                {
                    string[] ruleValue = Regex.Split(line, @"\s+");
                    // KEY stores its second field as given.
                    Flag.RuleTypes.Add(type, ruleValue[1]);
                }
                else if (type == "MAP")
                {
                    // A MAP block is read like REP: each following line's second field is split
                    // into single characters, so MAP abc gives [a, b, c].
                    int lastEntry = i + Convert.ToInt32(parts[1],10);
                    while (++i <= lastEntry)
                    {
                        string[] ruleValue = Regex.Split(lines[i], @"\s+");
                        List<string> mapCharacters = new List<string>();

                        for (int t = 0; t < ruleValue[1].Length; t++)
                        {
                            mapCharacters.Add(ruleValue[1][t].ToString());
                        }

                        MapCharacter.Add(mapCharacters);
                    }

                    i--;
                }
                else
                {
                    // ICONV sets RuleTypes[ICONV] to its first field and, when a second field
                    // exists, maps the first field to the second in IconvTypes; the header ICONV 2
                    // sets only the RuleTypes value. The generic branch below then writes the same
                    // first field again.
                    if (type == "ICONV")
                    {
                        if (!Flag.RuleTypes.ContainsKey(type))
                        {
                            Flag.RuleTypes.Add(type, (parts.Length > 1) ? parts[1] : string.Empty);
                            if (parts.Length > 2)
                            {
                                Flag.IconvTypes[parts[1]] = parts.Length > 2 ?  parts[2] : string.Empty;
                            }
                        }
                        else
                        {
                            Flag.RuleTypes[type] = (parts.Length > 1) ? parts[1] : string.Empty;
                            if (parts.Length > 2)
                            {
                                Flag.IconvTypes[parts[1]] = (parts.Length > 2) ? parts[2] : string.Empty;
                            }
                        }
                    }

                    // Any other directive, such as FLAG, NEEDAFFIX or ONLYINCOMPOUND, stores its
                    // first field or an empty string, and a repeated directive overwrites the
                    // earlier value.
                    if (!Flag.RuleTypes.ContainsKey(type))
                    {
                        // compoundmin should be numerical
                        if (type == "COMPOUNDMIN")
                        {
                            // A new COMPOUNDMIN is stored as a positive number: a missing,
                            // non-numeric, zero or negative value becomes 1, so COMPOUNDMIN -2
                            // stores "1".
                            int compoundMin = 1;
                            int parseResult;
                            if (parts.Length > 1 && int.TryParse(parts[1], out parseResult))
                            {
                                compoundMin = (parseResult <= 0) ? 1 : parseResult;
                            }

                            Flag.RuleTypes.Add(type, compoundMin.ToString());
                        }
                        else
                        {
                            Flag.RuleTypes.Add(type, (parts.Length > 1) ? parts[1] : string.Empty);
                        }
                    }
                    else
                    {
                        Flag.RuleTypes[type] = (parts.Length > 1) ? parts[1] : string.Empty;
                    }
                }
            }

            // KEY default value
            if (!Flag.RuleTypes.ContainsKey("KEY"))
            {
                // Defaults fill in any directive the file left out, so later readers of KEY, TRY,
                // KEEPCASE and COMPOUNDMIN find a value.
                Flag.RuleTypes.Add("KEY", DefaultKeyboardLayout);
            }

            // TRY default
            if (!Flag.RuleTypes.ContainsKey("TRY"))
            {
                Flag.RuleTypes.Add("TRY", Alphabet);
            }

            // KEEPCASE default
            if (!Flag.RuleTypes.ContainsKey("KEEPCASE"))
            {
                Flag.RuleTypes.Add("KEEPCASE", "false");
            }

            // COMPOUNDMIN defualt
            if (!Flag.RuleTypes.ContainsKey("COMPOUNDMIN"))
            {
                Flag.RuleTypes.Add("COMPOUNDMIN", "3");
            }

            return rules;
        }

        /// <summary>
        /// Splits a flag field according to the FLAG value from the affix file. With long it takes
        /// two characters at a time (AaBbC gives [Aa, Bb, C]); with num it splits on commas (12,34
        /// gives [12, 34]). Any other value, or no FLAG, gives one flag per character up to the
        /// first tab, and null or empty input yields an empty list.
        /// </summary>
        private List<string> ParseRuleCodes(string textCodes)
        {
            if (string.IsNullOrEmpty(textCodes))
            {
                return new List<string>();
            }

            if (Flag.RuleTypes.ContainsKey("FLAG"))
            {
                if (Flag.RuleTypes["FLAG"] == "long")
                {
                    //// Decompose the string into an array of 2-character strings

                    List<string> flagText = new List<string>();
                    for (int i = 0, ii = textCodes.Length; i < ii; i += 2)
                    {
                        flagText.Add(i == textCodes.Length - 1 ? textCodes.Substring(i) : textCodes.Substring(i, 2));
                    }

                    return flagText;
                }
                else if (Flag.RuleTypes["FLAG"] == "num")
                {
                    ////Decompose the string into an array of number sets
                    return textCodes.Split(',').ToList();
                }
            }

            ////Handle single-character flags (Default setting)
            return ConvertCharToStringArray(textCodes.ToCharArray());
        }
#endregion
    }
}

/*
 * Exercises the Hunspell-based SpellChecker against a test dictionary and affix file copied from
 * the Data folder beside the test assembly. Each instance copies those files into a fresh
 * temporary folder, registers them under its own language id with an empty custom dictionary and a
 * users folder, and deletes the folder on Dispose. Results are read by turning the checker into
 * JSON with JObject.FromObject. Suggest and Check without wholeText call GetSuggestions on one
 * word, and Check with wholeText calls CheckSpelling on a whole text. The tests cover argument
 * checks, loading on first use, affix flags, custom and per-user dictionaries, and how suggestions
 * are found.
 */
using Newtonsoft.Json.Linq;
using Syncfusion.EJ2.SpellChecker;
using Xunit;

namespace IxneNex.Tests;

// The SpellChecker keeps its dictionaries in static state: every test loads the
// test dictionary under a language id of its own, in a folder of its own.
public class SpellCheckerTests : IDisposable
{
    private static int lastLanguage = 5000;
    /// <summary>
    /// Interlocked.Increment returns the new value atomically, so the first instance gets 5001 and
    /// instances built in parallel never share an id.
    /// </summary>
    private readonly int language = Interlocked.Increment(ref lastLanguage);
    /// <summary>
    /// A new uniquely named folder with the prefix spell, one for each test instance.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("spell").FullName;
    private readonly string customDic;
    private readonly string usersFolder;

    public SpellCheckerTests()
    {
        customDic = Path.Combine(folder, "custom.dic");
        usersFolder = Path.Combine(folder, "users");
        // The custom dictionary has to exist before InitializeDictionaries, which throws
        // FileNotFoundException for a missing one, as the first test shows.
        File.WriteAllText(customDic, string.Empty);
        // Tests append to test.dic, so working on copies leaves the Data files unchanged.
        var data = new DictionaryData(language, Copy("test.dic"), Copy("test.aff"), customDic, usersFolder);
        SpellChecker.InitializeDictionaries(new List<DictionaryData> { data }, customDic, 1);
    }

    /// <summary>
    /// Removes the copied files along with any user dictionaries written under the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    private string Copy(string name)
    {
        string path = Path.Combine(folder, name);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", name), path);
        return path;
    }

    private JObject Suggest(string word, bool addWord = false)
    {
        var checker = new SpellChecker();
        // With addWord true the call also adds the word to the custom dictionary, as the AddWord
        // test shows.
        checker.GetSuggestions(language, word, true, true, addWord);
        return JObject.FromObject(checker);
    }

    private JObject Check(SpellCheckOptions options, bool wholeText = false)
    {
        // Every options object gets this test's language and CheckSpelling on, so callers set only
        // text, user and flags.
        options.LanguageId = language;
        options.CheckSpelling = true;
        var checker = new SpellChecker();
        // CheckSpelling fills SpellCollection with one SpellInfo for each word; GetSuggestions
        // checks the text as one word and sets HasSpellingError and Suggestions.
        if (wholeText) checker.CheckSpelling(options); else checker.GetSuggestions(options);
        return JObject.FromObject(checker);
    }

    private static List<string> Suggestions(JObject result) => result["Suggestions"]!.ToObject<List<string>>()!;

    /// <summary>
    /// The checker's own flag is HasSpellingError, while each SpellInfo names it HasSpellError.
    /// </summary>
    private bool IsMisspelt(string word) => (bool)Suggest(word)["HasSpellingError"]!;

    [Fact]
    public void InitializeDictionaries_and_the_dictionary_reject_bad_arguments_and_load_on_first_use()
    {
        var list = new List<DictionaryData> { new DictionaryData(language, "a.dic", "a.aff") };
        // These calls are refused on their arguments alone: a.dic and a.aff do not exist, yet the
        // count of 0 and the empty list give InvalidOperationException, not a file error.
        Assert.Throws<InvalidOperationException>(() => SpellChecker.InitializeDictionaries(list, customDic, 0));
        Assert.Throws<InvalidOperationException>(() => SpellChecker.InitializeDictionaries(new List<DictionaryData>(), customDic, 1));
        Assert.Throws<FileNotFoundException>(() => SpellChecker.InitializeDictionaries(list, Path.Combine(folder, "missing.dic"), 1));
        Assert.Throws<ArgumentException>(() => new SpellCheckDictionary(null!));

        // The word is appended after InitializeDictionaries has run and is still known, so the
        // .dic file is read on first use, not when it is registered.
        File.AppendAllText(Path.Combine(folder, "test.dic"), "   \nzebra\n"); // a line of spaces is skipped
        Assert.False(IsMisspelt("zebra"));
    }

    [Fact]
    public void GetSuggestions_flags_a_misspelt_word_with_the_right_suggestion_and_passes_affixed_forms()
    {
        JObject misspelt = Suggest("smple");
        Assert.True((bool)misspelt["HasSpellingError"]!);
        Assert.Contains("simple", Suggestions(misspelt));

        // A root, a suffixed form, a prefixed form and a root with a soft hyphen (U+00AD) must all
        // pass.
        foreach (string word in new[] { "simple", "cats", "undo", "sim\u00ADple" }) // IGNORE drops the soft hyphen
        {
            JObject correct = Suggest(word);
            Assert.False((bool)correct["HasSpellingError"]!, word);
            // A correct word gets Suggestions as JSON null, not an empty list.
            Assert.Equal(JTokenType.Null, correct["Suggestions"]!.Type);
        }
    }

    [Fact]
    public void CheckSpelling_gives_one_SpellInfo_a_word()
    {
        var checker = new SpellChecker();
        checker.CheckSpelling(language, "This is a smple text");

        // Each SpellInfo keeps the word's text and its place in the sentence.
        var infos = JObject.FromObject(checker)["SpellCollection"]!
            .Select(i => ((string)i["Text"]!, (bool)i["HasSpellError"]!)).ToList();
        Assert.Equal(new[] { ("This", false), ("is", false), ("a", false), ("smple", true), ("text", false) }, infos);
    }

    [Fact]
    public void AddWord_without_a_user_appends_to_the_custom_dictionary()
    {
        Assert.True(IsMisspelt("zorblax"));
        // The file then holds zorblaxes on a CRLF-ended line, and the add must still leave zorblax
        // as a line of its own.
        File.WriteAllText(customDic, "zorblaxes\r\n");

        Suggest("zorblax", addWord: true);

        Assert.Contains("zorblax", File.ReadAllLines(customDic));
        // The added word is accepted at once, with no new InitializeDictionaries.
        Assert.False(IsMisspelt("zorblax"));
    }

    [Fact]
    public void AddWord_with_a_user_stays_in_that_users_dictionary()
    {
        // A user's add goes to users/<name>.dict in lower case (Quokka is stored as quokka) and
        // counts only for that user; bob, no user and the shared custom dictionary are left as
        // they were.
        Check(new SpellCheckOptions { Text = "Quokka", AddWord = true, UserName = "alice" });

        Assert.Equal(new[] { "quokka" }, File.ReadAllLines(Path.Combine(usersFolder, "alice.dict")));
        Assert.False((bool)Check(new SpellCheckOptions { Text = "quokka", UserName = "alice" })["HasSpellingError"]!);
        Assert.True((bool)Check(new SpellCheckOptions { Text = "quokka", UserName = "bob" })["HasSpellingError"]!);
        Assert.True(IsMisspelt("quokka"));
        Assert.Empty(File.ReadAllText(customDic));

        // A user dictionary that cannot be read is not saved over: the add fails and the next one keeps its words
        string carol = Path.Combine(usersFolder, "carol.dict");
        File.WriteAllText(carol, "wombat\n");
        // FileShare.None keeps every other open of the file from succeeding while this stream is
        // held.
        using (new FileStream(carol, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Throws<IOException>(() => Check(new SpellCheckOptions { Text = "numbat", AddWord = true, UserName = "carol" }));
        }
        Check(new SpellCheckOptions { Text = "bilby", AddWord = true, UserName = "carol" });
        // numbat is absent, so the failed add left nothing behind, and bilby lands after the
        // earlier word.
        Assert.Equal(new[] { "wombat", "bilby" }, File.ReadAllLines(carol));
    }

    [Fact]
    public void IgnoreUppercase_lets_all_caps_words_pass()
    {
        // NASA and qwzx are both flagged by default; with IgnoreUppercase NASA passes while the
        // lower-case qwzx still fails.
        JObject flagged = Check(new SpellCheckOptions { Text = "NASA qwzx" }, wholeText: true);
        JObject ignored = Check(new SpellCheckOptions { Text = "NASA qwzx", IgnoreUppercase = true }, wholeText: true);

        Assert.Equal(new[] { true, true }, flagged["SpellCollection"]!.Select(i => (bool)i["HasSpellError"]!));
        Assert.Equal(new[] { false, true }, ignored["SpellCollection"]!.Select(i => (bool)i["HasSpellError"]!));
    }

    [Fact]
    public void AddNewWord_appends_the_root_with_the_affix_rules_of_its_forms()
    {
        string dic = Path.Combine(folder, "test.dic");
        string aff = Path.Combine(folder, "test.aff");
        var checker = new SpellChecker();

        // dogs and undog give the S and U flags, while doggo matches no rule and adds none; bird
        // with null forms is written with no flags.
        checker.AddNewWord(dic, aff, "dog", new[] { "dogs", "undog", "doggo" });
        checker.AddNewWord(dic, aff, "bird", null!);

        // Both roots are appended as the last two lines of test.dic, in call order.
        Assert.Equal(new[] { "dog/SU", "bird" }, File.ReadAllLines(dic).TakeLast(2));
    }

    [Fact]
    public void Affix_rules_accept_only_the_forms_that_a_words_flags_allow()
    {
        // errors passes, so error carries the S flag in the test dictionary.
        Assert.False(IsMisspelt("errors"));
        Assert.True(IsMisspelt("dos"));    // do has no S flag
        Assert.True(IsMisspelt("uncat"));  // cat has no U flag
        Assert.True(IsMisspelt("texts"));  // text has no flags
        Assert.True(IsMisspelt("scissor"));  // NEEDAFFIX
        // A user dictionary does not get round NEEDAFFIX: scissor fails for alice too.
        Assert.True((bool)Check(new SpellCheckOptions { Text = "scissor", UserName = "alice" })["HasSpellingError"]!);
        Assert.False(IsMisspelt("scissors"));
    }

    [Fact]
    public void Suggestions_come_from_REP_rules_single_edits_and_n_grams()
    {
        // Contains is used because other suggestions may come with the one each case expects.
        Assert.Contains("telephone", Suggestions(Suggest("telefone"))); // REP f ph
        Assert.Contains("this", Suggestions(Suggest("tihs")));          // swapped letters
        Assert.Contains("text", Suggestions(Suggest("texxt")));         // extra letter
        Assert.Contains("simple", Suggestions(Suggest("simpke")));      // wrong letter
        Assert.Contains("this is", Suggestions(Suggest("thisis")));     // two words
        Assert.Contains("telephone", Suggestions(Suggest("telphne")));  // n-gram: root word
        Assert.Contains("cats", Suggestions(Suggest("kaats")));         // n-gram: suffixed form
        Assert.Contains("unlocks", Suggestions(Suggest("unnlokcs")));   // n-gram: prefixed and suffixed form
        Assert.Contains("cholera", Suggestions(Suggest("rholeca")));    // n-gram: two letters swapped far apart
    }
}

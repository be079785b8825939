// Checks a text against a Hunspell dictionary and prints each word's result,
// with suggestions for the misspelt ones.
// Usage: dotnet run -- <file.dic> <file.aff> "<text>"
using Newtonsoft.Json.Linq;
using Syncfusion.EJ2.SpellChecker;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: SpellcheckExample <file.dic> <file.aff> <text>");
    return 1;
}

const int LanguageId = 1033;
string customDictionary = Path.Combine(Path.GetTempPath(), "spellcheck-example-custom.dic");
File.AppendAllText(customDictionary, string.Empty);
SpellChecker.InitializeDictionaries(new List<DictionaryData> { new DictionaryData(LanguageId, args[0], args[1]) }, customDictionary, 1);

var checker = new SpellChecker();
checker.CheckSpelling(LanguageId, args[2]);
foreach (JToken info in JObject.FromObject(checker)["SpellCollection"]!)
{
    string word = (string)info["Text"]!;
    if (!(bool)info["HasSpellError"]!)
    {
        Console.WriteLine($"{word}: ok");
        continue;
    }

    var suggester = new SpellChecker();
    suggester.GetSuggestions(LanguageId, word, true, true, false);
    var suggestions = JObject.FromObject(suggester)["Suggestions"]!.ToObject<List<string>>() ?? new List<string>();
    Console.WriteLine($"{word}: misspelt; suggestions: {string.Join(", ", suggestions)}");
}

return 0;

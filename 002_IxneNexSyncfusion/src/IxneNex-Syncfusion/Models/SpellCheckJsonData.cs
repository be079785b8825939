/*
 * Carries a language ID, the text to check, and three boolean flags named for spelling, suggestion
 * and add-word options.
 */
namespace ValreDor.Models;
    

public class SpellCheckJsonData
{
    public int LanguageID { get; set; }
    public string TexttoCheck { get; set; }
    public bool CheckSpelling { get; set; }
    public bool CheckSuggestion { get; set; }
    public bool AddWord { get; set; }
}

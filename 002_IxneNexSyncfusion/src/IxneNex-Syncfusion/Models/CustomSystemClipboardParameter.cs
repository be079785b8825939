/*
 * Carries a content string and a type string, both null until assigned.
 */
namespace ValreDor.Models;
    

public class CustomSystemClipboardParameter
{
    public string content { get; set; }
    public string type { get; set; }
}    

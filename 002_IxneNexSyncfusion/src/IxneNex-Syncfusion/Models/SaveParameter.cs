/*
 * Pairs a Content string with a FileName, both null until assigned.
 */
namespace ValreDor.Models;


public class SaveParameter
{
    public string Content { get; set; }
    public string FileName { get; set; }
}

/*
 * Holds a single public text field, which is null until assigned.
 */
namespace ValreDor.Models;
    

public class FilesPathInfo
{
    public string text;
}    

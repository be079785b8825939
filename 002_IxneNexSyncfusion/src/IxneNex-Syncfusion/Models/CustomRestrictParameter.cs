/*
 * Carries Base64 password and salt strings with a spin count defaulting to zero.
 */
namespace ValreDor.Models;
    

public class CustomRestrictParameter
{
    public string passwordBase64 { get; set; }
    public string saltBase64 { get; set; }
    public int spinCount { get; set; } = 0;
}    

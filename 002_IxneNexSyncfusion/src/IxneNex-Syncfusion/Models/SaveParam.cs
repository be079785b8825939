/*
 * Wraps a single Content string, which is null until assigned.
 */
namespace ValreDor.Models;


public class SaveParam
{
    public string Content { get; set; }
}

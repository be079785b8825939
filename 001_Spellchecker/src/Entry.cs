/*
 * One prefix or suffix entry from the affix file: regexes for the text to remove and the condition
 * to match, the text to add, and its continuation flags.
 */
using System.Text.RegularExpressions;

namespace Syncfusion.EJ2.SpellChecker
{
    internal class Entry
    {
        ~Entry()
        {
            Remove = null;
            Match = null;
            Add = null;
            ContinuationClasses = null;
        }

#region Internal Properties
        internal Regex Remove { get; set; }

        internal Regex Match { get; set; }

        internal string Add { get; set; }

        internal string[] ContinuationClasses { get; set; }
#endregion
    }
}

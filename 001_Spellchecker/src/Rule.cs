/*
 * One affix class from the affix file: its PFX or SFX type, whether its header marked it
 * combinable (Y), and its entries.
 */
using System.Collections.Generic;

namespace Syncfusion.EJ2.SpellChecker
{
    internal class Rule
    {
        ~Rule()
        {
            Type = null;
            if (Entries != null)
            {
                Entries.Clear();
                Entries = null;
            }
        }

#region Internal Properties
        internal string Type { get; set; }

        internal bool Combineable { get; set; }

        internal List<Entry> Entries { get; set; }
#endregion
    }
}

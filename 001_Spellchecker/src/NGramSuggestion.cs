/*
 * A word table and a weight; the constructor leaves the table null and sets the weight to -100 ×
 * index, so index 2 gives -200.
 */
using System.Collections.Generic;

namespace Syncfusion.EJ2.SpellChecker
{
	internal struct NGramSuggestion
    {
        internal Dictionary<string, List<string>> WordDetails;

        internal int Weighted;

        internal NGramSuggestion(int index)
        {
            WordDetails = null;
            Weighted = -100 * index;
        }
    }
}

/*
 * A word with its origin and a weight the constructor sets to -100 × index; Clear nulls both
 * strings but keeps the weight.
 */
namespace Syncfusion.EJ2.SpellChecker
{
	internal struct NGramWord
    {
        internal string Word;

        internal string Origin;

        internal int Weighted;

        internal NGramWord(int index)
        {
            Word = null;
            Origin = null;
            Weighted = -100 * index;
        }

        internal void Clear()
        {
            Word = null;
            Origin = null;
        }
    }
}

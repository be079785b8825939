/*
 * A candidate word with its origin and an allow flag; Clear resets only the strings.
 */
namespace Syncfusion.EJ2.SpellChecker
{
	internal struct WordGuess
	{
        internal string Word;

        internal string Origin;

        internal bool Allow;

        internal void Clear()
        {
            Word = null;
            Origin = null;
        }
	}
}

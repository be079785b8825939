/*
 * Two string tables filled while the affix file is read: RuleTypes maps a directive name to its
 * value, and IconvTypes maps ICONV source text to its replacement.
 */
using System.Collections.Generic;

namespace Syncfusion.EJ2.SpellChecker
{
    internal class Flag
    {
        private Dictionary<string, string> ruleTypes;

        private Dictionary<string, string> iconvTypes;

        public Flag()
        {
            RuleTypes = new Dictionary<string, string>();
            IconvTypes = new Dictionary<string, string>();
        }

        ~Flag()
        {
            if (ruleTypes != null && ruleTypes.Count > 0)
            {
                ruleTypes.Clear();
            }

            if (iconvTypes != null && iconvTypes.Count > 0)
            {
                iconvTypes.Clear();
            }

            ruleTypes = null;
            iconvTypes = null;
        }

#region Internal Properties
        /// <summary>
        /// Keys are directive names such as TRY, KEY, FLAG or COMPOUNDMIN; after ParseAFF, KEY,
        /// TRY, KEEPCASE and COMPOUNDMIN always hold a value.
        /// </summary>
        internal Dictionary<string, string> RuleTypes { get { return ruleTypes; } set { ruleTypes = value; } }

        internal Dictionary<string, string> IconvTypes { get { return iconvTypes; } set { iconvTypes = value; } }
#endregion
    }
}

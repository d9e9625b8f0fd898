/*
 * Converts English words between singular and plural forms using ordered lists of regex
 * replacement rules, plus a list of uncountable words that rules leave unchanged. Rules are
 * registered through the Add methods, and each irregular pair becomes one plural and one singular
 * rule. Pluralize and Singularize both go through Apply, which tries rules from the most recently
 * added back to the first, keeps the first match and copies an initial capital from the input.
 * When the caller does not vouch for the input's form, both methods test whether the word is
 * already in the target form by a round trip through the opposite rule list.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;

internal class Inflector
{
    private readonly List<InflectionRule> _plurals = new List<InflectionRule>();
    private readonly List<InflectionRule> _singulars = new List<InflectionRule>();
    private readonly List<string> _uncountables = new List<string>();

    /// <summary>
    /// Matches words made only of the letter s in either case, capturing the first letter.
    /// </summary>
    private readonly Regex _uncountablesideterminatedFallbackMatcher = new Regex("^([sS])[sS]*$");

    internal Inflector()
    {
    }

    /// <summary>
    /// With caseMatching, the first letter is captured and reused, so under the case-insensitive
    /// rules 'person'/'people' gives '(p)erson$' to '$1eople', turning 'Person' into 'People'; the
    /// pattern is not anchored at the start, so 'salesperson' also becomes 'salespeople'. Without
    /// it the whole word must match and the fixed replacement is used. Both strings are indexed at
    /// position 0, so neither may be empty.
    /// </summary>
    public void AddIrregularRule(string singular, string plural, bool caseMatching = true)
    {
        if (caseMatching)
        {
            char s = singular[0];
            char p = plural[0];

            AddPluralRule("(" + s + ")" + singular.Substring(1) + "$", "$1" + plural.Substring(1));
            AddSingularRule("(" + p + ")" + plural.Substring(1) + "$", "$1" + singular.Substring(1));
        }
        else
        {
            AddPluralRule("^" + singular + "$", plural);
            AddSingularRule("^" + plural + "$", singular);
        }
    }

    public void AddUncountable(string word)
    {
        // Stored lowercased, and IsUncountable lowercases before comparing, so the lookup ignores
        // case.
        _uncountables.Add(word.ToLower());
    }

    public void AddPluralRule(string rule, string replacement)
    {
        _plurals.Add(new InflectionRule(rule, replacement));
    }

    public void AddSingularRule(string rule, string replacement)
    {
        _singulars.Add(new InflectionRule(rule, replacement));
    }

    /// <summary>
    ///     Returns the plural form of the word in the string.
    /// </summary>
    public string Pluralize(string word, bool inputIsKnownToBeSingular = true)
    {
        // Words made only of s letters are answered here, before any rule is tried.
        string plural = GetUncountableWordForm(word);
        if (plural != null)
        {
            return plural + "s";
        }

        string pluralInput = Apply(_plurals, word);

        if (inputIsKnownToBeSingular)
        {
            return pluralInput ?? word;
        }
        else
        {
            // Round trip: if singularizing the word and pluralizing that result gives the word
            // back, the word counts as already plural. With only the person/people rule, 'people'
            // singularizes to 'person', which pluralizes back to 'people', while no plural rule
            // matches 'people' itself, so 'people' is returned as is.
            string singularInput = Apply(_singulars, word);
            string pluralSingularInput = Apply(_plurals, singularInput);

            if (singularInput != null
                && singularInput != word
                && singularInput + "s" != word
                && pluralSingularInput == word
                && pluralInput != word)
            {
                //singularInput is really plural
                return word;
            }

            // Unlike the known-singular branch, this returns null when no plural rule matched.
            return pluralInput;
        }
    }

    /// <summary>
    ///     Returns the singular form of the word in the string.
    /// </summary>
    public string Singularize(string word, bool inputIsKnownToBePlural = true, bool skipFirstRule = false)
    {
        string plural = GetUncountableWordForm(word);
        if (plural != null)
        {
            return plural;
        }

        // skipFirstRule leaves out the earliest-added singular rule.
        string singularInput = Apply(_singulars, word, skipFirstRule);

        if (inputIsKnownToBePlural)
        {
            return singularInput ?? word;
        }
        else
        {
            string pluralInput = Apply(_plurals, word);
            string singularPluralInput = Apply(_singulars, pluralInput);

            // Mirror of the Pluralize check: a word whose plural singularizes back to the word
            // itself is treated as already singular.
            if (pluralInput != null
                && word != pluralInput
                && word + "s" != pluralInput
                && singularPluralInput == word
                && singularInput != word)
            {
                //pluralInput is really singular
                return word;
            }

            //word IS a plural or not possible to determine -> return normal singularized
            return singularInput ?? word;
        }
    }

    /// <summary>
    /// Returns null for null input, and the input itself when it is empty or uncountable; otherwise
    /// the first rule that matches, scanning from the last added, decides the result, and null
    /// means none matched. When there are no rules to try, the loop never runs and the word comes
    /// back unchanged.
    /// </summary>
    private string Apply(IList<InflectionRule> rules, string word, bool skipFirstRule = false)
    {
        if (word == null)
        {
            return null;
        }
        else if (word.Length < 1)
        {
            return word;
        }
        else if (IsUncountable(word))
        {
            return word;
        }

        string result = word;
        int lastIndex = skipFirstRule ? 1 : 0;
        for (int i = rules.Count - 1; i >= lastIndex; i--)
        {
            result = rules[i].TryReplace(word);
            if (result != null)
            {
                break;
            }
        }

        return result == null ? null : MatchUpperCase(word, result);
    }

    private bool IsUncountable(string word)
    {
        return _uncountables.Contains(word.ToLower());
    }

    /// <summary>
    /// Only raises case: with the whole-word irregular pair ox/oxen added without case matching,
    /// 'Ox' yields 'oxen', which this turns into 'Oxen'; every other combination of cases passes
    /// through unchanged.
    /// </summary>
    private string MatchUpperCase(string input, string output)
    {
        if (char.IsUpper(input[0]) && char.IsLower(output[0]))
        {
            return char.ToUpper(output[0]) + output.Substring(1);
        }

        return output;
    }

    /// <summary>
    /// Pluralize appends 's' to a non-null result and Singularize returns it unchanged, both
    /// without consulting any rule.
    /// </summary>
    private string GetUncountableWordForm(string word)
    {
        Match m = _uncountablesideterminatedFallbackMatcher.Match(word);
        if (m.Groups.Count > 1)
        {
            return m.Groups[1].Value;
        }
        return null;
    }

    /// <summary>
    /// One pattern paired with its replacement; every pattern matches case-insensitively, with any
    /// further options taken from RegexSettings.Options.
    /// </summary>
    private class InflectionRule
    {
        private readonly Regex _test;
        private readonly string _replacement;

        public InflectionRule(string rule, string replacement)
        {
            _test = new Regex(rule, RegexOptions.IgnoreCase | RegexSettings.Options);
            _replacement = replacement;
        }

        /// <summary>
        /// Returns null on no match so Apply moves on to the next rule; otherwise every match in
        /// the input is replaced.
        /// </summary>
        public string TryReplace(string input)
        {
            if (!_test.IsMatch(input))
            {
                return null;
            }
            else
            {
                return _test.Replace(input, _replacement);
            }
        }
    }
}

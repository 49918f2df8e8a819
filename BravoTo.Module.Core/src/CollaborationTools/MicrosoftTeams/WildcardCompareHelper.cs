using System.Text.RegularExpressions;

namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams
{
    public static class WildcardCompareHelper
    {
        /// <summary>
        /// Checks if the given string from the first parameter matches the given wildcard pattern from the second parameter.
        /// </summary>
        /// <param name="input">The string to check</param>
        /// <param name="pattern">The wilcard pattern to match. Syntax: '?' represents one arbitrary character; '*' represents a string of arbitrary length (including empty string)</param>
        /// <returns>true if the given string matches the given pattern, false otherwise</returns>
        public static bool IsMatch(string input, string pattern, char singleWildcard, char multipleWildcard)
        {
            // Each stack slot is one (input position, pattern position) pair; there are at most
            // (n+1)*(m+1) distinct pairs and the lookup table pushes each only once, so the stacks
            // cannot overflow.
            int[] stack_B = new int[(input.Length + 1) * (pattern.Length + 1)];
            int[] stack_P = new int[stack_B.Length];

            int size = -1;
            int posP, posB;
            // lookup[b, p] marks states already pushed, which keeps runs of '*' from revisiting
            // the same state and blowing up exponentially.
            bool[,] lookup = new bool[input.Length + 1, pattern.Length + 1];

            posB = 0; posP = 0;
            // Match the literal prefix before the first multi-wildcard; if it fails before
            // reaching a '*' or the pattern end, no state is pushed and the result is false.
            while ((posB < input.Length) && (posP < pattern.Length) && (pattern[posP] != multipleWildcard) && ((input[posB] == pattern[posP]) || (pattern[posP] == singleWildcard))) { posB++; posP++; }
            if ((posP == pattern.Length) || (pattern[posP] == multipleWildcard))
            {
                lookup[posB, posP] = true;
                stack_B[++size] = posB;
                stack_P[size] = posP;
            }

            bool fMatched = false;
            while (size >= 0 && !fMatched)
            {
                posB = stack_B[size];
                posP = stack_P[size--];

                if ((posB == input.Length) && (posP == pattern.Length))
                {
                    fMatched = true;
                    break;
                }

                // At a '*' (posP), try every possible length for the text it swallows, from empty
                // up to the rest of the input.
                for (int i = posB; i <= input.Length; i++)
                {
                    int jP = posP + 1, jB = i;
                    // A trailing '*' consumes the rest of the input, so jump straight to the end.
                    if (jP == pattern.Length)
                    {
                        jB = input.Length;
                    }
                    else
                    {
                        while ((jB < input.Length) && (jP < pattern.Length) && (pattern[jP] != multipleWildcard) && ((input[jB] == pattern[jP]) || (pattern[jP] == singleWildcard))) { jP++; jB++; }
                    }

                    // Only push states that either are a complete match or stop on the next '*';
                    // any other stop is a literal mismatch.
                    if (((jP == pattern.Length) && (jB == input.Length)) || ((jP < pattern.Length) && (pattern[jP] == multipleWildcard)))
                    {
                        if (!lookup[jB, jP])
                        {
                            lookup[jB, jP] = true;
                            stack_B[++size] = jB;
                            stack_P[size] = jP;
                        }
                    }
                }
            }

            return fMatched;
        }

        public static bool IsMatchRegex(string str, string pat, char singleWildcard, char multipleWildcard)
        {
            var singleWildcardStr = Regex.Escape(new string(singleWildcard, 1));
            var multipleWildcardStr= Regex.Escape(new string(multipleWildcard, 1));

            // Escaping first keeps regex metacharacters in the pattern literal, so only the two
            // wildcard characters gain meaning below.
            pat = Regex.Escape(pat);

            // Replace the escaped wildcards with valid regex expressions
            pat = pat.Replace(singleWildcardStr, ".");
            // Anchors make the whole string match, not a substring; e.g. "*.b.com" becomes
            // "^.*\.b\.com$".
            pat = "^" + pat.Replace(multipleWildcardStr, ".*") + "$";

            Regex reg = new Regex(pat);
            return reg.IsMatch(str);
        }
    }
}

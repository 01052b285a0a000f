/*
 * Adds string, enum, date and byte-array helpers: comma lists to ints, wildcard matching,
 * splitting camel-case names into words, ranking a small query syntax against keywords,
 * placeholder substitution, hex encoding and UTC date text. IsFileSystemMatch and
 * IsSqlPatternMatch both route to IsMatch with their own wildcard characters. The Inject overloads
 * all end in InjectSingleValue, applied one key at a time. SplitCamelCase and
 * SplitCamelCaseForLogs run the same two regex passes; the log variant also splits at digits and
 * strips a type suffix. No state is shared between calls.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System
{
    public static class StringExtensions
    {
        /// <summary>
        /// Splits on commas, dropping empty segments and any segment int.TryParse rejects; its
        /// default style allows surrounding spaces, so "1, 2,,x,3" gives [1, 2, 3]. Null or empty
        /// input gives an empty list, not null.
        /// </summary>
        public static List<int> SplitToInts(this string value)
        {
            var intList = new List<int>();

            if (string.IsNullOrEmpty(value))
                return intList;

            var stringList = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            int num;
            foreach (var seg in stringList)
                if (int.TryParse(seg, out num))
                    intList.Add(num);

            return intList;
        }

        /// <summary>
        /// Converts to UTC first (ToUniversalTime treats an Unspecified kind as local) and writes
        /// yyyy-MM-ddTHH:mm:ss followed by a literal Z.
        /// </summary>
        public static string ToStackifyFormat(this DateTime datetime, string format = "dd/MM/yyyy h:mm:ss a")
        {
            return datetime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss") + "Z";
        }

        public static bool IsFileSystemMatch(this string path, string pattern)
        {
            //asterisk means any, question mark means one character
            return path.IsMatch(pattern, '?', '*');
        }

        public static bool IsSqlPatternMatch(this string value, string pattern)
        {
            //_ means 1 character, % means any number of characters
            return value.IsMatch(pattern, '_', '%');
        }

        /// <summary>
        /// Whole-input wildcard match done as a depth-first search with an explicit stack. A state
        /// is a pair (input position, pattern position) whose pattern position is the pattern end
        /// or a multiple wildcard. Every state pushed is marked in matchLookup, so none is pushed
        /// twice.
        /// </summary>
        public static bool IsMatch(this string input, string pattern, char singleWildcard, char multipleWildcard)
        {
            // Number of possible states; because no state is pushed twice, this bounds the stack
            // depth.
            var patternSizePlus = (input.Length + 1)*(pattern.Length + 1);

            //index for the stack
            var stackIndex = -1;

            var stackInput = new int[patternSizePlus];
            var stackPattern = new int[patternSizePlus];
            var matchLookup = new bool[input.Length + 1, pattern.Length + 1];

            var inputIndex = 0;
            var patternIndex = 0;

            // Consumes the literal prefix before the first multiple wildcard; here a single
            // wildcard matches any one character.
            for (; inputIndex < input.Length && patternIndex < pattern.Length && pattern[patternIndex] != multipleWildcard &&
                (input[inputIndex] == pattern[patternIndex] || pattern[patternIndex] == singleWildcard);
                inputIndex++, patternIndex++)
            {
                //match
            } //end for

            // pattern is end or pattern is multipleWildcard
            if (patternIndex == pattern.Length || pattern[patternIndex] == multipleWildcard)
            {
                //two indexes is an element
                matchLookup[inputIndex, patternIndex] = true;
                // The search starts only if the prefix reached the pattern end or a multiple
                // wildcard; a literal mismatch leaves the stack empty and the result false.
                stackInput[++stackIndex] = inputIndex;
                stackPattern[stackIndex] = patternIndex;
            } //end if

            var isMatch = false;

            // stackIndex == -1   no stack element
            // isMatch == false    no match
            while (stackIndex >= 0 && isMatch == false)
            // if there are some elements and not matching
            {
                // Example: "abc.txt" against "*.txt" pushes (0,0). Popping it, the choice i=3
                // matches ".txt" and reaches (7,5), which is pushed, then popped and accepted by
                // the test below.
                inputIndex = stackInput[stackIndex];
                patternIndex = stackPattern[stackIndex--];

                // Success needs the input used up with only multiple wildcards left in the
                // pattern; "a" against "a*b" fails here because "b" remains.
                if (inputIndex == input.Length && pattern.Substring(patternIndex).Trim(multipleWildcard).Length == 0)
                // if all matches
                {
                    isMatch = true; // matching
                } //end if
                else
                {
                    // The wildcard at patternIndex swallows input[inputIndex..i-1], which can be
                    // zero characters, and the literal run after it is then matched from i.
                    for (var i = inputIndex; i < input.Length; i++)
                    {
                        var inputIndexTemp = i;
                        var k = patternIndex + 1;

                        // A wildcard that ends the pattern takes the rest of the input, so the
                        // state jumps to both ends.
                        if (k == pattern.Length)
                            inputIndexTemp = input.Length;
                        else
                            //Fast forward to the next non exact matching section to push onto the stack
                            for (; inputIndexTemp < input.Length && k < pattern.Length && pattern[k] != multipleWildcard &&
                                (input[inputIndexTemp] == pattern[k] || pattern[k] == singleWildcard);
                                inputIndexTemp++, k++)
                            {
                            }

                        // A choice is kept only if its run reached the pattern end together with
                        // the input end, or stopped at another multiple wildcard; a literal
                        // mismatch drops it.
                        if ((k == pattern.Length && inputIndexTemp == input.Length) || k < pattern.Length &&
                            (pattern[k] == multipleWildcard))
                            //matching through the pattern or multipleWildcard at end of pattern
                            if (matchLookup[inputIndexTemp, k] == false)
                            {
                                matchLookup[inputIndexTemp, k] = true;
                                stackInput[++stackIndex] = inputIndexTemp;
                                stackPattern[stackIndex] = k;
                            } //end if
                    } //end for
                } //end else
            } //end while

            return isMatch;
        } //end IsMatch

        public static string ToStringCamelCase(this Enum val)
        {
            // Splits the enum's name, so a member MaxHttpRetries reads "Max Http Retries".
            return val.ToString().SplitCamelCase(); 
        }

        public static string SplitCamelCase(this string str)
        {
            // The inner pass separates an acronym from the capitalised word after it, and the
            // outer pass separates a lowercase letter from the non-lowercase character after it,
            // so "MaxHTTPRetries" becomes "MaxHTTP Retries" and then "Max HTTP Retries".
            var split = Regex.Replace(
                Regex.Replace(
                    str,
                    @"(\P{Ll})(\P{Ll}\p{Ll})",
                    "$1 $2"
                ),
                @"(\p{Ll})(\P{Ll})",
                "$1 $2"
            );

            // Underscores become spaces, and any run of spaces, including one next to an inserted
            // space, is then collapsed to one.
            while (split.Contains("_"))
                split = split.Replace("_", " ");

            while (split.Contains("  "))
                split = split.Replace("  ", " ");

            return split;
        }

        /// <summary>
        /// Like SplitCamelCase, but it also splits at each digit/non-digit boundary, capitalises
        /// the first letter, then removes one known trailing type word and reports it in type
        /// ("String" if none matches). It needs a non-empty string, since str[0] is read first.
        /// Example: "orderTotal2Number" becomes "Order Total 2 Number" and returns "Order Total 2"
        /// with type "Number".
        /// </summary>
        public static string SplitCamelCaseForLogs(this string str, out string type)
        {
            var first = new StringBuilder(str[0].ToString());
            var haveDigit = char.IsDigit(str, 0);

            for (var i = 1; i < str.Length; i++)
            {
                if (haveDigit != char.IsDigit(str, i))
                    first.Append(" ");

                haveDigit = char.IsDigit(str, i);

                first.Append(str[i]);
            }

            var split = Regex.Replace(
                Regex.Replace(
                    first.ToString(),
                    @"(\P{Ll})(\P{Ll}\p{Ll})",
                    "$1 $2"
                ),
                @"(\p{Ll})(\P{Ll})",
                "$1 $2"
            );

            while (split.Contains("_"))
                split = split.Replace("_", " ");

            while (split.Contains("  "))
                split = split.Replace("  ", " ");

            if (split.Length > 0)
            {
                if (char.IsLower(split[0]))
                    split = char.ToUpper(split[0]).ToString() + split.Substring(1);
            }

            // Only the first suffix that matches in this chain is removed.
            if (split.EndsWith(" Array Values"))
            {
                split = split.Substring(0, split.LastIndexOf(" Array Values"));
                type = "ArrayValues";
            }
            else if (split.EndsWith(" Multi Array"))
            {
                split = split.Substring(0, split.LastIndexOf(" Multi Array"));
                type = "MultiArray";
            }
            else if (split.EndsWith(" Object Array"))
            {
                split = split.Substring(0, split.LastIndexOf(" Object Array"));
                type = "ObjectArray";
            }
            else if (split.EndsWith(" Object"))
            {
                split = split.Substring(0, split.LastIndexOf(" Object"));
                type = "Object";
            }
            else if (split.EndsWith(" Bool"))
            {
                split = split.Substring(0, split.LastIndexOf(" Bool"));
                type = "Bool";
            }
            else if (split.EndsWith(" Date"))
            {
                split = split.Substring(0, split.LastIndexOf(" Date"));
                type = "Date";
            }
            else if (split.EndsWith(" Number"))
            {
                split = split.Substring(0, split.LastIndexOf(" Number"));
                type = "Number";
            }
            else
                type = "String";

            return split;
        }

        /// <summary>
        /// Scores a free-text query against terms, with each satisfied check adding 1. Terms shaped
        /// "name:value" become categories and the rest become plain phrases. A blank query, or
        /// terms that are all blank, give 0.
        /// </summary>
        public static int FuzzyMatch(this string query, params string[] terms)
        {

            if (string.IsNullOrWhiteSpace(query))
                return 0;

            // We don't want all terms to be empty, so check that some stuff is there
            if (terms.Count(i => string.IsNullOrWhiteSpace(i)) == terms.Length)
                return 0;

            // Normalise the query; normalize text markings into syntax markings
            var conditions = new string[]{
                " is not like ", 
                " isn't like ", 
                " is like ", 
                " isn't ", 
                " is not ", 
                " is ", 
                " not ", 
                " and ",
                " or ",
                "+",
                "!=",
                "!",
                "<>",
                "=",
                " like "
            };
            // Replacement for the entry of conditions at the same index: ":" means the category
            // contains the value, ":-" means it must not, "," separates clauses and "-" negates a
            // phrase. Longer phrases are listed first, so " is not like " is replaced before " is
            // " or " like " can break it, and "!=" before "!" or "=".
            var conditionFills = new string[]{
                ":-",
                ":-",
                ":",
                ":-",
                ":-",
                ":",
                ":-",
                ",",
                ",",
                "",
                ":-",
                "-",
                ":-",
                ":",
                ":"
            };
            // Padding with spaces lets conditions that begin or end with a space match at the very
            // start or end of the query.
            query = string.Format(" {0} ", query.ToLower());
            
            // Normalize query
            while(query.Contains("  "))
                query = query.Replace("  ", " ");
            
            // Populate query markers
            for (int i = 0; i < conditions.Length; ++i)
                query = query.Replace(conditions[i], conditionFills[i]);

            // Ignore empty queries
            terms = terms.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.ToLower().Trim()).ToArray();

            var rank = 0;

            // Find our terms
            var queries = query.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).ToArray();
            
            // Calculate the total unique categories 
            var unique = 0;
            
            // Build categories
            var categories = terms.Where(i => i.Contains(":") && !string.IsNullOrWhiteSpace(i.Substring(i.IndexOf(":") + 1))).OrderByDescending(i => i.Split(":".ToCharArray())[0].Trim().Length).ToDictionary(i => string.Format("{0} {1}", i.Split(":".ToCharArray())[0].Trim(), unique++), i => i.Substring(i.IndexOf(":") + 1));
            // The line above turned terms with a colon and a non-empty value into categories,
            // keyed as the name, a space and a running number so that two terms with the same name
            // don't collide; each value is the text after the first colon.
            var phrases = terms.Where(i => !i.Contains(":") && !string.IsNullOrWhiteSpace(i)).ToList();

            // A leading "-" inverts the test: a phrase scores 1 when it is found inside any
            // category value or phrase term, or, when negated, when it is found nowhere.
            Func<string, int> phraseMatch = (phrase) =>
            {
                var negative = false;

                if (phrase.StartsWith("-"))
                {
                    phrase = phrase.Substring(1);
                    negative = true;
                }

                phrase = phrase.Trim();

                if (categories.Values.Any(i => i.Contains(phrase)) || phrases.Any(i => i.Contains(phrase)))
                {
                    if (!negative)
                        return 1;

                    return 0;
                }

                if (!negative)
                    return 0;

                return 1;
            };

            // Same scoring against one category's value; an unknown key scores 0 even when
            // negated.
            Func<string, string, int> categoryMatch = (phrase, cat) =>
            {
                if (!categories.ContainsKey(cat))
                    return 0;

                bool negative = false;

                if (phrase.StartsWith("-"))
                {
                    phrase = phrase.Substring(1);

                    negative = true;
                }

                phrase = phrase.Trim();

                if (categories[cat].Contains(phrase))
                {
                    if (!negative)
                        return 1;

                    return 0;
                }

                if (!negative)
                    return 0;

                return 1;
            };

            // Example: terms "city:paris" and "acme" with query "City is paris and acme".
            // Lowercasing and the markers give " city:paris,acme ", so the clauses are
            // "city:paris" and "acme". The first hits category "city 0" and the second hits the
            // phrase, so the rank is 2.
            foreach (var q in queries)
            {
                // If it doesn't contain a category, it's a phrase
                if (q.Contains(":"))
                {
                    string keyword;
                    // Split the category into words
                    var words = q.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0].Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                    var fails = new List<string>();
                    keyword = string.Empty;
                    var t = q.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    // With text on both sides of the colon the value is the right part; when only
                    // one part survives the removal of empty entries, that part is used.
                    var value = t.Length == 2 ? t[1] : t[0];

                    // Tries the key words as a whole, then with leading words dropped one by one,
                    // so "home city" checks "home city" and then "city". Each keyword is a prefix
                    // test on category keys, so "city" also reaches a key such as "cityname 1". A
                    // keyword that matches no key records its first word, and that word is later
                    // scored as a plain phrase.
                    while (words.Count > 0)
                    {
                        keyword = string.Join(" ", words);

                        var cats = categories.Keys.Where(i => i.StartsWith(keyword));

                        if (cats.Any())
                        {
                            foreach (var cat in cats)
                                rank += categoryMatch(value, cat);
                        }
                        else
                            fails.Add(words.FirstOrDefault());

                        words.RemoveAt(0);
                    }

                    // Check our term isn't in the fails
                    foreach (var fail in fails)
                        rank += phraseMatch(fail);
                }
                else
                    rank += phraseMatch(q);
            }

            return rank;
        }

        /// <summary>
        /// Fills "{Name}" and "{Name:format}" placeholders from the object's properties; for
        /// example "{Total:0.00} due" with Total = 5 gives "5.00 due" under a culture that uses a
        /// dot. A null object gives a null table, so the text comes back unchanged.
        /// </summary>
        public static string Inject(this string formatString, object injectionObject)
        {
            return Inject(formatString, GetPropertyHash(injectionObject));
        }

        public static string Inject(this string formatString, System.Collections.IDictionary dictionary)
        {
            return Inject(formatString, new System.Collections.Hashtable(dictionary));
        }

        public static string Inject(this string formatString, System.Collections.Hashtable attributes)
        {
            string result = formatString;

            // A null table or null format string returns the input as it is; otherwise keys are
            // applied one after another to the growing result.
            if (attributes == null || formatString == null)
                return result;

            foreach (string attributeKey in attributes.Keys)
            {
                result = InjectSingleValue(result, attributeKey, attributes[attributeKey]);
            }

            return result;
        }

        /// <summary>
        /// Group 1 captures the key and group 2 the optional format after a colon; the key match is
        /// case-sensitive.
        /// </summary>
        public static string InjectSingleValue(this string formatString, string key, object replacementValue)
        {
            string result = formatString;

            // The key is escaped, so regex characters in a key match themselves.
            Regex attributeRegex = new Regex("{(" + Regex.Escape(key) + ")(?:}|(?::(.[^}]*)}))");

            //Check Attribute to see if the format is there, and select out the Regex Match'ed version from within the attribute string
            foreach (Match match in attributeRegex.Matches(formatString))
            {
                string replacementString = match.ToString();
                //start by setting it to the original string "{key:format}" (so it's replaced with itself)
                if (match.Groups[2].Length > 0)
                {
                    // Builds "{0:fmt}" invariantly, then formats the value with the current
                    // culture, so number and date formats follow the caller's locale.
                    string replacementFormat = string.Format(CultureInfo.InvariantCulture, "{{0:{0}}}", match.Groups[2]);
                    replacementString = string.Format(CultureInfo.CurrentCulture, replacementFormat, replacementValue);
                }
                else
                {
                    // Without a format the value's ToString is used, and a null value becomes
                    // empty text.
                    replacementString = (replacementValue ?? string.Empty).ToString();
                }
                // Replace swaps every occurrence of the matched text, so a repeated placeholder is
                // filled everywhere.
                result = result.Replace(match.ToString(), replacementString);
            }

            return result;
        }

        /// <summary>
        /// Reads every property TypeDescriptor reports for the object into a name-to-value table; a
        /// null object gives null.
        /// </summary>
        private static System.Collections.Hashtable GetPropertyHash(object properties)
        {
            System.Collections.Hashtable values = null;

            if (properties != null)
            {
                values = new System.Collections.Hashtable();
                PropertyDescriptorCollection props = TypeDescriptor.GetProperties(properties);
                foreach (PropertyDescriptor prop in props)
                {
                    values.Add(prop.Name, prop.GetValue(properties));
                }
            }
            return values;
        }
        /// <summary>
        /// Keeps only the characters char.IsDigit accepts, so "(555) 12-34" gives "5551234"; null
        /// stays null.
        /// </summary>
        public static string GetDigits(this string value)
        {
            if (value == null)
                return null;

            return new string(value.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Returns a string containing data-encoded with hexadecimal digits (lower or 
        /// upper case) in nearly constant time (only depends on length). Caution: Only 
        /// use with non-secret data. Data encoded existing data of human-readable characters.
        /// </summary>
        public static string BinaryToHex(this byte[] data, bool useLowercase = false)
        {
            int lowercaseConvert = useLowercase ? 32 : 0;

            if (data == null)
                return null;

            // The checked multiply throws OverflowException instead of wrapping to a wrong array
            // size.
            char[] hex = new char[checked(data.Length * 2)];
            for (int i = 0; i < data.Length; i++)
            {
                int value = data[i] >> 4;
                // Branch-free nibble mapping: below 10, (value - 10) >> 31 is all ones, so the
                // mask adds -7 - lowercaseConvert and yields '0' + value; from 10 up the mask is 0
                // and 55 + value gives 'A' to 'F', or 'a' to 'f' with the extra 32. For example,
                // 0x3C gives '3' and then 'C' (55 + 12 = 67).
                hex[i * 2] = (char)(lowercaseConvert + 55 + value + (((value - 10) >> 31) & -7 - lowercaseConvert));
                value = data[i] & 0xF;
                hex[i * 2 + 1] = (char)(lowercaseConvert + 55 + value + (((value - 10) >> 31) & -7 - lowercaseConvert));
            }
            return new string(hex);
        }

        /// <summary>
        /// Returns an array of bytes (in network sort order) from a string of hex digits, in nearly constant time.
        /// Caution: Only use with non-secret data. Converts existing data of human-readable characters to usable encoded data.
        /// </summary>
        public static byte[] HexToBinary(this string hex)
        {
            // Each pair of hex digits becomes one byte, high digit first, in either case, so
            // "0aFF" gives {0x0A, 0xFF}; null gives null.
            if (hex == null)
                return null;

            // An odd length can't form whole bytes, so it throws instead of guessing.
            if (hex.Length % 2 != 0)
                throw new FormatException("Hex encoded string was corrupt.");

            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                int value1 = HexToInt(hex[2 * i]);
                int value2 = HexToInt(hex[2 * i + 1]);

                // Any non-hex character makes the whole result null rather than throwing.
                if (value1 == -1 || value2 == -1)
                    return null;

                data[i] = (byte)((value1 << 4) + value2);
            }
            return data;
        }

        private static int HexToInt(char h)
        {
            return (h >= '0' && h <= '9') ? h - '0' :
                   (h >= 'a' && h <= 'f') ? h - 'a' + 10 :
                   (h >= 'A' && h <= 'F') ? h - 'A' + 10 :
                   -1;
        }

        /// <summary>
        /// An Unspecified time is taken as already UTC, so it is not shifted; the "u" pattern
        /// writes "yyyy-MM-dd HH:mm:ss" with a trailing Z.
        /// </summary>
        public static string ToRoundTrip(this DateTime dateTime)
        {
            DateTime temp = (dateTime.Kind == DateTimeKind.Unspecified) ? DateTime.SpecifyKind(dateTime, DateTimeKind.Utc) : dateTime;
            return temp.ToUniversalTime().ToString("u");
        }
        public static string ToRoundTrip(this DateTimeOffset dateTime)
        {
            // After conversion the offset is always +00:00, and this replaces it with Z while "O"
            // keeps the fractional seconds.
            return dateTime.ToUniversalTime().ToString("O").Replace("+00:00", "Z");
        }
    }
}

/*
 * Builds parser combinators for DFS text, each a delegate over an ArraySegment<char> that returns
 * Success with a value and the unread rest, or Failure with a message. Key and Value are Chars
 * with different stop characters, Pair chains key, '=' and value, and ManyPairs repeats Pair
 * between separators until the input runs out.
 */
using System;
using System.Collections.Generic;

namespace Ixdalin.Ace.Queries.Parsing
{
    /// <summary>
    /// Parsers of DFS text: KEY=VALUE pairs separated by ';', a trailing ';' allowed.
    /// </summary>
    public static class DfsParsers
    {
        public const char Separator = ';';
        public const char Assign = '=';

        /// <summary>
        /// The longest run of characters that match, at least <paramref name="minLength"/> of them.
        /// </summary>
        public static Parser<string> Chars(Func<char, bool> match, int minLength, string name)
        {
            // Takes characters greedily with no backtracking: Key on "AB=1" counts 2, returns "AB"
            // and leaves "=1"; a count below minLength is a Failure naming the offset.
            return input =>
            {
                var length = 0;
                while (length < input.Count && match(input[length]))
                {
                    length++;
                }
                if (length < minLength)
                {
                    return new ParseResult<string>.Failure($"{name} expected at offset {input.Offset}");
                }
                return new ParseResult<string>.Success(new string(input.Array, input.Offset, length), input.Slice(length));
            };
        }

        public static Parser<char> Char(char expected)
        {
            return input => input.Count > 0 && input[0] == expected
                ? new ParseResult<char>.Success(expected, input.Slice(1))
                : (ParseResult<char>)new ParseResult<char>.Failure($"'{expected}' expected at offset {input.Offset}");
        }

        /// <summary>
        /// A key stops at '=' or ';' and needs one character, so "=1" fails with key expected.
        /// </summary>
        public static Parser<string> Key() => Chars(c => c != Assign && c != Separator, 1, "key");

        /// <summary>
        /// A value stops only at ';', so it may hold '=' or be empty ("A=" gives ""), and with
        /// minLength 0 it never fails.
        /// </summary>
        public static Parser<string> Value() => Chars(c => c != Separator, 0, "value");

        public static Parser<KeyValuePair<string, string>> Pair()
        {
            var key = Key();
            var assign = Char(Assign);
            var value = Value();
            return input =>
            {
                if (!(key(input) is ParseResult<string>.Success k))
                    return new ParseResult<KeyValuePair<string, string>>.Failure($"key expected at offset {input.Offset}");
                // A key not followed by '=', as in "FLAG;", fails here with '=' expected after key
                // FLAG.
                if (!(assign(k.Rest) is ParseResult<char>.Success a))
                    return new ParseResult<KeyValuePair<string, string>>.Failure($"'{Assign}' expected after key {k.Value}");
                // The cast holds because Value always returns Success.
                var v = (ParseResult<string>.Success)value(a.Rest);
                return new ParseResult<KeyValuePair<string, string>>.Success(new KeyValuePair<string, string>(k.Value, v.Value), v.Rest);
            };
        }

        /// <summary>
        /// All pairs of the input, which must be read to its end; empty input is no pairs.
        /// </summary>
        public static Parser<KeyValuePair<string, string>[]> ManyPairs()
        {
            var pair = Pair();
            var separator = Char(Separator);
            return input =>
            {
                var pairs = new List<KeyValuePair<string, string>>();
                // Empty input skips the loop and yields no pairs. "A=1;" reads A=1, eats the ';'
                // and ends with one pair; "A=1;;" fails with key expected at offset 4.
                while (input.Count > 0)
                {
                    var p = pair(input);
                    if (!(p is ParseResult<KeyValuePair<string, string>>.Success success))
                        return new ParseResult<KeyValuePair<string, string>[]>.Failure(((ParseResult<KeyValuePair<string, string>>.Failure)p).Message);
                    pairs.Add(success.Value);
                    input = success.Rest;
                    if (input.Count > 0)
                    {
                        // a value runs up to the separator, so one stands here
                        input = ((ParseResult<char>.Success)separator(input)).Rest;
                    }
                }
                return new ParseResult<KeyValuePair<string, string>[]>.Success(pairs.ToArray(), input);
            };
        }
    }
}

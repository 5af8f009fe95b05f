using System;
using System.Dynamic;

namespace CALLATIA.Db
{
    /// <remarks>
    /// This class provides utility methods for various operations.
    /// </remarks>
    internal class Utils
    {
        /// <summary>
        /// Converts the case of the first character of a string.
        /// </summary>
        /// <param name="input">The input string to be processed.</param>
        /// <param name="mode">The case conversion mode: ToUpper or ToLower.</param>
        /// <returns>The modified string with the first character converted accordingly.</returns>
        public static string ConvertCaseOfFirstChar(string input, ConvertCaseMode mode)
        {
            // Null and empty input both return an empty string, never null.
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            if (mode is ConvertCaseMode.ToUpper)
            {
                // string.Create fills the new string in place without an intermediate copy. For
                // example "userName" with ToUpper gives "UserName"; only the first character
                // changes.
                return string.Create(input.Length, input, (chars, str) =>
                {
                    // The invariant culture keeps the result the same on every machine locale.
                    chars[0] = char.ToUpperInvariant(str[0]);
                    str.AsSpan(1).CopyTo(chars[1..]);
                });
            }
            else
            {
                return string.Create(input.Length, input, (chars, str) =>
                {
                    chars[0] = char.ToLowerInvariant(str[0]);
                    str.AsSpan(1).CopyTo(chars[1..]);
                });
            }
        }

        /// <summary>
        /// An ExpandoObject is checked through its key dictionary, because reflection sees only its
        /// real members. A null item returns false.
        /// </summary>
        public static bool HasProperty(object item, string propertyName)
        {
            if (item is ExpandoObject expando)
            {
                return ((System.Collections.Generic.IDictionary<string, object>)expando).ContainsKey(propertyName);
            }
            else
            {
                // GetProperty matches public properties only and is case-sensitive.
                return item?.GetType().GetProperty(propertyName) is not null;
            }
        }

        public enum ConvertCaseMode
        {
            ToUpper,
            ToLower,
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace DealerDiagnosticSystem
{
    public static class PathSanitizer
    {
        private static readonly char[] invalidFilenameChars;
        private static readonly char[] invalidPathChars;

        static PathSanitizer()
        {
            invalidFilenameChars = Path.GetInvalidFileNameChars();
            invalidPathChars = Path.GetInvalidPathChars();

            // sort so we can do a binary search later
            Array.Sort(invalidFilenameChars);
            Array.Sort(invalidPathChars);
        }

        /// <summary>
        /// Also replaces space, '.' and '?', then pads with errorChar or cuts to exactly length.
        /// For example, "a b.c" with '_' and 7 gives "a_b_c__". Input must not be null here,
        /// because Sanitize returns null and Length is then read.
        /// </summary>
        public static string SanitizeFilename(string input, char errorChar, int length)
        {
            List<char> invalidChars = new List<char>();
            for (int i = 0; i < invalidFilenameChars.Length; i++ )
                invalidChars.Add(invalidFilenameChars[i]);
            invalidChars.Add(' ');
            invalidChars.Add('.');
            invalidChars.Add('?');
            char[] files = invalidChars.ToArray();
            // The extra characters break the order of the copied array, and Sanitize's binary
            // search needs it sorted again.
            Array.Sort(files);

            string outstring = Sanitize(input, files, errorChar);

            while(outstring.Length < length)
                outstring += errorChar;

            if (outstring.Length > length)
                outstring = outstring.Substring(0, length);

            return outstring;
        }

        public static string SanitizeFilename(string input, char errorChar)
        {
            return Sanitize(input, invalidFilenameChars, errorChar);
        }

        public static string SanitizePath(string input, char errorChar)
        {
            return Sanitize(input, invalidPathChars, errorChar);
        }

        /// <summary>
        /// invalidChars must be sorted ascending for BinarySearch. The output always has the same
        /// length as the input.
        /// </summary>
        private static string Sanitize(string input, char[] invalidChars, char errorChar)
        {
            // null always sanitizes to null
            if (input == null)
            {
                return null;
            }
            StringBuilder result = new StringBuilder();
            foreach (var characterToTest in input)
            {
                // we binary search for the character in the invalid set. This should be lightning fast.
                if (Array.BinarySearch(invalidChars, characterToTest) >= 0)
                {
                    // we found the character in the invalid set.
                    result.Append(errorChar);
                }
                else
                {
                    // the character was not found in invalid, so it is valid.
                    result.Append(characterToTest);
                }
            }

            // we're done.
            return result.ToString();
        }
    }
}

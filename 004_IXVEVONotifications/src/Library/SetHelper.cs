using System;
using System.Collections.Generic;

namespace IXVEVO.Notifications.Library
{
    /// <summary>
    /// This class is a helper class for manipulating strings into sets and arrays as well as an interface
    /// for querying these collections.
    /// </summary>
    public static class SetHelper
    {
        /// <summary>
        /// Takes the given string and returns a hash set based on a space delimited string.
        /// </summary>
        /// <param name="input">The input to split into a hash</param>
        /// <param name="seperator">The seperator to split on.</param>
        /// <returns></returns>
        public static HashSet<string> SplitIntoHash(this string input, char seperator)
        {
            // Entries are trimmed and duplicates collapse.
            HashSet<string> members = new();
            foreach (string member in input.Split(new char[] { seperator }, StringSplitOptions.RemoveEmptyEntries))
            {
                members.Add(member.Trim());
            }
            return members;
        }

        /// <summary>
        /// Takes the given string interprets it into an array.
        /// </summary>
        /// <param name="input">The input to split into a hash</param>
        /// <param name="seperator">The seperator to split on.</param>
        /// <returns></returns>
        public static string[] SplitIntoArray(this string input, char seperator)
        {
            return input.Split(new char[] { seperator }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Takes the given string interprets it into an array.
        /// </summary>
        /// <param name="input">The input to split into a hash</param>
        /// <param name="seperators">The seperator to split on.</param>
        /// <returns></returns>
        public static string[] SplitIntoArray(this string input, string seperator)
        {
            return input.Split(new string[] { seperator }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Determines the first seperator to successfully split on.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="seperators"></param>
        /// <returns></returns>
        public static string[]? SplitIntoArray(this string input, string[] seperators)
        {
            // The first separator present wins, so order matters. Listing "\r\n" before "\n" keeps
            // '\r' out of CRLF lines. Returns null when no separator occurs, for example in
            // single-line text.
            foreach(string sep in seperators)
            {
                if(input.Contains(sep))
                    return input.Split(new string[] { sep }, StringSplitOptions.RemoveEmptyEntries);
            }
            return null;
        }


        /// <summary>
        /// Determines if a value exists within an arrays of strings by using the binary search algorithm.
        /// </summary>
        /// <param name="input">The input to search through.</param>
        /// <param name="value">The value to look for</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException">Thrown when the given input or value is null or empty.</exception>
        /// <exception cref="NullReferenceException">Thrown when an entry within the search has a null or empty value.</exception>
        public static bool FindWithBinarySearch(this string[] input, string value)
        {

            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentNullException("Value to match cannot be empty or null.");
            }

            int left = 0;
            // An empty array throws IndexOutOfRangeException at the first bound check.
            int right = input.Length - 1;

            // One or two entries are compared directly after trimming.
            if (input.Length == 1)
            {
                return (string.Compare(value, input[0].Trim()) == 0);
            }
            
            if (input.Length == 2)
            {
                return (string.Compare(value, input[0].Trim()) == 0 || string.Compare(value, input[1].Trim()) == 0);
            }

            // The bound checks compare untrimmed entries while the loop trims them. The array must
            // be sorted the way culture-sensitive string.Compare orders it.
            if (string.Compare(value, input[left]) < 0)
            {
                return false;
            }

            if (string.Compare(input[right], value) < 0)
            {
                return false;
            }

            while (left <= right)
            {
                // Written this way so the midpoint cannot overflow, e.g. left 4 and right 9 give
                // 6.
                int middle = left + (right - left) / 2;

                if (string.IsNullOrWhiteSpace(input[middle]))
                {
                    throw new NullReferenceException("Contents of serach cannot be null");
                }

                int res = string.Compare(value, input[middle].Trim());

                if (res < 0)
                {
                    right = middle - 1;
                }
                else if (res > 0)
                {
                    left = middle + 1;
                }
                else
                {
                    // Plug the memory leak for file reading, just garbage collect.
                    GC.Collect();
                    return true;
                }
            }
            return false;
        }
    }
}

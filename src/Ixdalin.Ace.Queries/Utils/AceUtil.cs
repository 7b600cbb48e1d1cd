/*
 * Offers two helpers: one parses text into key/value string pairs with the DfsParsers combinators,
 * and one maps short device family codes to longer family names.
 */
using Ixdalin.Ace.Queries.Parsing;
using System;
using System.Collections.Generic;

namespace Ixdalin.Ace.Queries.Utils
{
    public static class AceUtil
    {
        /// <summary>
        /// Runs the ManyPairs parser over the whole text as a char segment. Only a Success result
        /// counts; any other result type sets pairs to null and returns false. A null dfsText
        /// throws when it is converted to a char array.
        /// </summary>
        public static bool TryParseDfs(string dfsText, out KeyValuePair<string, string>[] pairs)
        {
            var parser = DfsParsers.ManyPairs();

            var input = new ArraySegment<char>(dfsText.ToCharArray());
            var result = parser(input) as ParseResult<KeyValuePair<string, string>[]>.Success;
            if (result != null)
            {
                pairs = result.Value;
                return true;
            }
            pairs = null;
            return false;
        }

        /// <summary>
        /// Matches are exact and case-sensitive. "DOOR" maps to "DeviceFamilies.Door", while
        /// "door", an unknown code or null is returned unchanged.
        /// </summary>
        public static string ToAccessDeviceFamily(string aceDeviceFamily)
        {
            if (aceDeviceFamily == "DMS")
            {
                return "DeviceFamilies.AccessServer";
            }
            else if (aceDeviceFamily == "MAC")
            {
                return "DeviceFamilies.MainAccessController";
            }
            else if (aceDeviceFamily == "LAC")
            {
                return "DeviceFamilies.AccessController";
            }
            else if (aceDeviceFamily == "ENTRANCE")
            {
                return "DeviceFamilies.Entrance";
            }
            else if (aceDeviceFamily == "READER")
            {
                return "DeviceFamilies.Reader";
            }
            else if (aceDeviceFamily == "DOOR")
            {
                return "DeviceFamilies.Door";
            }
            else if (aceDeviceFamily == "DIP")
            {
                return "DeviceFamilies.DigitalInput";
            }
            else if (aceDeviceFamily == "DOP")
            {
                return "DeviceFamilies.DigitalOutput";
            }

            return aceDeviceFamily;
        }
    }
}

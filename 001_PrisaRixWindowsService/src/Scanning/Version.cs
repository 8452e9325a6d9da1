/*
 * Parses dotted numeric version strings into a list of integers and orders them part by part.
 * Input that does not match at least two dot-separated digit groups becomes three zeros, so Major,
 * Minor and Revision can still be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrisaRix.WindowsService.Scanning
{
    public class Version : IComparable<Version>
    {
        private const string VendorVersionRegex = @"^\d+\.\d+(\.\d+)*$";
        public List<int> VersionParts { get; private set; }

        public int Major
        {
            get { return VersionParts[0]; }
        }

        public int Minor
        {
            get { return VersionParts[1]; }
        }

        public int Revision
        {
            // Needs at least three parts: "1.2" parses to two, and reading Revision then throws
            // ArgumentOutOfRangeException.
            get { return VersionParts[2]; }
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            for (int i = 0; i < VersionParts.Count; i++)
            {
                if (i < VersionParts.Count - 1)
                {
                    stringBuilder.Append(string.Format("{0}.", VersionParts[i]));
                }
                else
                {
                    stringBuilder.Append(VersionParts[i]);
                }
            }
            return stringBuilder.ToString();
        }

        public Version(string version)
        {
            Parse(version);
        }

        /// <summary>
        /// When all shared parts are equal, the version with more parts is greater. So "1.2" is
        /// less than "1.2.0", and "1.10" is greater than "1.9".
        /// </summary>
        public int CompareTo(Version other)
        {
            for (int i = 0; i < VersionParts.Count; i++)
            {
                if (other.VersionParts.Count > i)
                {
                    if (VersionParts[i] > other.VersionParts[i])
                        return 1;
                    if (VersionParts[i] < other.VersionParts[i])
                        return -1;
                } else
                {
                    return 1;
                }
                
            }
            return VersionParts.Count < other.VersionParts.Count ? -1 : 0;
        }

        private void Parse(string version)
        {
            VersionParts = new List<int>();
            // version must not be null, because Regex.IsMatch throws ArgumentNullException for
            // null.
            if (Regex.IsMatch(version, VendorVersionRegex, RegexOptions.IgnoreCase)) 
            {
                var versions = version.Split('.');
                foreach (var versionPart in versions)
                {
                    VersionParts.Add(TryParseInt(versionPart));
                }
            } else
            {
                // Any non-matching input, including "" or "1", becomes 0.0.0.
                VersionParts.AddRange(new int[3]);
            }
        }
        private static int TryParseInt(string toParse)
        {
            int parseResult;
            // A part too large for int, such as "99999999999", or made of non-ASCII digits that \d
            // accepts, parses as 0.
            return int.TryParse(toParse, out parseResult) ? parseResult : 0;
        }
    }
}

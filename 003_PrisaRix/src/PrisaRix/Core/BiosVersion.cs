/*
 * Holds a version string and orders it against another by one of two schemes, chosen by whether
 * this string matches the pattern below. Non-matching strings are compared as dotted
 * System.Version values, and matching ones as integers after a leading A; unusable input returns
 * -1.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;

namespace PrisaRix.Core
{
    public class BiosVersion : IComparable<BiosVersion>
    {
        public string Version { get; private set; }

        public BiosVersion(string version)
        {
            Version = version;
        }


        public int CompareTo(BiosVersion other)
        {
            // Match is not anchored, so the pattern only has to occur somewhere in the string.
            Regex r = new Regex(@"[AX](0[1-9]|\d\d)+");

            Match m = r.Match(this.Version);

            if (!m.Success)
            {
                // Fewer than two dot-separated parts on either side, or a leading "0" part,
                // returns -1 before parsing.
                if (this.Version.Split('.').Count() < 2)
                    return -1;

                if (other.Version.Split('.').Count() < 2)
                    return -1;

                if (this.Version.Split('.')[0] == "0")
                    return -1;

                Version v1 = new Version(this.Version);
                // A strictly higher dotted version returns 1, an equal one 0, a lower one 2.
                if (v1.CompareTo(new Version(other.Version)) == 1) return 1;
                if (v1.CompareTo(new Version(other.Version)) == 0) return 0;


                return 2;
            }
            else
            {
                m = r.Match(other.Version.ToString());

                if (!m.Success)
                    return -1;
                if (this.Version.ToUpper()[0] != 'A')
                    return -1;
                if (other.Version.ToString().ToUpper()[0] != 'A')
                    return -1;

                // "A0105" becomes 105, so it beats "A0099" at 99.
                Int64 v1 = Convert.ToInt64(this.Version.Substring(1));
                Int64 v2 = Convert.ToInt64(other.Version.ToString().Substring(1));

                if (v1 > v2) return 1;
                if (v1 == v2) return 0;

                return 2;
            }
        }
    }
}

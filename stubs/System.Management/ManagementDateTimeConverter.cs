// Stand-in for System.Management.ManagementDateTimeConverter (WMI): reads a DMTF date
// "yyyymmddHHMMSS.mmmmmmsUUU" ('*' = field not given; UUU = minutes from UTC) as local time.
using System.Globalization;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length != 25)
            {
                throw new ArgumentOutOfRangeException("dmtfDate");
            }
            try
            {
                var time = new DateTime(Field(dmtfDate, 0, 4, 1), Field(dmtfDate, 4, 2, 1), Field(dmtfDate, 6, 2, 1),
                    Field(dmtfDate, 8, 2, 0), Field(dmtfDate, 10, 2, 0), Field(dmtfDate, 12, 2, 0), DateTimeKind.Local)
                    .AddTicks(Field(dmtfDate, 15, 6, 0) * 10L);
                if (dmtfDate.Substring(22, 3) == "***")
                {
                    return time;
                }
                int offsetMinutes = int.Parse(dmtfDate.Substring(21, 4), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                return new DateTime(time.Ticks, DateTimeKind.Utc).AddMinutes(-offsetMinutes).ToLocalTime();
            }
            catch (FormatException)
            {
                throw new ArgumentOutOfRangeException("dmtfDate");
            }
        }

        private static int Field(string dmtf, int start, int length, int absent)
        {
            string text = dmtf.Substring(start, length);
            return text.IndexOf('*') >= 0 ? absent : int.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}

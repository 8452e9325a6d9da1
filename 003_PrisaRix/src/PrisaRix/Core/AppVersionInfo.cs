/*
 * Parses a dotted version string into four integer parts and compares the instance's normalized
 * string with other version strings. The constructor runs ParseVersionString, which resets every
 * part to zero, splits on dots and stores Major.Minor.Revision.Build. The comparison methods then
 * pass VersionString and the other string to System.Version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;


namespace PrisaRix.Core
{
   public class AppVersionInfo
   {
      private static readonly ILog Log = PrisaRix.Core.Logging.GetWinServiceLogger();

      public AppVersionInfo(string versionString)
      {
         ParseVersionString(versionString);
      }

      private int _Major = 0;
      public int Major
      {
         get { return _Major; }
         set { _Major = value; }
      }

      private int _Minor = 0;
      public int Minor
      {
         get { return _Minor; }
         set { _Minor = value; }
      }

      private int _Revision = 0;
      public int Revision
      {
         get { return _Revision; }
         set { _Revision = value; }
      }

      private int _Build = 0;
      public int Build
      {
         get { return _Build; }
         set { _Build = value; }
      }

      private string _VersionString { get; set; }
      public string VersionString
      {
         get
         {
            return _VersionString;
         }
         protected set
         {
            _VersionString = value;
         }
      }

      protected void ParseVersionString(string versionString)
      {
         // Resetting first means parts missing from a two- or three-part string stay 0 rather than
         // keeping earlier values.
         SetToVersionZero();

         if (string.IsNullOrEmpty(versionString)) throw new ArgumentNullException("Version string was not in Major.Minor.Revision.Build format");

         int tempInt = 0;
         List<string> versionStringValues = versionString.Split('.').ToList();
         versionStringValues.ForEach(vt => vt.Trim());

         // Fewer than two parts throws, so "7" is rejected while "7.1" is accepted.
         if (versionStringValues.Count < 2) throw new ArgumentNullException("Version string was not in Major.Minor.Revision.Build format");
         // A part that is not an integer becomes 0 without an error; for example "3.x.7" gives
         // Major 3, Minor 0, Revision 7, Build 0.
         Major = Int32.TryParse(versionStringValues[0], out tempInt) ? tempInt : 0;
         Minor = Int32.TryParse(versionStringValues[1], out tempInt) ? tempInt : 0;
         if (versionStringValues.Count > 2) Revision = Int32.TryParse(versionStringValues[2], out tempInt) ? tempInt : 0;
         if (versionStringValues.Count > 3) Build = Int32.TryParse(versionStringValues[3], out tempInt) ? tempInt : 0;

         VersionString = Major + "." + Minor + "." + Revision + "." + Build;

         Log.DebugFormat(" {0} parsed into Major({1}) Minor({2}) Revision({3}) Build({4})", versionString, Major.ToString(), Minor.ToString(), Revision.ToString(), Build.ToString());
      }

      protected void SetToVersionZero()
      {
         VersionString = "0.0.0.0";
         Major = 0;
         Minor = 0;
         Revision = 0;
         Build = 0;
      }

      #region comparison functions
      //Equal
      public bool IsEqual(string versionStringToCompareAgainst)
      {
         return (CompareVersionStrings(VersionString, versionStringToCompareAgainst).Equals(0));
      }

      //Greater than
      public bool IsGreaterThan(string versionStringToCompareAgainst)
      {
         return (CompareVersionStrings(VersionString, versionStringToCompareAgainst).Equals(1));
      }

      //Less than
      public bool IsLessThan(string versionStringToCompareAgainst)
      {
         return (CompareVersionStrings(VersionString, versionStringToCompareAgainst).Equals(-1));
      }

      //Compare
      public int Compare(string versionStringToCompareAgainst)
      {
         return (CompareVersionStrings(VersionString, versionStringToCompareAgainst));
      }

      //Compare string
      private int CompareVersionStrings(string versionString1, string versionString2)
      {
         // Null or empty on either side counts as version zero; other text that System.Version
         // cannot parse throws.
         if (string.IsNullOrEmpty(versionString1)) versionString1 = "0.0.0.0";
         if (string.IsNullOrEmpty(versionString2)) versionString2 = "0.0.0.0";

         System.Version vString1 = new System.Version(versionString1);
         System.Version vString2 = new System.Version(versionString2);

         int returnValue = vString1.CompareTo(vString2);
         Log.DebugFormat(" Version String {0} compared to {1} = compare value({2})", versionString1, versionString2, returnValue.ToString());

         return returnValue;
      }
      #endregion
   }
}

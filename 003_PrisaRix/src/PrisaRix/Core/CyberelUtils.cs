using System;
using System.Linq;
using System.Management;
using System.IO;
using log4net;

namespace PrisaRix.Core
{
   /// <summary>
   /// Detects once per process whether the machine reports the Cyberel vendor, and caches the
   /// answer.
   /// </summary>
   public class CyberelUtils
   {
      private static readonly ILog Log = PrisaRix.Core.Logging.GetWinServiceLogger();
      private static bool _checkedForCyberel = false;
      private static bool _isCyberel = false;
      private static readonly object CyberelCheckingSync = new object();

	   public static bool IsCyberel
	   {
         get
         {
            // The lock makes concurrent first reads run detection only once. Later reads return
            // the cached flag.
            lock (CyberelCheckingSync)
            {
               if (_checkedForCyberel == false)
               {
                  DetectCyberel();
               }
          	   return _isCyberel;
            }
         }
      }

      private static void DetectCyberel()
      {
         // The flag is set before the query, so a failed WMI call is never retried. The machine
         // then stays not Cyberel for the life of the process.
         _checkedForCyberel = true;
         try
         {
            string oemstr;
            ManagementObjectSearcher mos = new ManagementObjectSearcher("Select * FROM Win32_ComputerSystemProduct");
            // Only the first product row's Vendor is read. A missing Vendor property throws, and
            // the catch below handles it.
            oemstr = mos.Get().Cast<ManagementObject>().Select(row => row["Vendor"].ToString()).FirstOrDefault();
            if (!string.IsNullOrEmpty(oemstr))
            {
               // The vendor name is matched case-insensitively by upper-casing it first.
               if (oemstr.ToUpper() == "CYBEREL")
               {
                  Log.Info("Cyberel system detected.");
                  _isCyberel = true;
               }
            }

            // The marker file can turn the flag on even when WMI fails or reports another vendor.
            if (File.Exists("C:/IS_CYBEREL")) // Simple test file to allow simulating Cyberel functionality for testing
            {
               Log.Info("Cyberel system detected (for debugging).");
               _isCyberel = true;
            }
         }
         catch (Exception ex)
         {
            Log.Error("Error detecting Cyberel system", ex);
         }
      }
   }
}

/*
 * Provides static file helpers: adding NTFS access rules, downloading to uniquely named temp
 * files, validating downloaded update files, and reading or writing small text files under the app
 * data folder. Validating an update file checks existence, then the signer certificate, then the
 * SHA-256 hash, then the size, and stops at the first failure. The signer check uses the nested
 * SigningHelper, which drives WinVerifyTrust through unmanaged memory to collect each signer's
 * certificate, hash algorithm and timestamp. Most helpers log and swallow exceptions and report
 * failure as false, null or an empty string, while the permission setters let exceptions propagate
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using PrisaRix.Core.Drivers.Models;
using PrisaRix.Core.WCF;
using System.Runtime.InteropServices.ComTypes;

namespace PrisaRix.Core
{
	public class FileUtils
	{
		static readonly ILog Log = Logging.GetWinServiceLogger();
	

		/// <summary>
		/// Adds an allow or deny rule for the named account to the file's existing ACL and writes
		/// it back, so existing rules are kept. An unknown account name or a missing file throws to
		/// the caller.
		/// </summary>
		public static void SetNtfsPermissions(string username, string filename, FileSystemRights fsRights, AccessControlType acType)
		{
			Log.InfoFormat("Setting permissions on {0}.", filename);

			var account = new NTAccount(username);
			var fSecurity = File.GetAccessControl(filename);
			fSecurity.AddAccessRule(new FileSystemAccessRule(account, fsRights, acType));
			File.SetAccessControl(filename, fSecurity);
		}

		/// <summary>
		/// Despite the parameter name, this works on a directory ACL. The rule carries object and
		/// container inheritance, so files and subfolders created below the directory inherit it.
		/// </summary>
		public static void SetNtfsPermissionsForUsers(string filename, FileSystemRights fsRights, AccessControlType acType)
		{
			WindowsIdentity cu = WindowsIdentity.GetCurrent();
			SecurityIdentifier sid = new SecurityIdentifier("S-1-5-32-545");
			// Translates the SID string to its localized account name, so the rule works on
			// systems with non-English group names.
			NTAccount users = (NTAccount)sid.Translate(typeof(NTAccount));
			
			var fSecurity = Directory.GetAccessControl(filename);
			fSecurity.AddAccessRule(new FileSystemAccessRule(users, fsRights, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, acType));
			Directory.SetAccessControl(filename, fSecurity);
		}

		/// <summary>
		/// Applies the rule to a single file with no inheritance flags, which is why File rather
		/// than Directory access control is used here.
		/// </summary>
		public static void SetNtfsPermissionsForEveryone(string filename, FileSystemRights fsRights, AccessControlType acType)
		{
			SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
			NTAccount everyone = (NTAccount)sid.Translate(typeof(NTAccount));

			var fSecurity = File.GetAccessControl(filename);
			fSecurity.AddAccessRule(new FileSystemAccessRule(everyone, fsRights, acType));
			File.SetAccessControl(filename, fSecurity);
		}

		/// <summary>
		/// Like SetNtfsPermissionsForUsers, this targets a directory and makes the rule inheritable
		/// by its children.
		/// </summary>
		public static void SetNtfsPermissionsForSystem(string filename, FileSystemRights fsRights, AccessControlType acType)
		{
			SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
			NTAccount system = (NTAccount)sid.Translate(typeof(NTAccount));
			
			var fSecurity = Directory.GetAccessControl(filename);
			fSecurity.AddAccessRule(new FileSystemAccessRule(system, fsRights, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, acType));
			Directory.SetAccessControl(filename, fSecurity);
		}

		/// <summary>
		/// Strips the registered-trademark sign, replaces each of ? : / * " &lt; &gt; | with an
		/// underscore and trims leading and trailing dots. Example: "a:b?." becomes "a_b_." and
		/// then "a_b_".
		/// </summary>
		public static string CleanDirNameForInvalidChars(string dirName)
		{
			dirName = dirName.Replace("®", "");
			return Regex.Replace(dirName, @"[?:\/*""<>|]", "_").Trim('.');
		}

		public static string DownloadToTempFile(Uri remoteUrl)
		{
			return DownloadToTempFile(remoteUrl.ToString());
		}

		/// <summary>
		/// Builds the local name from the last two URL segments. For ".../files/v2/setup.exe",
		/// fileName is "setup.exe", tempMask is "v2", and the file lands at
		/// "&lt;temp&gt;\&lt;guid&gt;_v2_setup.exe".
		/// </summary>
		public static string DownloadToTempFile(string remoteUrl)
		{
			string fileName = Path.GetFileName(remoteUrl);
			string[] parts = remoteUrl.Split('/');
			string tempMask = "";

			// With no slash in the URL, tempMask stays empty and the cleanup mask becomes
			// "_setup.exe".
			if (parts.Length > 1)
				tempMask = parts[parts.Length - 2];

			// The new GUID prefix keeps each download's path unique, so a download never
			// overwrites a file that another call may still be using.
			string localPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "_" + tempMask + "_" + fileName);

			try
			{
				Log.DebugFormat("Cleaning up old temp files ending with '{0}'", tempMask + "_" + fileName);
				// Earlier downloads of the same URL share the "v2_setup.exe" suffix and are
				// deleted first. A cleanup failure is only logged and does not stop the download.
				CleanOldTempFiles(Path.GetFileName(tempMask + "_" + fileName));
			}
			catch (Exception)
			{
				Log.Error("Error cleaning up old temp files");
			}
            
            // Download errors are not caught here and propagate to the caller, so no path is
            // returned for a failed download.
            using (var wc = new PrisaRixWebClient(null)) {
                wc.DownloadFile(remoteUrl, localPath);
            }

			Log.DebugFormat("Downloaded\n\t{0} -> \n\t{1} ({2} bytes)", remoteUrl, localPath, new FileInfo(localPath).Length);
			return localPath;
		}

		/// <summary>
		/// Deletes every file directly in the temp folder whose name ends with the mask, compared
		/// case-insensitively. An empty mask matches every file, and each failed delete is logged
		/// and skipped.
		/// </summary>
		public static void CleanOldTempFiles(string mask)
		{
			DirectoryInfo dirInfo = new DirectoryInfo(Path.GetTempPath());
			FileInfo[] files = dirInfo.GetFiles();
			foreach (FileInfo fileInfo in files)
			{
				if (fileInfo.Name.ToLower().EndsWith(mask.ToLower()))
				{
					try
					{
						fileInfo.Delete();
					}
					catch (Exception)
					{
						Log.DebugFormat("Failed to delete {0}", fileInfo.FullName);
					}
				}
			}
		}

		/// <summary>
		/// Checks run cheapest-first only partly: the signature and hash checks read the whole file
		/// before the size comparison. A missing file returns false without logging.
		/// </summary>
		public static bool FileExistsAndIsValid(SystemUpdateInfo.UpdateInfo pnpDevice)
		{
			// if yes, check for its validity
			if (File.Exists(pnpDevice.LocalPath))
			{
				Log.DebugFormat("File exists: {0}", pnpDevice.LocalPath);

				// Check for signature
				if (!IsSignedByTorritix(pnpDevice.LocalPath))
				{
					Log.Debug("File is not Torritix-Signed.");
					return false;
				}

				// Check for hash
				if (!pnpDevice.MatchesExpectedHash())
				{
					Log.ErrorFormat("Hash of {0} doesn't match the expected hash.", pnpDevice.LocalPath);
					return false;
				}

				FileInfo file = new FileInfo(pnpDevice.LocalPath);
				long fileSize = file.Length;
				long expectedSize;

				// Size arrives as a string, so a non-numeric or empty value fails validation
				// rather than throwing.
				if (!Int64.TryParse(pnpDevice.Size, out expectedSize))
				{
					Log.DebugFormat("Expected file size is invalid.");
					return false;
				}

				if (fileSize != expectedSize)
				{
					Log.DebugFormat("File is the wrong size.  Actual: {0}; Expected: {1}", fileSize, expectedSize);
					return false;
				}

				// file is valid
				return true;
			}

			return false;
		}

		/// <summary>
		/// Same checks as the overload above, but the hash is verified here from update.Hash
		/// instead of by the update object itself.
		/// </summary>
		public static bool FileExistsAndIsValid(Update update)
		{
			// for plugins, we just care if the file exists.  
			if (!File.Exists(update.LocalPath))
			{
				return false;
			}
			else if (update.Type.ToLower() == "plugin")
			{
				// A "plugin" type, in any letter case, is accepted on existence alone, skipping
				// signature, hash and size checks.
				return true;
			}
			
			// otherwise, check its validity
			Log.DebugFormat("File exists: {0}", update.LocalPath);
			
			// Check for signature
			if (!IsSignedByTorritix(update.LocalPath))
			{
				Log.Debug("File is not Torritix-Signed.");
				return false;
			}
			
			// Check for hash
			if (!MatchesExpectedHash(update.LocalPath, update.Hash))
			{
				Log.ErrorFormat("Hash of {0} doesn't match the expected hash.", update.LocalPath);
				return false;
			}

			FileInfo file = new FileInfo(update.LocalPath);
			long fileSize = file.Length;
			long expectedSize;

			if (!Int64.TryParse(update.Size, out expectedSize))
			{
				Log.DebugFormat("Expected file size is invalid.");
				return false;
			}

			if (fileSize != expectedSize)
			{
				Log.DebugFormat("File is the wrong size.  Actual: {0}; Expected: {1}", fileSize, expectedSize);
				return false;
			}

			// file is valid
			return true;
		}
		
		/// <summary>
		/// Hashes the file on disk with SHA-256 and compares it to the expected value through
		/// EncryptionUtils. A missing file returns false before any hashing.
		/// </summary>
		public static bool MatchesExpectedHash(string localPath, string hash)
		{
			Log.InfoFormat("Verifying hash of {0}...", localPath);

			if (!File.Exists(localPath))
			{
				Log.WarnFormat("File doesn't exist: {0}", localPath);
				return false;
			}

			// Hash File on disk and compare to expected Hash
			string actualHash = EncryptionUtils.Sha256(localPath);
			Log.DebugFormat("Expected Hash: {0}", hash);
			Log.DebugFormat("  Actual Hash: {0}", actualHash);
			bool matches = EncryptionUtils.CompareHashValues(hash, actualHash);
			if (matches)
				Log.InfoFormat("Hash validation successful!");
			else
				Log.InfoFormat("Hash validation failed!");
			
			return matches;
		}

		/// <summary>
		/// Returns true only when every signer certificate's subject starts with the company prefix
		/// in the literal. Any exception, including an unsigned file that makes GetSigningInfo
		/// throw, returns false.
		/// </summary>
		public static bool IsSignedByTorritix(string filePath)
		{
			Log.DebugFormat("Checking digital signature of {0}...", filePath);
			try
			{
				List<SigningHelper.SigningInfo> signingInfo = SigningHelper.GetSigningInfo(filePath);
				try
				{
					foreach (var info in signingInfo)
					{
						// The subject is lowercased with the invariant culture so the prefix match
						// does not depend on the machine's locale. One non-matching signer among
						// several is enough to reject the file.
						if (!info.Certificate.Subject.ToLower(CultureInfo.InvariantCulture).StartsWith("cn=torritix inc"))
						{
							Log.Debug("Not signed by Torritix!");
							return false;
						}
					}
				}
				catch (Exception ex)
				{
					Log.ErrorFormat("{0}", ex.Message);
					return false;
				}
				// Also reached when GetSigningInfo returns an empty list, because the loop then
				// has nothing to reject.
				Log.Debug("Cert signed by Torritix!");
				return true;
			}
			catch (Exception)
			{
				Log.Warn("Not a valid certificate");
				return false;
			}
		}

		/// <summary>
		/// Returns null instead of throwing when the file is missing or unreadable, so callers can
		/// tell "no size" apart from a zero-length file.
		/// </summary>
		public static long? SafeNullableFileSize(string fullPathToFile)
		{
			try
			{
				return new FileInfo(fullPathToFile).Length;
			}
			catch
			{
				return null;
			}
		}

        /// <summary>
        /// Gives everyone full control of the service log file; any failure, such as a missing
        /// file, is ignored.
        /// </summary>
        public static void SetPermissionsOnLogs() {
            try {
                SetNtfsPermissionsForEveryone(Logging.ServiceLogFileName,
                                              FileSystemRights.FullControl,
                                              AccessControlType.Allow);
            } catch {
                // I guess we don't care, we can move on.
            }
        }

		/// <summary>
		/// Overwrites the file and writes the text plus a newline as ASCII, so characters outside
		/// ASCII are not kept as written. Returns true only if both the write and the permission
		/// change succeed.
		/// </summary>
		public static bool WriteToLocalFile(string text, string fileName)
		{
			bool success = false;
			try
			{
				string fullFileName = Path.Combine(k.File.AppDataPath, fileName);
				using (StreamWriter sw = new StreamWriter(fullFileName, false, Encoding.ASCII))
				{
					sw.WriteLine(text);
					sw.Close();
					// Runs after Close so the ACL change applies to a fully written file.
					SetNtfsPermissionsForEveryone(fullFileName, FileSystemRights.FullControl, AccessControlType.Allow);
					success = true;
				}
			}
			catch (Exception exc)
			{
				Log.Error("Error writing file: " + fileName, exc);
			}
			return success;
		}

		/// <summary>
		/// Returns an empty string both for a missing file and on a read error, so callers cannot
		/// tell these apart from an empty file.
		/// </summary>
		public static string ReadFromLocalFile(string fileName)
		{
			string result = "";
			try
			{
				string fullFileName = Path.Combine(k.File.AppDataPath, fileName);
				if (File.Exists(fullFileName))
				{
					using (StreamReader sr = new StreamReader(fullFileName))
					{
						result = sr.ReadToEnd();
						sr.Close();
					}
				}
			}
			catch (Exception exc)
			{
				Log.Error("Error reading file: " + fileName, exc);
			}
			return result;
		}

		/// <summary>
		/// Deleting a file that does not exist is a no-op; other failures are only logged.
		/// </summary>
		public static string DeleteLocalFile(string fileName)
		{
			string result = "";
			try
			{
				string fullFileName = Path.Combine(k.File.AppDataPath, fileName);
				if (File.Exists(fullFileName))
				{					
					File.Delete(fullFileName);
				}
			}
			catch (Exception exc)
			{
				Log.Error("Error deleting file: " + fileName, exc);
			}
			return result;
		}
		
		/// <summary>
		/// Wraps WinVerifyTrust and the WTHelper functions to list the certificates that signed a
		/// file. The structs mirror native layouts field by field, so reordering or resizing any
		/// field breaks marshalling.
		/// </summary>
		public static class SigningHelper
		{
			private const string WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}";
			private const int SGNR_TYPE_TIMESTAMP = 0x00000010;
			private const int WTD_UI_NONE = 2;
			private const int WTD_CHOICE_FILE = 1;
			private const int WTD_REVOKE_NONE = 0;
			private const int WTD_REVOKE_WHOLECHAIN = 1;
			private const int WTD_STATEACTION_IGNORE = 0x00000000;
			private const int WTD_STATEACTION_VERIFY = 0x00000001;
			private const int WTD_STATEACTION_CLOSE = 0x00000002;
			private const int WTD_REVOCATION_CHECK_NONE = 0x00000010;
			private const int WTD_REVOCATION_CHECK_CHAIN = 0x00000040;
			private const int WTD_UICONTEXT_EXECUTE = 0;
			private const int WSS_VERIFY_SPECIFIC = 0x00000001;
			private const int WSS_GET_SECONDARY_SIG_COUNT = 0x00000002;

			/// <summary>
			/// Returns zero on success and a nonzero HRESULT otherwise; the callers treat any
			/// nonzero value as failure.
			/// </summary>
			[DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
			private static extern int WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWVTData);

			[DllImport("wintrust.dll")]
			private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

			[DllImport("wintrust.dll")]
			private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, int idxSigner, bool fCounterSigner, int idxCounterSigner);

			[DllImport("wintrust.dll")]
			private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, int idxCert);

			[StructLayout(LayoutKind.Sequential)]
			private struct WINTRUST_FILE_INFO
			{
				internal int cbStruct;
				internal IntPtr pcwszFilePath;
				internal IntPtr hFile;
				internal IntPtr pgKnownSubject;
			}

			[StructLayout(LayoutKind.Sequential)]
			private struct WINTRUST_SIGNATURE_SETTINGS
			{
				internal int cbStruct;
				internal int dwIndex;
				internal int dwFlags;
				internal int cSecondarySigs;
				internal int dwVerifiedSigIndex;
				internal IntPtr pCryptoPolicy;
			}

			[StructLayout(LayoutKind.Sequential)]
			private struct WINTRUST_DATA
			{
				internal int cbStruct;
				internal IntPtr pPolicyCallbackData;
				internal IntPtr pSIPClientData;
				internal int dwUIChoice;
				internal int fdwRevocationChecks;
				internal int dwUnionChoice;
				internal IntPtr pFile;
				internal int dwStateAction;
				internal IntPtr hWVTStateData;
				internal IntPtr pwszURLReference;
				internal int dwProvFlags;
				internal int dwUIContext;
				internal IntPtr pSignatureSettings;
			}

			[StructLayout(LayoutKind.Sequential)]
			private struct CRYPT_PROVIDER_DATA
			{
				internal int cbStruct;
				internal IntPtr pWintrustData;
				internal bool fOpenedFile;
				internal IntPtr hWndParent;
				internal IntPtr pgActionID;
				internal IntPtr hProv;
				internal int dwError;
				internal int dwRegSecuritySettings;
				internal int dwRegPolicySettings;
				internal IntPtr psPfns;
				internal int cdwTrustStepErrors;
				internal IntPtr padwTrustStepErrors;
				internal int chStores;
				internal IntPtr pahStores;
				internal int dwEncoding;
				internal IntPtr hMsg;
				internal int csSigners;
				internal IntPtr pasSigners;
				internal int csProvPrivData;
				internal IntPtr pasProvPrivData;
				internal int dwSubjectChoice;
				internal IntPtr pPDSip;
				internal IntPtr pszUsageOID;
				internal bool fRecallWithState;
				internal System.Runtime.InteropServices.ComTypes.FILETIME sftSystemTime;
				internal IntPtr pszCTLSignerUsageOID;
				internal int dwProvFlags;
				internal int dwFinalError;
				internal IntPtr pRequestUsage;
				internal int dwTrustPubSettings;
				internal int dwUIStateFlags;
			}

			[StructLayout(LayoutKind.Sequential)]
			private struct CRYPT_PROVIDER_SGNR
			{
				internal int cbStruct;
				internal System.Runtime.InteropServices.ComTypes.FILETIME sftVerifyAsOf;
				internal int csCertChain;
				internal IntPtr pasCertChain;
				internal int dwSignerType;
				internal IntPtr psSigner;
				internal int dwError;
				internal int csCounterSigners;
				internal IntPtr pasCounterSigners;
				internal IntPtr pChainContext;
			}

			[StructLayout(LayoutKind.Sequential)]
			private struct CRYPT_PROVIDER_CERT
			{
				internal int cbStruct;
				internal IntPtr pCert;
				internal bool fCommercial;
				internal bool fTrustedRoot;
				internal bool fSelfSigned;
				internal bool fTestCert;
				internal int dwRevokedReason;
				internal int dwConfidence;
				internal int dwError;
				internal IntPtr pTrustListContext;
				internal bool fTrustListSignerCert;
				internal IntPtr pCtlContext;
				internal int dwCtlError;
				internal bool fIsCyclic;
				internal IntPtr pChainElement;
			}

			[StructLayout(LayoutKind.Sequential)]
			private struct CMSG_SIGNER_INFO
			{
				internal int dwVersion;
				internal CRYPT_INTEGER_BLOB Issuer;
				internal CRYPT_INTEGER_BLOB SerialNumber;
				internal CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
				internal CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
				internal CRYPT_INTEGER_BLOB EncryptedHash;
				internal CRYPT_ATTRIBUTES AuthAttrs;
				internal CRYPT_ATTRIBUTES UnauthAttrs;
			}

			[StructLayout(LayoutKind.Sequential)]
			private struct CRYPT_INTEGER_BLOB
			{
				internal int cbData;
				internal IntPtr pbData;
			}

			[StructLayout(LayoutKind.Sequential)]
			private struct CRYPT_ATTRIBUTES
			{
				internal int cAttr;
				internal IntPtr rgAttr;
			}

			[StructLayout(LayoutKind.Sequential)]
			private struct CRYPT_ALGORITHM_IDENTIFIER
			{
				internal IntPtr pszObjId;
				internal CRYPT_INTEGER_BLOB Parameters;
			} 

			/// <summary>
			/// One entry per signer: the signer's certificate, its hash algorithm's friendly name,
			/// and a timestamp that stays at DateTime's default when none is set.
			/// </summary>
			public struct SigningInfo
			{
				public X509Certificate2 Certificate;
				public DateTime TimeStamp;
				public string HashAlgorithm;
			}

			/// <summary>
			/// First verifies the file once to learn how many secondary signatures it has, then
			/// verifies each signature index with kept state, reads its signers, and closes that
			/// state. It throws when verification fails, and every unmanaged buffer is freed at the
			/// end.
			/// </summary>
			public static List<SigningInfo> GetSigningInfo(string fileName)
			{
				List<SigningInfo> result = new List<SigningInfo>();

				IntPtr pathPtr = IntPtr.Zero;
				IntPtr fileInfoPtr = IntPtr.Zero;
				IntPtr settingsPtr = IntPtr.Zero;
				IntPtr guidPtr = IntPtr.Zero;
				IntPtr wvtPtr = IntPtr.Zero;

				try
				{
					// The path, file info, settings, GUID and WINTRUST_DATA all live in unmanaged
					// memory because WinVerifyTrust takes pointers to them.
					pathPtr = Marshal.StringToHGlobalAuto(fileName);

					WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO() {
						cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
						pcwszFilePath = pathPtr,
						hFile = IntPtr.Zero,
						pgKnownSubject = IntPtr.Zero
					};

					fileInfoPtr = Marshal.AllocHGlobal(fileInfo.cbStruct);
					Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

					WINTRUST_DATA wvt = new WINTRUST_DATA() {
						cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)),
						pPolicyCallbackData = IntPtr.Zero,
						pSIPClientData = IntPtr.Zero,
						dwUIChoice = WTD_UI_NONE,
						fdwRevocationChecks = WTD_REVOKE_NONE,
						dwUnionChoice = WTD_CHOICE_FILE,
						pFile = fileInfoPtr,
						dwStateAction = WTD_STATEACTION_IGNORE,
						hWVTStateData = IntPtr.Zero,
						pwszURLReference = IntPtr.Zero,
						dwProvFlags = SGNR_TYPE_TIMESTAMP,
						dwUIContext = WTD_UICONTEXT_EXECUTE,
						pSignatureSettings = IntPtr.Zero
					};

					// WINTRUST_SIGNATURE_SETTINGS available since OS version 6.2+
					WINTRUST_SIGNATURE_SETTINGS settings = new WINTRUST_SIGNATURE_SETTINGS();
					// Settings are only allocated on newer OS versions; otherwise settingsPtr
					// stays zero and cSecondarySigs stays 0, so only one pass is run.
					if (Environment.OSVersion.Version > new Version(6, 2, 0, 0))
					{
						settings = new WINTRUST_SIGNATURE_SETTINGS() {
							cbStruct = Marshal.SizeOf(typeof(WINTRUST_SIGNATURE_SETTINGS)),
							dwIndex = 0,
							dwFlags = WSS_GET_SECONDARY_SIG_COUNT,
							cSecondarySigs = 0,
							dwVerifiedSigIndex = 0,
							pCryptoPolicy = IntPtr.Zero
						};

						settingsPtr = Marshal.AllocHGlobal(settings.cbStruct);
					}

					if (settingsPtr != IntPtr.Zero)
					{
						Marshal.StructureToPtr(settings, settingsPtr, false);
						wvt.pSignatureSettings = settingsPtr;
					}

					// WinVerifyTrust takes the action GUID by pointer, so its bytes are copied
					// into unmanaged memory.
					var guidAction = (new Guid(WINTRUST_ACTION_GENERIC_VERIFY_V2)).ToByteArray();
					guidPtr = Marshal.AllocHGlobal(guidAction.Length);
					Marshal.Copy(guidAction, 0, guidPtr, guidAction.Length);

					wvtPtr = Marshal.AllocHGlobal(wvt.cbStruct);
					Marshal.StructureToPtr(wvt, wvtPtr, false);

					IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
					// This first call keeps no state and, with WSS_GET_SECONDARY_SIG_COUNT, fills
					// in the secondary signature count in the settings buffer.
					int hrLevel1 = WinVerifyTrust(INVALID_HANDLE_VALUE, guidPtr, wvtPtr);
					
					if (hrLevel1 != 0)
						throw new Exception(String.Format("WinVerifyTrust returned 0x{0:x8}", hrLevel1));

					// Reads the settings back, because the native call wrote cSecondarySigs into
					// the unmanaged buffer and not into the managed copy.
					if (settingsPtr != IntPtr.Zero)
						settings = (WINTRUST_SIGNATURE_SETTINGS)Marshal.PtrToStructure(settingsPtr, typeof(WINTRUST_SIGNATURE_SETTINGS));

					// One primary plus the secondary signatures. Example: a file with a primary
					// and one secondary signature gives cSecondarySigs = 1, so the loop runs for
					// indexes 0 and 1.
					int verifyAmount = settings.cSecondarySigs + 1;
					for (int i = 0; i < verifyAmount; i++)
					{
						// WSS_VERIFY_SPECIFIC with dwIndex selects which signature this pass
						// verifies.
						if (settingsPtr != IntPtr.Zero)
						{
							settings.dwIndex = i;
							settings.dwFlags = WSS_VERIFY_SPECIFIC;
							Marshal.StructureToPtr(settings, settingsPtr, false);
						}
						// Verifying with state keeps provider data alive for the WTHelper calls;
						// hWVTStateData is reset so each pass starts fresh.
						wvt.dwStateAction = WTD_STATEACTION_VERIFY;
						wvt.hWVTStateData = IntPtr.Zero;
						Marshal.StructureToPtr(wvt, wvtPtr, false);

						hrLevel1 = WinVerifyTrust(INVALID_HANDLE_VALUE, guidPtr, wvtPtr);

						try
						{
							if (hrLevel1 != 0)
								throw new Exception(String.Format("WinVerifyTrust returned 0x{0:x8} for signature index {1}", hrLevel1, i));

							// Re-reads the struct to get the state handle the native call stored,
							// which WTHelperProvDataFromStateData and the later close both need.
							wvt = (WINTRUST_DATA)Marshal.PtrToStructure(wvtPtr, typeof(WINTRUST_DATA));
							IntPtr ptrProvData = WTHelperProvDataFromStateData(wvt.hWVTStateData);

							CRYPT_PROVIDER_DATA psProvData = (CRYPT_PROVIDER_DATA)Marshal.PtrToStructure(ptrProvData, typeof(CRYPT_PROVIDER_DATA));

							for (int signerIndex = 0; signerIndex < psProvData.csSigners; signerIndex++)
							{
								SigningInfo si = new SigningInfo {
									HashAlgorithm = null,
									TimeStamp = new DateTime(),
									Certificate = null,
								};

								// Takes each primary signer without counter-signers, then its
								// CMSG_SIGNER_INFO to reach the hash algorithm OID.
								IntPtr ptrSigner = WTHelperGetProvSignerFromChain(ptrProvData, signerIndex, false, 0);
								var psProvSigner = (CRYPT_PROVIDER_SGNR)Marshal.PtrToStructure(ptrSigner, typeof(CRYPT_PROVIDER_SGNR));
								var psSigner = (CMSG_SIGNER_INFO)Marshal.PtrToStructure(psProvSigner.psSigner, typeof(CMSG_SIGNER_INFO));

								// The OID string is ANSI in native memory and is turned into a
								// friendly name such as "sha256".
								if (psSigner.HashAlgorithm.pszObjId != IntPtr.Zero)
								{
									var oidValue = Marshal.PtrToStringAnsi(psSigner.HashAlgorithm.pszObjId);
									if (oidValue != null)
										si.HashAlgorithm = Oid.FromOidValue(oidValue, OidGroup.All).FriendlyName;
								}

								if (psProvSigner.sftVerifyAsOf.dwHighDateTime != psProvData.sftSystemTime.dwHighDateTime &&
									psProvSigner.sftVerifyAsOf.dwLowDateTime != psProvData.sftSystemTime.dwLowDateTime)
								{
									// Joins the two 32-bit halves into a 64-bit file time. The low
									// half is cast to uint so a negative int is not sign-extended:
									// high 1 and low -1 give (1 << 32) | 0xFFFFFFFF = 8589934591.
									si.TimeStamp = DateTime.FromFileTime(((long)psProvSigner.sftVerifyAsOf.dwHighDateTime << 32) | (uint)psProvSigner.sftVerifyAsOf.dwLowDateTime);
								}

								// Index 0 of the signer's chain is the signing certificate itself.
								IntPtr ptrCert = WTHelperGetProvCertFromChain(ptrSigner, 0);
								var psProvCert = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(ptrCert, typeof(CRYPT_PROVIDER_CERT));

								if (psProvCert.cbStruct > 0)
								{
									// CERT_CONTEXT { dwCertEncodingType; pbCertEncoded; cbCertEncoded; ... }
									var certEncoded = new byte[Marshal.ReadInt32(psProvCert.pCert, 2 * IntPtr.Size)];
									// Reads pbCertEncoded at offset IntPtr.Size and cbCertEncoded
									// at 2 * IntPtr.Size of CERT_CONTEXT. On a 64-bit process
									// these are offsets 8 and 16, and the copied bytes build the
									// X509Certificate2.
									Marshal.Copy(Marshal.ReadIntPtr(psProvCert.pCert, IntPtr.Size), certEncoded, 0, certEncoded.Length);
									si.Certificate = new X509Certificate2(certEncoded);
									result.Add(si);
								}
							}
						}
						finally
						{
							// Closing releases the state that the verify call opened. It runs even
							// when the verify or parsing throws, so state is not held across loop
							// passes.
							wvt.dwStateAction = WTD_STATEACTION_CLOSE;
							Marshal.StructureToPtr(wvt, wvtPtr, false);
							WinVerifyTrust(INVALID_HANDLE_VALUE, guidPtr, wvtPtr);
						}
					}
				}
				finally
				{
					// Frees each buffer that was allocated, in any order, since none of them is
					// used after WinVerifyTrust has closed its state.
					if (wvtPtr != IntPtr.Zero) Marshal.FreeHGlobal(wvtPtr);
					if (guidPtr != IntPtr.Zero) Marshal.FreeHGlobal(guidPtr);
					if (settingsPtr != IntPtr.Zero) Marshal.FreeHGlobal(settingsPtr);
					if (fileInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr);
					if (pathPtr != IntPtr.Zero) Marshal.FreeHGlobal(pathPtr);
				}

				return result;
			}
		}
	}
}

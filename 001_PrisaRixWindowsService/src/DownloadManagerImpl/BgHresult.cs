/*
 * Groups named 32-bit HRESULT codes as unsigned constants, so hex literals with the top bit set,
 * such as 0x80200001, fit without an unchecked cast. The values fall into three ranges: general
 * transfer codes in the 0x8020xxxx block, HTTP status codes in the 0x8019xxxx block, and message
 * codes from 0x80194000 upward. Nothing here runs; callers compare a code they received against
 * these names.
 */
using System;

namespace PrisaRix.WindowsService.DownloadManagerImpl
{
    /// <summary>
    /// Every member is a const, so each use is compiled into the calling code as a literal, and
    /// changing a value here means rebuilding the code that compares against it. To match
    /// Exception.HResult, which is a signed int, cast with unchecked((int)...); for example,
    /// 0x80200001 read as an int is -2145386495.
    /// </summary>
    public class BgHresult
    {
        /// <summary>
        /// In HRESULT layout the bit 0x80000000 marks failure and bits 16 to 26 hold the facility,
        /// here 0x020. The low 16 bits count up by one from 0x0001 to 0x0040 across this block, and
        /// the success codes below share that numbering.
        /// </summary>
        public const UInt32 BgENotFound = 0x80200001;
        public const UInt32 BgEInvalidState = 0x80200002;
        public const UInt32 BgEEmpty = 0x80200003;
        public const UInt32 BgEFileNotAvailable = 0x80200004;
        public const UInt32 BgEProtocolNotAvailable = 0x80200005;
        /// <summary>
        /// Codes with the BgS prefix lack the 0x80000000 failure bit. So 0x200006 is sequence
        /// number 6 in facility 0x020 but counts as success, and a test such as (code &amp;
        /// 0x80000000) != 0 treats it as a non-error.
        /// </summary>
        public const UInt32 BgSErrorContextNone = 0x200006;
        public const UInt32 BgEErrorContextUnknown = 0x80200007;
        public const UInt32 BgEErrorContextGeneralQueueManager = 0x80200008;
        public const UInt32 BgEErrorContextLocalFile = 0x80200009;
        public const UInt32 BgEErrorContextRemoteFile = 0x8020000A;
        public const UInt32 BgEErrorContextGeneralTransport = 0x8020000B;
        public const UInt32 BgEErrorContextQueueManagerNotification = 0x8020000C;
        public const UInt32 BgEDestinationLocked = 0x8020000D;
        public const UInt32 BgEVolumeChanged = 0x8020000E;
        public const UInt32 BgEErrorInformationUnavailable = 0x8020000F;
        public const UInt32 BgENetworkDisconnected = 0x80200010;
        public const UInt32 BgEMissingFileSize = 0x80200011;
        public const UInt32 BgEInsufficientHttpSupport = 0x80200012;
        public const UInt32 BgEInsufficientRangeSupport = 0x80200013;
        public const UInt32 BgERemoteNotSupported = 0x80200014;
        public const UInt32 BgENewOwnerDiffMapping = 0x80200015;
        public const UInt32 BgENewOwnerNoFileAccess = 0x80200016;
        /// <summary>
        /// Another success code placed in the same sequence: 0x17 lies between the failure codes
        /// 0x16 and 0x18.
        /// </summary>
        public const UInt32 BgSPartialComplete = 0x200017;
        public const UInt32 BgEProxyListTooLarge = 0x80200018;
        public const UInt32 BgEProxyBypassListTooLarge = 0x80200019;
        public const UInt32 BgSUnableToDeleteFiles = 0x20001A;
        public const UInt32 BgEInvalidServerResponse = 0x8020001B;
        public const UInt32 BgETooManyFiles = 0x8020001C;
        public const UInt32 BgELocalFileChanged = 0x8020001D;
        public const UInt32 BgEErrorContextRemoteApplication = 0x8020001E;
        public const UInt32 BgESessionNotFound = 0x8020001F;
        public const UInt32 BgETooLarge = 0x80200020;
        public const UInt32 BgEStringTooLong = 0x80200021;
        public const UInt32 BgEClientServerProtocolMismatch = 0x80200022;
        public const UInt32 BgEServerExecuteEnable = 0x80200023;
        public const UInt32 BgENoProgress = 0x80200024;
        public const UInt32 BgEUsernameTooLarge = 0x80200025;
        public const UInt32 BgEPasswordTooLarge = 0x80200026;
        public const UInt32 BgEInvalidAuthTarget = 0x80200027;
        public const UInt32 BgEInvalidAuthScheme = 0x80200028;
        public const UInt32 BgEFileNotFound = 0x80200029;
        public const UInt32 BgSProxyChanged = 0x20002A;
        public const UInt32 BgEInvalidRange = 0x8020002B;
        public const UInt32 BgEOverlappingRanges = 0x8020002C;
        public const UInt32 BgEConnectFailure = 0x8020002D;
        public const UInt32 BgEConnectionClosed = 0x8020002E;
        public const UInt32 BgEKeepAliveFailure = 0x8020002F;
        public const UInt32 BgEMessageLengthLimitExceeded = 0x80200030;
        public const UInt32 BgENameResolutionFailure = 0x80200031;
        public const UInt32 BgEPending = 0x80200032;
        public const UInt32 BgEPipelineFailure = 0x80200033;
        public const UInt32 BgEProtocolError = 0x80200034;
        public const UInt32 BgEProxyNameResolutionFailure = 0x80200035;
        public const UInt32 BgEReceiveFailure = 0x80200036;
        public const UInt32 BgERequestCanceled = 0x80200037;
        public const UInt32 BgESecureChannelFailure = 0x80200038;
        public const UInt32 BgESendFailure = 0x80200039;
        public const UInt32 BgEServerProtocolViolation = 0x8020003A;
        public const UInt32 BgETimeout = 0x8020003B;
        public const UInt32 BgETrustFailure = 0x8020003C;
        public const UInt32 BgEUnknownError = 0x8020003D;
        public const UInt32 BgEBlockedByPolicy = 0x8020003E;
        public const UInt32 BgEInvalidProxyInfo = 0x8020003F;
        public const UInt32 BgEInvalidCredentials = 0x80200040;
        /// <summary>
        /// HTTP codes use facility 0x019, and their low 16 bits are the status number itself. For
        /// example, 0x80190194 has the low word 0x0194, which is 404 and matches BgEHttpError404,
        /// so code &amp; 0xFFFF gives back the status.
        /// </summary>
        public const UInt32 BgEHttpError100 = 0x80190064;
        public const UInt32 BgEHttpError101 = 0x80190065;
        public const UInt32 BgEHttpError200 = 0x801900C8;
        public const UInt32 BgEHttpError201 = 0x801900C9;
        public const UInt32 BgEHttpError202 = 0x801900CA;
        public const UInt32 BgEHttpError203 = 0x801900CB;
        public const UInt32 BgEHttpError204 = 0x801900CC;
        public const UInt32 BgEHttpError205 = 0x801900CD;
        public const UInt32 BgEHttpError206 = 0x801900CE;
        public const UInt32 BgEHttpError300 = 0x8019012C;
        public const UInt32 BgEHttpError301 = 0x8019012D;
        public const UInt32 BgEHttpError302 = 0x8019012E;
        public const UInt32 BgEHttpError303 = 0x8019012F;
        public const UInt32 BgEHttpError304 = 0x80190130;
        public const UInt32 BgEHttpError305 = 0x80190131;
        public const UInt32 BgEHttpError307 = 0x80190133;
        public const UInt32 BgEHttpError400 = 0x80190190;
        public const UInt32 BgEHttpError401 = 0x80190191;
        public const UInt32 BgEHttpError402 = 0x80190192;
        public const UInt32 BgEHttpError403 = 0x80190193;
        public const UInt32 BgEHttpError404 = 0x80190194;
        public const UInt32 BgEHttpError405 = 0x80190195;
        public const UInt32 BgEHttpError406 = 0x80190196;
        public const UInt32 BgEHttpError407 = 0x80190197;
        public const UInt32 BgEHttpError408 = 0x80190198;
        public const UInt32 BgEHttpError409 = 0x80190199;
        public const UInt32 BgEHttpError410 = 0x8019019A;
        public const UInt32 BgEHttpError411 = 0x8019019B;
        public const UInt32 BgEHttpError412 = 0x8019019C;
        public const UInt32 BgEHttpError413 = 0x8019019D;
        public const UInt32 BgEHttpError414 = 0x8019019E;
        public const UInt32 BgEHttpError415 = 0x8019019F;
        public const UInt32 BgEHttpError416 = 0x801901A0;
        public const UInt32 BgEHttpError417 = 0x801901A1;
        public const UInt32 BgEHttpError449 = 0x801901C1;
        /// <summary>
        /// The server-error group follows the same rule: 0x801901F4 &amp; 0xFFFF = 0x01F4 = 500.
        /// </summary>
        public const UInt32 BgEHttpError500 = 0x801901F4;
        public const UInt32 BgEHttpError501 = 0x801901F5;
        public const UInt32 BgEHttpError502 = 0x801901F6;
        public const UInt32 BgEHttpError503 = 0x801901F7;
        public const UInt32 BgEHttpError504 = 0x801901F8;
        public const UInt32 BgEHttpError505 = 0x801901F9;
        /// <summary>
        /// These share facility 0x019 with the HTTP codes but start at the low word 0x4000 (16384).
        /// That is far above the highest status listed (505 = 0x01F9), so masking with 0xFFFF keeps
        /// the two groups apart.
        /// </summary>
        public const UInt32 BitsMcJobCancelled = 0x80194000;
        public const UInt32 BitsMcFileDeletionFailed = 0x80194001;
        public const UInt32 BitsMcFileDeletionFailedMore = 0x80194002;
        public const UInt32 BitsMcJobPropertyChange = 0x80194003;
        public const UInt32 BitsMcJobTakeOwnership = 0x80194004;
        public const UInt32 BitsMcJobScavenged = 0x80194005;
        public const UInt32 BitsMcJobNotificationFailure = 0x80194006;
        public const UInt32 BitsMcStateFileCorrupt = 0x80194007;
        public const UInt32 BitsMcFailedToStart = 0x80194008;
        public const UInt32 BitsMcFatalIgdError = 0x80194009;
        public const UInt32 BitsMcPeercachingPort = 0x8019400A;
        public const UInt32 BitsMcWsdPort = 0x8019400B;
    }
}

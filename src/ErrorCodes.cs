/*
 * Defines fixed error code strings, one per failure case, grouped by area in the digits after the
 * leading zeros: 01 libraries, 02 autostart, 03 network and file access, 04 updates, 05 game
 * start, 06 self update and 07 drivers.
 */
namespace ObreRia
{
    internal static class ErrorCodes
    {
        public const string LibsFolderNotFound = "0x000100";
        public const string LibsNoInstallers = "0x000101";

        public const string AutostartRegistryKeyOpenFailed = "0x000200";
        public const string AutostartExePathNotResolved = "0x000201";

        public const string NetworkUnavailable = "0x000300";
        public const string NetworkRequestFailed = "0x000301";
        public const string NetworkTimeout = "0x000302";

        /// <summary>
        /// Data and file errors share the 03 block with the network codes, but start at 50 and 60
        /// to stay clear of them.
        /// </summary>
        public const string JsonParseFailed = "0x000350";
        public const string FileIoFailed = "0x000360";
        public const string AccessDenied = "0x000361";

        public const string ManifestDownloadFailed = "0x000400";
        public const string ClientCheckFailed = "0x000401";
        public const string ClientDownloadFailed = "0x000402";
        public const string FullClientInstallFailed = "0x000403";

        public const string GameStartFailed = "0x000500";

        public const string SelfUpdateRunnerFailed = "0x000600";

        public const string DriversInstallFailed = "0x000700";

        /// <summary>
        /// Catch-all code kept apart from every area block, so it cannot collide with an area's
        /// range.
        /// </summary>
        public const string Unknown = "0xFFFFFF";
    }
}

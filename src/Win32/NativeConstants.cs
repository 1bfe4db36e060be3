/*
 * Win32 error codes and sizes the agent's native calls compare against.
 */
namespace WindowsAgent.Win32
{
    public static class NativeConstants
    {
        public const int ERROR_SUCCESS = 0;

        public static class Errors
        {
            public const int ERROR_SUCCESS = 0;
        }

        public static class Network
        {
            /// <summary>
            /// 122 and 232 are the size-too-small and empty-table results of GetIpNetTable; 259
            /// ends a WNetEnumResource enumeration.
            /// </summary>
            public const int ERROR_SUCCESS = 0;
            public const int ERROR_INSUFFICIENT_BUFFER = 122;
            public const int ERROR_NO_DATA = 232;
            public const int ERROR_NO_MORE_ITEMS = 259;
            /// <summary>
            /// Matches the six mac fields of MIB_IPNETROW.
            /// </summary>
            public const int MACAddressLengthInBytes = 6;
        }
    }
}

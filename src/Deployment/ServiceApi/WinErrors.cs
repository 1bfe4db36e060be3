/*
 * Win32 error codes the service calls check for.
 */
namespace WindowsAgent.Deployment.ServiceApi
{
    public static class WinErrors
    {
        public const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;
    }
}

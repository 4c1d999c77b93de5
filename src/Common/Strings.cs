/*
 * Shared names: the product, the two driver services, the frontend's quit route, and the per-VM
 * service name.
 */
namespace BrilaLix.hyperDroid.Common
{
    public static class Strings
    {
        public const string ProductDisplayName = "BrilaLix";
        public const string BstHypervisorDrvName = "BstHdDrv";
        public const string BstHDPlusDrvName = "BstkDrv";
        public const string QuitFrontend = "QuitFrontend";

        public static string GetHDPlusAndroidServiceName(string vmId)
        {
            // Example: "Android" gives "BstHdPlusAndroidSvc" and "Android_1" gives
            // "BstHdPlusAndroid_1Svc".
            return string.Format("BstHdPlus{0}Svc", vmId);
        }
    }
}

// Stand-in for the licence files the host keeps: no licence is ever found here.
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static string driverVersion(Assembly assembly)
        {
            return string.Empty;
        }

        public static bool isDevelopment()
        {
            return false;
        }
    }
}

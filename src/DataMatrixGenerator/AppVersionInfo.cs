using System.Reflection;

namespace DataMatrixGenerator
{
    internal static class AppVersionInfo
    {
        /// <summary>
        /// The file version of the running client, the number the installer reads from the exe.
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                return typeof(AppVersionInfo).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
            }
        }
    }
}

using System.Reflection;

namespace VeltaBex.BLL
{
    public static class VersionManager
    {
        /// <summary>
        /// The version of the running program.
        /// </summary>
        public static string GetCurrentVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }
    }
}

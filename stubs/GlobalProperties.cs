// Stand-in for the phone system's helper library (namespace GenericUtilsNet): where the phone
// system is installed.
using System.IO;

namespace GenericUtilsNet
{
    public static class GlobalProperties
    {
        /// <summary>
        /// Here, the folder that holds this assembly; the settings file lies under its Bin folder.
        /// </summary>
        public static string AppPath => Path.GetDirectoryName(typeof(GlobalProperties).Assembly.Location);
    }
}

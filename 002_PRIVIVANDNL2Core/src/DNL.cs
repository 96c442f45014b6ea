using System.Reflection;

namespace PRIVIVAN.DNL2.Core
{
    /// <summary>
    /// Start-up of the device library (PRIVIVAN.DNL2.Core) for the program.
    /// </summary>
    public static class DNL
    {
        /// <summary>
        /// Loads the library and logs its version to the library log.
        /// </summary>
        public static void InitalizeLibrary()
        {
            Assembly library = typeof(Log).Assembly;
            Log.GetLibLog().Debug("DNL2 library " + library.GetName().Version + " loaded from " + library.Location);
        }
    }
}

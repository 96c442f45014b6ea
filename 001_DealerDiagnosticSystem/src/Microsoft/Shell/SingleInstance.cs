using System;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell {

  /// <summary>
  /// Lets only one copy of the application run: the first copy owns a named mutex for as long as
  /// it runs; a later copy finds it held and is told to quit.
  /// </summary>
  public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp {

    private static Mutex singleInstanceMutex;

    /// <summary>
    /// True when this is the first copy (it then holds the mutex until Cleanup).
    /// </summary>
    public static bool InitializeAsFirstInstance(string uniqueName) {
      bool firstInstance;
      singleInstanceMutex = new Mutex(true, "Local\\" + uniqueName + Environment.UserName, out firstInstance);
      if (!firstInstance) {
        singleInstanceMutex.Dispose();
        singleInstanceMutex = null;
      }
      return firstInstance;
    }

    /// <summary>
    /// Releases the mutex held by the first copy.
    /// </summary>
    public static void Cleanup() {
      if (singleInstanceMutex != null) {
        singleInstanceMutex.ReleaseMutex();
        singleInstanceMutex.Dispose();
        singleInstanceMutex = null;
      }
    }
  }
}

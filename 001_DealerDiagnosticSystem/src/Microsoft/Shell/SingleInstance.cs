using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;

namespace Microsoft.Shell {

  /// <summary>
  /// Lets only one copy of the application run: the first copy owns a named mutex for as long as
  /// it runs and listens on a named pipe; a later copy finds the mutex held, hands its command line
  /// to the first copy (ISingleInstanceApp.SignalExternalCommandLineArgs) and is told to quit.
  /// </summary>
  public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp {

    private static Mutex singleInstanceMutex;

    /// <summary>
    /// True when this is the first copy (it then holds the mutex until Cleanup).
    /// </summary>
    public static bool InitializeAsFirstInstance(string uniqueName) {
      string applicationIdentifier = uniqueName + Environment.UserName;
      bool firstInstance;
      singleInstanceMutex = new Mutex(true, "Local\\" + applicationIdentifier, out firstInstance);
      if (firstInstance) {
        Thread listener = new Thread(() => ListenForArguments(applicationIdentifier)) { IsBackground = true, Name = "SingleInstance" };
        listener.Start();
      } else {
        singleInstanceMutex.Dispose();
        singleInstanceMutex = null;
        SignalFirstInstance(applicationIdentifier, Environment.GetCommandLineArgs());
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

    private static void ListenForArguments(string pipeName) {
      while (true) {
        List<string> args = new List<string>();
        using (NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.In)) {
          server.WaitForConnection();
          using (StreamReader reader = new StreamReader(server)) {
            string line;
            while ((line = reader.ReadLine()) != null)
              args.Add(line);
          }
        }
        Application application = Application.Current;
        if (application != null)
          application.Dispatcher.BeginInvoke(new Action(() => ((ISingleInstanceApp)application).SignalExternalCommandLineArgs(args)));
      }
    }

    private static void SignalFirstInstance(string pipeName, string[] args) {
      try {
        using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out)) {
          client.Connect(1000);
          using (StreamWriter writer = new StreamWriter(client)) {
            foreach (string arg in args)
              writer.WriteLine(arg);
          }
        }
      } catch (Exception) {
        // The first copy is closing or not listening yet: the arguments are dropped.
      }
    }
  }
}

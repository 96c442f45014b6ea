/*
 * Contract through which an app is handed external command-line arguments and answers with a bool.
 */
using System.Collections.Generic;

namespace Microsoft.Shell {
  
  public interface ISingleInstanceApp  {
    
    
    bool SignalExternalCommandLineArgs(IList<string> args);

  }

}

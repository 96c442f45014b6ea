using System;

namespace DealerDiagnosticSystem
{

    /// <summary>
    /// Notification delegate type for flash error notifications
    /// </summary>
    /// <param name="ex">If a system exception occured, contains the exception - otherwise null</param>
    /// <param name="addMessage">Text containing additional context-specific information</param>
    public delegate void ErrorHandler(Exception ex, string addMessage);

    /// <summary>
    /// Notification delegate type for error messages
    /// </summary>
    /// <param name="errmsg">Text describing the error</param>
    /// <param name="e">If a system exception occured, contains the exception - otherwise null</param>
    public delegate void OnErrorDel(string errmsg, Exception e);

    /// <summary>
    /// Notification delegate type for Flash completion
    /// </summary>
    /// <param name="complete">True if flash completed successfully, otherwise false</param>
    /// <param name="errorstring">Error string, if flash did not complete successfully</param>
    public delegate void OnResultDel(bool complete, string errorstring);

    /// <summary>
    /// Notification delegate type for Flash progress
    /// </summary>
    /// <param name="state">Current state of flash operation</param>
    /// <param name="stateProgress">A number indicating the progress of the current state</param>
    /// <param name="overallProgress">A number indicating the overall progress of the flash operation</param>
    public delegate void ProgressHandler(flashState state, float stateProgress, float overallProgress);
}

using System;
using System.Threading;


namespace NVCleanstall
{
    /// <summary>
    /// Delegate used for passing UI info to an installer object for progress updates.
    /// </summary>
    public delegate void ProgressFunction(string title, double percentComplete, CancellationTokenSource canCancel);

}

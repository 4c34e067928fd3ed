/*
 * Abstract base for a source of driver files; it keeps the source string given to its constructor,
 * and subclasses list the driver's files and copy one to a destination asynchronously.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace NVCleanstall
{
    public abstract class FileSourceBase : IDisposable
    {
        public string source;

        public FileSourceBase(string _source)
        {
            source = _source;
        }

        // Others must implement this abstract class
        public abstract DriverFiles ListFiles();
        public abstract Task CopyFileAsync(string filename, string dest, string title, CancellationToken cancel, Func<string, long, bool> progress);
        public abstract void Dispose();
    }
}

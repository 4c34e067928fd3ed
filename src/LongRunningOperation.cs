using System;

namespace NVCleanstall
{
    ///<summary>
    ///Shows the loading indicator from construction until Dispose.
    ///</summary>
    public class LongRunningOperation : IDisposable
    {
        private readonly ViewModel vm;

        public LongRunningOperation(ViewModel _vm)
        {
            vm = _vm;
            vm.StartLongRunningOperation();
        }

        public void Dispose()
        {
            vm.EndLongRunningOperation();
        }
    }
}

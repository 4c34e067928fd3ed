using System;
using System.Windows;

namespace NVCleanstall
{
    ///<summary>
    ///Interaction logic for prepare.xaml
    ///</summary>
    public partial class Prepare : PageBase
    {
        public Prepare() : base()
        {
            InitializeComponent();

            vm.PageTitle = "Preparing";
            vm.PrevButtonVisible = false;
            vm.NextButtonVisible = false;

            // Run install flow in another thread so it won't block the GUI
            new System.Threading.Tasks.Task(() => {
                try {
                    // While visible, CanCloseWindow blocks closing the window; the flag is cleared
                    // on abort or failure.
                    vm.IsCancelButtonVisible = true;
                    vm.StartInstallation();
                    vm.Navigate(ViewModel.State.Install);
                }
                catch (OperationCanceledException) {
                    vm.IsCancelButtonVisible = false;
                    vm.PageTitle = "中止";
                    vm.InstallationProgressTitle = "中止";
                    // Progress is set full so the bar does not look stalled on abort.
                    vm.InstallationProgress = 100;
                }
                catch (Exception e) {
                    vm.IsCancelButtonVisible = false;
                    vm.PageTitle = "错误";
                    vm.InstallationProgressTitle = e.Message;
                }
            }).Start();
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            vm.IsCancelButtonVisible = false;
            vm.Cancel();
        }

        public override bool CanCloseWindow() {
            return !vm.IsCancelButtonVisible;
        }
    }
}

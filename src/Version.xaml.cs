using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NVCleanstall
{
    ///<summary>
    ///Interaction logic for version.xaml
    ///</summary>
    public partial class Version : PageBase
    {
        public Version() : base()
        {
            InitializeComponent();

            vm.PageTitle = "选择驱动程序版本";
            vm.PrevButtonVisible = false;
            vm.NextButtonVisible = true;
            vm.NextButtonEnabled = false;

            // Loading the list waits for the download server, so it runs off the UI thread.
            new Task(() => {
                using (vm.BeginLongRunningOperation()) {
                    List<DriverVersion> versions = RemoteFiles.LoadDriverVersions();
                    Dispatcher.Invoke(() => {
                        Versions.ItemsSource = versions;
                    });
                }
            }).Start();
        }

        void Versions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            vm.NextButtonEnabled = Versions.SelectedItem != null;
        }

        void ButtonLocal_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "驱动程序包或 setup.exe (*.exe;*.7z;*.zip)|*.exe;*.7z;*.zip|所有文件 (*.*)|*.*";
            if (dialog.ShowDialog() == true) {
                SelectDriver(() => vm.SelectLocalDriver(dialog.FileName));
            }
        }

        public override void ButtonNext_Click()
        {
            DriverVersion version = Versions.SelectedItem as DriverVersion;
            if (version != null) {
                SelectDriver(() => vm.SelectRemoteDriver(version.key));
            }
        }

        /// <summary>
        /// Creating the driver lists its files, so it runs off the UI thread; a second click while
        /// it runs is ignored.
        /// </summary>
        void SelectDriver(Action select)
        {
            if (vm.IsLongOperationRunning()) {
                return;
            }
            new Task(() => {
                using (vm.BeginLongRunningOperation()) {
                    select();
                    vm.Navigate(ViewModel.State.Components);
                }
            }).Start();
        }
    }
}

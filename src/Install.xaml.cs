/*
 * Install page: one button installs the selected driver and then moves to the Finished page, and
 * another calls the driver's ShowInFolder.
 */
using System.Windows;

namespace NVCleanstall
{
    ///<summary>
    ///Interaction logic for install.xaml
    ///</summary>
    public partial class Install : PageBase
    {
        public Install() : base()
        {
            InitializeComponent();

            vm.PageTitle = "安装";
            vm.PrevButtonVisible = false;
        }

        void ButtonInstall_Click(object sender, RoutedEventArgs e)
        {
            // If Install throws, Navigate is never reached and the wizard stays on this page.
            vm.driver.Install();
            vm.Navigate(ViewModel.State.Finished);
        }

        void ButtonShowInFolder_Click(object sender, RoutedEventArgs e)
        {
            vm.driver.ShowInFolder();
        }
    }
}

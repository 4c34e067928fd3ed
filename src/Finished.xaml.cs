/*
 * Last wizard page: Prev is hidden and Next is shown enabled, and Next closes the main window.
 */
namespace NVCleanstall
{
    ///<summary>
    ///Interaction logic for finished.xaml
    ///</summary>
    public partial class Finished : PageBase
    {
        public Finished() : base()
        {
            InitializeComponent();

            vm.PageTitle = "完成";
            vm.PrevButtonVisible = false;
            vm.NextButtonVisible = true;
            vm.NextButtonEnabled = true;
        }

        public override void ButtonNext_Click()
        {
            // Closing still asks this page through CanCloseWindow, which it does not override, so
            // it allows closing.
            vm.mainWindow.Close();
        }
    }
}

using System.Windows.Controls;

namespace NVCleanstall
{
    ///<summary>
    ///Base of the wizard's pages. The main window's Prev and Next buttons call the current page.
    ///</summary>
    public class PageBase : Page
    {
        protected ViewModel vm;

        public PageBase()
        {
            vm = ViewModel.GetInstance();
            DataContext = vm;
        }

        public virtual void ButtonPrev_Click() { }

        public virtual void ButtonNext_Click() { }

        // The main window does not close while this returns false.
        public virtual bool CanCloseWindow()
        {
            return true;
        }
    }
}

/*
 * Hosts the wizard. It creates the view-model, stores itself in it, makes it the data context and
 * opens the Version page, then passes Prev, Next and close requests on to whichever page the frame
 * shows.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace NVCleanstall
{
    ///<summary>
    ///Interaction logic for MainWindow.xaml
    ///</summary>
    public partial class MainWindow : Window
    {
        ViewModel vm;

        public MainWindow()
        {
            InitializeComponent();

            vm = new ViewModel();
            vm.mainWindow = this;
            DataContext = vm;
            vm.Navigate(ViewModel.State.Version);
        }

        PageBase CurrentPage
        {
            get
            {
                // The cast gives null when the frame shows nothing or not a PageBase, and then the
                // buttons and Closing do nothing.
                return frame.Content as PageBase;
            }
        }

        void ButtonPrev_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage != null) CurrentPage.ButtonPrev_Click();
        }

        void ButtonNext_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPage != null) CurrentPage.ButtonNext_Click();
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            if (CurrentPage != null && !CurrentPage.CanCloseWindow()) {
                e.Cancel = true;
            }
        }

        void Window_Closed(object sender, EventArgs e)
        {
            // Closed follows only a Closing that was not cancelled, so the view-model is disposed
            // after the page has allowed closing.
            vm.Dispose();
        }
    }
}

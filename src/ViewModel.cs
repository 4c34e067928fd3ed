/*
 * Single shared view-model behind the installer's WPF pages. It raises PropertyChanged for the
 * title, button, loading and progress properties the pages bind to. Navigate moves the main
 * window's frame to the page for each State. SelectRemoteDriver or SelectLocalDriver creates the
 * Driver, and StartInstallation then runs it according to the three option flags. One
 * CancellationTokenSource is shared by every Driver created here, so Cancel stops whichever driver
 * is active.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Threading;

namespace NVCleanstall
{
    public class ViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Holds the one constructed instance; GetInstance returns null until the constructor has
        /// run.
        /// </summary>
        protected static ViewModel instance;

        // The view-model implements the singleton pattern, call here to get an instance to the viewmodel
        public static ViewModel GetInstance()
        {
            return instance;
        }

        // Constructor
        public ViewModel()
        {
            longRunningOperationCount = 0;
            // A second construction throws, so the first view-model stays the one GetInstance
            // returns.
            if (instance != null)
            {
                throw new Exception("Already initialized");
            }

            // Initialize instance
            instance = this;
        }

        // This method is called every time a property change
        protected void OnPropertyChanged(string name)
        {
            // The delegate is copied to a local first, so a subscriber removing itself between the
            // null check and the call cannot leave a null reference to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        // ---- Properties ----

        // Needs implementation by contract
        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Each value has a matching relative XAML page in Navigate, such as Prepare to
        /// Prepare.xaml.
        /// </summary>
        public enum State
        {
            Version,
            Components,
            Prepare,
            Install,
            Finished
        }


        /// <summary>
        /// Plain auto-properties that raise no change notification; StartInstallation reads them to
        /// pick the extra driver steps.
        /// </summary>
        public bool OptionHideAds { get; set; }
        public bool OptionUnattended { get; set; }
        public bool OptionCleanInstall { get; set; }


        /// <summary>
        /// Set by Navigate before it dispatches, so it can already hold the new page while the
        /// frame is still showing the old one.
        /// </summary>
        public State currentPage;

        public MainWindow mainWindow;
        public Driver driver;
        public InstallableComponent[] componentsToInstall; 

        // Page Title
        protected string pageTitle;

        public string PageTitle
        {
            set
            {
                pageTitle = value;
                OnPropertyChanged("PageTitle");
            }

            get
            {
                return pageTitle;
            }
        }


        // Previous button
        protected bool prevButtonVisible;

        public bool PrevButtonVisible
        {
            set
            {
                prevButtonVisible = value;
                OnPropertyChanged("PrevButtonVisible");
            }

            get
            {
                return prevButtonVisible;
            }
        }



        protected bool prevButtonEnabled;

        public bool PrevButtonEnabled
        {
            set
            {
                prevButtonEnabled = value;
                OnPropertyChanged("PrevButtonEnabled");
            }

            get
            {
                return prevButtonEnabled;
            }
        }


        // Next button
        protected bool nextButtonVisible;

        public bool NextButtonVisible
        {
            set
            {
                nextButtonVisible = value;
                OnPropertyChanged("NextButtonVisible");
            }

            get
            {
                return nextButtonVisible;
            }
        }



        protected bool nextButtonEnabled;

        public bool NextButtonEnabled
        {
            set
            {
                nextButtonEnabled = value;
                OnPropertyChanged("NextButtonEnabled");
            }

            get
            {
                return nextButtonEnabled;
            }
        }


        // Progressbar
        protected uint longRunningOperationCount;

        /// <summary>
        /// Derived from the operation counter: with two operations started the count is 2, one
        /// ending leaves 1 and it stays Visible, and only at 0 does it turn Hidden, which in WPF
        /// keeps the indicator's layout space.
        /// </summary>
        public System.Windows.Visibility ShowLoadingIndicator
        {
            get
            {
                if (longRunningOperationCount > 0)
                {
                    return System.Windows.Visibility.Visible;
                }
                else
                {
                    return System.Windows.Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Raises the notification for ShowLoadingIndicator rather than for itself, because the
        /// bound property is the derived one; the constructor writes the field directly, so no
        /// notification is sent there.
        /// </summary>
        protected uint LongRunningOperationCount
        {
            set
            {
                longRunningOperationCount = value;
                OnPropertyChanged("ShowLoadingIndicator");
            }
            get
            {
                return longRunningOperationCount;
            }
        }



        // Cancel button

        protected bool isCancelButtonVisible;

        public bool IsCancelButtonVisible
        {
            set
            {
                isCancelButtonVisible = value;
                OnPropertyChanged("IsCancelButtonVisible");
            }

            get
            {
                return isCancelButtonVisible;
            }
        }


        // Cancel button event
        protected CancellationTokenSource cancel = new CancellationTokenSource();

        /// <summary>
        /// Signals the token every Driver was given; this class never replaces the source, so any
        /// driver created after this call receives a token that is already cancelled.
        /// </summary>
        public void Cancel()
        {
            cancel.Cancel();
        }


        // Installation progress dialog

        // Progress bar
        protected int installationProgress;

        public int InstallationProgress
        {
            set
            {
                installationProgress = value;
                OnPropertyChanged("InstallationProgress");
            }
            get
            {
                return installationProgress;
            }
        }


        // Installation Progress title
        protected string installationProgressTitle;

        public string InstallationProgressTitle
        {
            set
            {
                installationProgressTitle = value;
                OnPropertyChanged("InstallationProgressTitle");
            }
            get
            {
                return installationProgressTitle;
            }
        }

        // Installation progress subtitle
        protected string installationProgressSubTitle;

        public string InstallationProgressSubTitle
        {
            set
            {
                installationProgressSubTitle = value;
                OnPropertyChanged("InstallationProgressSubTitle");
            }
            get
            {
                return installationProgressSubTitle;
            }
        }


        // ------ Methods ------

        // Convenience wrappers around long running operation

        // Checks whether an ongoing async operation is ongoing
        public bool IsLongOperationRunning()
        {
            return longRunningOperationCount != 0;
        }

        // Creates a handle for a long running operation
        public LongRunningOperation BeginLongRunningOperation()
        {
            // Returns a LongRunningOperation handle that is given this view-model.
            return new LongRunningOperation(this);
        }

        /// <summary>
        /// Start and End calls must be paired, because the loading indicator stays visible until
        /// the count is back to 0.
        /// </summary>
        public void StartLongRunningOperation()
        {
            LongRunningOperationCount++;
        }

        public void EndLongRunningOperation()
        {
            LongRunningOperationCount--;
        }


        // Page navigation
        public void Navigate(State state)
        {
            currentPage = state;
            // Dispatcher.Invoke runs the navigation synchronously on the frame's UI thread, so
            // this can be called from a background thread and returns only after the frame's
            // Navigate call.
            mainWindow.frame.Dispatcher.Invoke(() =>
            {
                if (currentPage == ViewModel.State.Version)
                {
                    mainWindow.frame.Navigate(new Uri("Version.xaml", UriKind.Relative));
                }
                if (currentPage == ViewModel.State.Components)
                {
                    mainWindow.frame.Navigate(new Uri("Components.xaml", UriKind.Relative));
                }
                if (currentPage == ViewModel.State.Prepare)
                {
                    mainWindow.frame.Navigate(new Uri("Prepare.xaml", UriKind.Relative));
                }
                if (currentPage == ViewModel.State.Install)
                {
                    mainWindow.frame.Navigate(new Uri("Install.xaml", UriKind.Relative));
                }
                if (currentPage == ViewModel.State.Finished)
                {
                    mainWindow.frame.Navigate(new Uri("Finished.xaml", UriKind.Relative));
                }
            });
        }

        public void SelectRemoteDriver(string version)
        {
            var source = new FileSourceRemote(version);
            // The driver gets the shared cancel token, so Cancel reaches it.
            driver = new Driver(source, cancel.Token);
        }

        public void SelectLocalDriver(string location)
        {
            // The location is first tried as an archive; ListFiles is called only to check that
            // the archive can be read.
            FileSourceBase source = new FileSourceArchive(location);
            try
            {
                source.ListFiles();
            }
            catch (Exception)
            {
                source = null;
                // On any failure the folder containing the location is used instead, for example a
                // file at C:\drv\setup.exe falls back to the folder C:\drv.
                location = Path.GetDirectoryName(location);
            }
            if (source == null)
            {
                source = new FileSourceFolder(location);
            }
            driver = new Driver(source, cancel.Token);
        }

        public void StartInstallation()
        {
            // The title is set before any driver step starts.
            PageTitle = "准备资源";

            // Download and extract
            driver.Download();

            // Do extra configuration, if any
            if (OptionHideAds) driver.HideAds();
            // Download runs first, then ad hiding and unattended setup if chosen; CleanInstall
            // runs only when OptionCleanInstall is set, and otherwise nothing further happens
            // here.
            if (OptionUnattended) driver.UnattendedInstall();

            // Run installation
            if (OptionCleanInstall)
                driver.CleanInstall();
        }

        // Releases the selected driver.
        public void Dispose()
        {
            // Only the driver is released, and nothing happens if no driver was selected.
            if (driver != null) driver.Dispose();
        }
    }
}

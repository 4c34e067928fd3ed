using System.Windows;

namespace NVCleanstall
{
    ///<summary>
    ///Interaction logic for App.xaml
    ///</summary>
    public partial class App : Application
    {
    }
}

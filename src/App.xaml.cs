using System.Windows;

namespace BingXTrader
{
    public partial class App : Application
    {
    }
}

using System.Windows;

namespace IntegrationHost.Configurator
{
    public partial class App : Application
    {
    }
}

using System.Windows;

namespace Mayday.Desktop;

public partial class App : Application
{
}

using System.Windows;

namespace DalraTra.App;

public partial class App : Application
{
}

using System.Windows;

namespace NorleRen.Client;

public partial class App : Application
{
}

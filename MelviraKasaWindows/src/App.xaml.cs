using System.Windows;

namespace Melvira.Kasa.Windows;

/// <summary>The program's start: opens the till's main window.</summary>
public partial class App : Application
{
}

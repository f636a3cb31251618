using System.Windows;

namespace FenmeTor.Windows;

public partial class App : Application
{
}

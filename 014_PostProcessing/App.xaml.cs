using System.Windows;

namespace PostProcessing;

public partial class App : Application
{
}

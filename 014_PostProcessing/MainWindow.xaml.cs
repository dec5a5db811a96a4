using System.Windows;

namespace PostProcessing;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}

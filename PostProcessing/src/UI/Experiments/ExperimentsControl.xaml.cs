/*
 * A user control whose experiments view model arrives through the ViewModel dependency property,
 * set or bound by its host.
 */
using System.Windows;
using System.Windows.Controls;

namespace PostProcessing.UI.Experiments;

public partial class ExperimentsControl : UserControl
{
    public ExperimentsControl()
    {
        InitializeComponent();
    }

    public ExperimentsViewModel ViewModel
    {
        get => (ExperimentsViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Registered without metadata, so ViewModel stays null until the host supplies it.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel),
        typeof(ExperimentsViewModel), typeof(ExperimentsControl));
}

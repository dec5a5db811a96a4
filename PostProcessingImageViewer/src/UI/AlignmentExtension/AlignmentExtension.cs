/*
 * Adds a toolbar toggle button that opens a non-modal alignment results window owned by the main
 * window. The window's ViewModel is bound to this extension's ViewModel, so both share one
 * alignment view model. Unchecking the button closes the window, and closing the window by any
 * means unchecks the button and resets the preview if needed.
 */
using ImageViewer.UI.Extensions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;


namespace PostProcessingImageViewer.UI.AlignmentExtension
{
    public class AlignmentExtension : BaseImageViewerExtension
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(AlignmentExtensionViewModel), typeof(AlignmentExtension));

        private AlignmentResultsWindow _alignmentResultsWindow;

        public AlignmentExtension()
        {
            ToggleButton popupButton = new ToggleButton
            {
                Content = new Image { Source = Application.Current.TryFindResource("IconTileAlign") as ImageSource, Width = 16, Height = 16 },
                Margin = new Thickness(0, 0, 5, 0),
                Style = Application.Current.TryFindResource("IconToggleButton") as Style,
                ToolTip = "Check alignment results.",
            };

            // Each check creates a new window. The binding uses this control as its source, so the
            // window follows later changes to ViewModel.
            popupButton.Checked += (s, e) =>
            {
                _alignmentResultsWindow = new AlignmentResultsWindow { Owner = Application.Current.MainWindow };
                _alignmentResultsWindow.SetBinding(AlignmentResultsWindow.ViewModelProperty, new Binding(nameof(ViewModel)) { Source = this });
                // When the close comes from unchecking, IsChecked is already false, so setting it
                // raises no second Unchecked and Close is not called again. Both paths end by
                // resetting the preview.
                _alignmentResultsWindow.Closed += (s2, e2) =>
                {
                    popupButton.IsChecked = false;
                    ViewModel?.ResetPreviewIfNeeded();
                };
                _alignmentResultsWindow.Show();
            };

            popupButton.Unchecked += (s, e) => _alignmentResultsWindow?.Close();

            ToolbarItems = [popupButton];
        }

        /// <summary>
        /// Hides the base ViewModel member with a typed one backed by ViewModelProperty, which is
        /// the property the results window binds to.
        /// </summary>
        public new AlignmentExtensionViewModel ViewModel
        {
            get { return (AlignmentExtensionViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
    }
}

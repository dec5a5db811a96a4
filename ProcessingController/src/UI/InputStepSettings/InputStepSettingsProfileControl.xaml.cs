/*
 * Code-behind for a control that edits one input profile, exposing its
 * InputStepSettingsProfileViewModel as a dependency property. Position and channel check boxes
 * call click handlers, which rebuild the selection through GetToggledSelection and assign it back
 * to the view model.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace ProcessingController.UI.InputStepSettings
{
    public partial class InputStepSettingsProfileControl : UserControl
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel", typeof(InputStepSettingsProfileViewModel), typeof(InputStepSettingsProfileControl));

        public InputStepSettingsProfileControl()
        {
            InitializeComponent();
        }

        public InputStepSettingsProfileViewModel ViewModel
        {
            get => (InputStepSettingsProfileViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// A list box's selected items cannot be bound, so each item is a check box whose click
        /// hands the new selection, in the list's order, to the view model.
        /// </summary>
        private static IList GetToggledSelection(IEnumerable<string> items, IList selection, object sender)
        {
            var checkBox = (CheckBox)sender;
            var toggledItem = (string)checkBox.DataContext;
            // The result follows the order of items, not the order of clicks; for example, items
            // [A, B, C] with selection [C] and A just checked gives [A, C], and unchecking C
            // instead gives []. The view model setter ignores a list equal to the current one.
            return items.Where(item => item == toggledItem ? checkBox.IsChecked == true : selection.Contains(item)).ToList();
        }

        private void PositionCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            // ViewModel must be set before a click arrives.
            ViewModel.PositionsEdit = GetToggledSelection(ViewModel.PositionList, ViewModel.PositionsEdit, sender);
        }

        private void ChannelCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            ViewModel.ChannelsEdit = GetToggledSelection(ViewModel.ChannelList, ViewModel.ChannelsEdit, sender);
        }
    }
}

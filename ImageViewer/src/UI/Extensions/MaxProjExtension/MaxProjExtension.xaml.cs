/*
 * Viewer extension that adds one MaxProjButton to the toolbar and wires it to a
 * MaxProjExtensionViewModel. The constructor builds the button and binds each of its properties
 * one way to a path under this extension's ViewModel property. The button therefore follows
 * whichever view model is assigned later, including a replacement. Until ViewModel is set, the
 * paths resolve to nothing and the button keeps its defaults.
 */
using ImageIO.Utilities;
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Data;

namespace ImageViewer.UI.Extensions.MaxProjExtension
{
    public class MaxProjExtension : BaseImageViewerExtension
    {
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(MaxProjExtensionViewModel), typeof(MaxProjExtension));

        public MaxProjExtension()
        {
            var maxProjControl = new MaxProjButton();

            // Source is this extension, so the bindings do not depend on whatever DataContext the
            // button gets where it is hosted.
            maxProjControl.SetBinding(MaxProjButton.IsMaximumProjectionActiveProperty, 
                new Binding("ViewModel.IsMaxProjectionActive")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });

            // IsEnabled follows HasMaxProjection and disables the whole button when no axis has a
            // projection. The view model only recomputes that flag while no projection is shown,
            // so it keeps its last value while one is.
            maxProjControl.SetBinding(IsEnabledProperty, 
                new Binding("ViewModel.HasMaxProjection")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });

            maxProjControl.SetBinding(MaxProjButton.HasMaxProjXProperty,
                new Binding("ViewModel.HasMaxProjX")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });
            maxProjControl.SetBinding(MaxProjButton.HasMaxProjYProperty,
                new Binding("ViewModel.HasMaxProjY")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });
            maxProjControl.SetBinding(MaxProjButton.HasMaxProjZProperty,
                new Binding("ViewModel.HasMaxProjZ")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });
            maxProjControl.SetBinding(MaxProjButton.IsMaxProjXActiveProperty,
                new Binding("ViewModel.IsMaxProjXActive")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });
            maxProjControl.SetBinding(MaxProjButton.IsMaxProjYActiveProperty,
                new Binding("ViewModel.IsMaxProjYActive")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });
            maxProjControl.SetBinding(MaxProjButton.IsMaxProjZActiveProperty,
                new Binding("ViewModel.IsMaxProjZActive")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });
            // Commands are bound one way as well; the button only reads them.
            maxProjControl.SetBinding(MaxProjButton.TriggerMaxProjXCommandProperty,
                new Binding("ViewModel.TriggerMaxProjXCommand")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });
            maxProjControl.SetBinding(MaxProjButton.TriggerMaxProjYCommandProperty,
                new Binding("ViewModel.TriggerMaxProjYCommand")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });
            maxProjControl.SetBinding(MaxProjButton.TriggerMaxProjZCommandProperty,
                new Binding("ViewModel.TriggerMaxProjZCommand")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                });

            // The only toolbar item; this array replaces the empty list the base class starts
            // with.
            ToolbarItems = new[] { maxProjControl };
        }

        /// <summary>
        /// Assigned from outside; replacing it re-targets every binding above, because each binding
        /// path starts at ViewModel.
        /// </summary>
        public MaxProjExtensionViewModel ViewModel
        {
            get => (MaxProjExtensionViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
    }
}

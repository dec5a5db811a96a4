/*
 * Code-behind for a toolbar control that stores max-projection state and commands as dependency
 * properties. Three families repeat per axis X, Y and Z: HasMaxProj* tells whether a projection
 * exists, IsMaxProj*Active tells whether it is the one shown, and TriggerMaxProj*Command is run
 * for that axis. IsMaximumProjectionActive sums up all axes. MaxProjExtension feeds every property
 * one way from its view model, and this class holds no logic beyond storage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageViewer.UI.Extensions.MaxProjExtension
{
    public partial class MaxProjButton : UserControl
    {
        /// <summary>
        /// True when any axis projection is shown; registered without metadata, so it is false
        /// until bound.
        /// </summary>
        public static readonly DependencyProperty IsMaximumProjectionActiveProperty =
            DependencyProperty.Register(nameof(IsMaximumProjectionActive), typeof(bool), typeof(MaxProjButton));

        /// <summary>
        /// Whether the selected display offers a projection along this axis; false until bound.
        /// </summary>
        public static readonly DependencyProperty HasMaxProjXProperty =
            DependencyProperty.Register(nameof(HasMaxProjX), typeof(bool), typeof(MaxProjButton));

        public static readonly DependencyProperty HasMaxProjYProperty =
            DependencyProperty.Register(nameof(HasMaxProjY), typeof(bool), typeof(MaxProjButton));

        public static readonly DependencyProperty HasMaxProjZProperty =
            DependencyProperty.Register(nameof(HasMaxProjZ), typeof(bool), typeof(MaxProjButton));

        /// <summary>
        /// Which axis projection is shown; when fed from MaxProjExtensionViewModel at most one of
        /// the three is true, since each compares the same single provider key.
        /// </summary>
        public static readonly DependencyProperty IsMaxProjXActiveProperty =
            DependencyProperty.Register(nameof(IsMaxProjXActive), typeof(bool), typeof(MaxProjButton));

        public static readonly DependencyProperty IsMaxProjYActiveProperty =
            DependencyProperty.Register(nameof(IsMaxProjYActive), typeof(bool), typeof(MaxProjButton));

        public static readonly DependencyProperty IsMaxProjZActiveProperty =
            DependencyProperty.Register(nameof(IsMaxProjZActive), typeof(bool), typeof(MaxProjButton));

        /// <summary>
        /// No default value, so these commands are null until MaxProjExtension binds them to the
        /// view model's per-axis toggles.
        /// </summary>
        public static readonly DependencyProperty TriggerMaxProjXCommandProperty =
            DependencyProperty.Register(nameof(TriggerMaxProjXCommand), typeof(ICommand), typeof(MaxProjButton));
        public static readonly DependencyProperty TriggerMaxProjYCommandProperty =
            DependencyProperty.Register(nameof(TriggerMaxProjYCommand), typeof(ICommand), typeof(MaxProjButton));
        public static readonly DependencyProperty TriggerMaxProjZCommandProperty =
            DependencyProperty.Register(nameof(TriggerMaxProjZCommand), typeof(ICommand), typeof(MaxProjButton));

        /// <summary>
        /// Only loads the XAML part; the bindings are set by whoever creates the button.
        /// </summary>
        public MaxProjButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Plain CLR wrapper; WPF bindings write the dependency property directly and bypass this
        /// setter, so any logic added here would not run for bound values.
        /// </summary>
        public bool IsMaximumProjectionActive
        {
            get => (bool)GetValue(IsMaximumProjectionActiveProperty);
            set => SetValue(IsMaximumProjectionActiveProperty, value);
        }

        public bool HasMaxProjX
        {
            get => (bool)GetValue(HasMaxProjXProperty);
            set => SetValue(HasMaxProjXProperty, value);
        }

        public bool HasMaxProjY
        {
            get => (bool)GetValue(HasMaxProjYProperty);
            set => SetValue(HasMaxProjYProperty, value);
        }

        public bool HasMaxProjZ
        {
            get => (bool)GetValue(HasMaxProjZProperty);
            set => SetValue(HasMaxProjZProperty, value);
        }

        public bool IsMaxProjXActive
        {
            get => (bool)GetValue(IsMaxProjXActiveProperty);
            set => SetValue(IsMaxProjXActiveProperty, value);
        }

        public bool IsMaxProjYActive
        {
            get => (bool)GetValue(IsMaxProjYActiveProperty);
            set => SetValue(IsMaxProjYActiveProperty, value);
        }

        public bool IsMaxProjZActive
        {
            get => (bool)GetValue(IsMaxProjZActiveProperty);
            set => SetValue(IsMaxProjZActiveProperty, value);
        }

        /// <summary>
        /// Same wrapper pattern for the commands; put no extra logic in the setter, because bound
        /// values never pass through it.
        /// </summary>
        public ICommand TriggerMaxProjXCommand
        {
            get => (ICommand)GetValue(TriggerMaxProjXCommandProperty);
            set => SetValue(TriggerMaxProjXCommandProperty, value);
        }
        public ICommand TriggerMaxProjYCommand
        {
            get => (ICommand)GetValue(TriggerMaxProjYCommandProperty);
            set => SetValue(TriggerMaxProjYCommandProperty, value);
        }
        public ICommand TriggerMaxProjZCommand
        {
            get => (ICommand)GetValue(TriggerMaxProjZCommandProperty);
            set => SetValue(TriggerMaxProjZCommandProperty, value);
        }
    }   
}

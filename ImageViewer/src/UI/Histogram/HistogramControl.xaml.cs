/*
 * Draws a channel's histogram and lets the user drag on it to set that channel's upper display
 * limit. Setting Channel builds a fresh HistogramViewModel that copies the current LogScale, and
 * later LogScale changes are pushed into it. A left press captures the mouse, so moves outside the
 * control still update the limit until the button is released.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ImageViewer.UI.ImageLayer;

namespace ImageViewer.UI.Histogram;

/// <summary>
/// Interaction logic for HistogramControl.xaml
/// </summary>
public partial class HistogramControl : Control
{
    public static readonly DependencyProperty ChannelProperty = DependencyProperty.Register(nameof(Channel),
        typeof(ChannelInfoViewModel), typeof(HistogramControl),
        new PropertyMetadata(OnChannelChanged));
    
    public static readonly DependencyProperty LogScaleProperty = DependencyProperty.Register(nameof(LogScale), typeof(bool), typeof(HistogramControl),
        new PropertyMetadata(false, OnLogScaleChanged));
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel),
        typeof(HistogramViewModel), typeof(HistogramControl));
    
    public HistogramControl()
    {
        InitializeComponent();
    }
    
    public ChannelInfoViewModel? Channel
    {
        get => (ChannelInfoViewModel?)GetValue(ChannelProperty);
        set => SetValue(ChannelProperty, value);
    }
    
    public bool LogScale
    {
        get => (bool)GetValue(LogScaleProperty);
        set => SetValue(LogScaleProperty, value);
    }
    
    public HistogramViewModel? ViewModel
    {
        get => (HistogramViewModel?)GetValue(ViewModelProperty);
        private set => SetValue(ViewModelProperty, value);
    }

    private void UpdateMax(MouseEventArgs e)
    {
        if (Channel?.Histogram == null)
            return;
        FrameworkElement histogram = (FrameworkElement)e.Source;
        Point position = e.GetPosition(histogram);
        // Maps the pointer's horizontal fraction of the element width onto 0..MaxPixelValue,
        // truncating toward zero; e.g. X 50 on a 200-wide element with MaxPixelValue 4095 gives
        // 1023. Values past the right edge are clamped just below.
        int max = (int)(position.X / histogram.ActualWidth * Channel.MaxPixelValue);
        if (max > Channel.MaxPixelValue)
            max = Channel.MaxPixelValue;
        // Keeps Max strictly above Min, so with Min 1100 the example above becomes 1101.
        if (max <= Channel.Min)
            max = Channel.Min + 1;
            
        Channel.Autoscale = false;
        Channel.Max = max;
    }
    
    private static void OnChannelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        HistogramControl? histogramControl = d as HistogramControl;
        if (histogramControl?.Channel == null)
            return;
        
        // LogScale is copied here because OnLogScaleChanged only updates a view model that already
        // exists.
        histogramControl.ViewModel = new HistogramViewModel(histogramControl.Channel)
        {
            LogScale = histogramControl.LogScale
        };
    }
    
    private static void OnLogScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        HistogramControl? histogramControl = d as HistogramControl;
        if (histogramControl?.ViewModel == null)
            return;
        histogramControl.ViewModel.LogScale = histogramControl.LogScale;
    }

    private void Histogram_MouseMove(object sender, MouseEventArgs e)
    {
        // Hovering without the left button held leaves the limit unchanged.
        if (e.LeftButton != MouseButtonState.Pressed)
            return;
        UpdateMax(e);
    }

    private void Histogram_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ((FrameworkElement)sender).CaptureMouse();
        UpdateMax(e);
    }

    private void Histogram_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ((FrameworkElement)sender).ReleaseMouseCapture();
    }
}

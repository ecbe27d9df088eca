// Stand-in for LiveCharts.Wpf (the LiveCharts chart library is not served here): an axis with its
// range, grid separators and sections. Freezables, so bindings set in XAML reach the view model and
// every change redraws the chart that holds them.
using System.Windows;
using System.Windows.Media;

namespace LiveCharts.Wpf;

public class Axis : Freezable
{
    public static readonly DependencyProperty MinValueProperty =
        DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));
    public static readonly DependencyProperty MaxValueProperty =
        DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));
    public static readonly DependencyProperty ShowLabelsProperty =
        DependencyProperty.Register(nameof(ShowLabels), typeof(bool), typeof(Axis), new PropertyMetadata(true));
    public static readonly DependencyProperty SectionsProperty =
        DependencyProperty.Register(nameof(Sections), typeof(FreezableCollection<AxisSection>), typeof(Axis));
    public static readonly DependencyProperty SeparatorProperty =
        DependencyProperty.Register(nameof(Separator), typeof(Separator), typeof(Axis));

    public Axis()
    {
        SetValue(SectionsProperty, new FreezableCollection<AxisSection>());
        SetValue(SeparatorProperty, new Separator());
    }

    /// <summary>Lower end of the axis; NaN lets the chart take it from the data.</summary>
    public double MinValue { get => (double)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
    /// <summary>Upper end of the axis; NaN lets the chart take it from the data.</summary>
    public double MaxValue { get => (double)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
    public bool ShowLabels { get => (bool)GetValue(ShowLabelsProperty); set => SetValue(ShowLabelsProperty, value); }
    public FreezableCollection<AxisSection> Sections => (FreezableCollection<AxisSection>)GetValue(SectionsProperty);
    public Separator Separator => (Separator)GetValue(SeparatorProperty);

    /// <summary>The range last drawn, after NaN ends were taken from the data.</summary>
    public double ActualMinValue { get; internal set; }
    public double ActualMaxValue { get; internal set; }

    protected override Freezable CreateInstanceCore() => new Axis();
}

/// <summary>Grid lines across the plot at every Step along the axis (NaN step: about five).</summary>
public class Separator : Freezable
{
    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(nameof(Step), typeof(double), typeof(Separator), new PropertyMetadata(double.NaN));
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof(Separator), new PropertyMetadata(true));

    public double Step { get => (double)GetValue(StepProperty); set => SetValue(StepProperty, value); }
    public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }

    protected override Freezable CreateInstanceCore() => new Separator();
}

/// <summary>A line across the plot at Value on its axis.</summary>
public class AxisSection : Freezable
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(AxisSection));
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(AxisSection));
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(AxisSection), new PropertyMetadata(1.0));
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(AxisSection));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public Brush? Fill { get => (Brush?)GetValue(FillProperty); set => SetValue(FillProperty, value); }

    protected override Freezable CreateInstanceCore() => new AxisSection();
}

// Stand-in for LiveCharts.Wpf (the LiveCharts chart library is not served here): one line of the
// chart, drawn from its Values against the Y axis at ScalesYAt.
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;

namespace LiveCharts.Wpf;

public class LineSeries : Freezable
{
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IList), typeof(LineSeries),
            new PropertyMetadata(null, OnValuesChanged));
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(LineSeries));
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(LineSeries), new PropertyMetadata(2.0));
    public static readonly DependencyProperty VisibilityProperty =
        DependencyProperty.Register(nameof(Visibility), typeof(Visibility), typeof(LineSeries));
    public static readonly DependencyProperty ScalesYAtProperty =
        DependencyProperty.Register(nameof(ScalesYAt), typeof(int), typeof(LineSeries));

    public IList? Values { get => (IList?)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public Visibility Visibility { get => (Visibility)GetValue(VisibilityProperty); set => SetValue(VisibilityProperty, value); }
    public int ScalesYAt { get => (int)GetValue(ScalesYAtProperty); set => SetValue(ScalesYAtProperty, value); }

    // A value added to the list counts as a change of the series, so the chart redraws.
    private static void OnValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var series = (LineSeries)d;
        if (e.OldValue is INotifyCollectionChanged old) old.CollectionChanged -= series.ValuesCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged now) now.CollectionChanged += series.ValuesCollectionChanged;
    }

    private void ValuesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        WritePreamble();
        WritePostscript();
    }

    protected override Freezable CreateInstanceCore() => new LineSeries();
}

// Stand-in for LiveCharts.Wpf (the LiveCharts chart library is not served here): the values of
// one series, an observable list the chart redraws from.
using System.Collections.ObjectModel;

namespace LiveCharts;

public class ChartValues<T> : ObservableCollection<T>
{
}

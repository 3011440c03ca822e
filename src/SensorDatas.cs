/*
 * Observable list of SensorData rows, bound to the window's dock panel.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace DralaVio
{
    public class SensorDatas : ObservableCollection<SensorData>
    {
    }
}

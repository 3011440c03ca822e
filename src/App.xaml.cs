using System.Windows;

namespace DralaVio
{
    public partial class App : Application
    {
    }
}

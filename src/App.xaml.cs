using System.Windows;

namespace GardeLia.SystemCare;

public partial class App : Application
{
}

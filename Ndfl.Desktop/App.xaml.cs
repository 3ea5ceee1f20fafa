using System.Windows;

namespace Ndfl.Desktop;

public partial class App : Application { }

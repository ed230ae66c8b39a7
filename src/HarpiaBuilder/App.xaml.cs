using System.Windows;

namespace HarpiaBuilder;

public partial class App : Application
{
}

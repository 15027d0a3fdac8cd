using System.Windows;

namespace BrataRen
{
    public partial class App : Application
    {
    }
}

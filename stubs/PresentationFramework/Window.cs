// Stands in for System.Windows.Window (WPF PresentationFramework) under Mono: the type only, so that classes holding a window load.
namespace System.Windows
{
    /// <summary>
    /// A window. No window is shown under Mono.
    /// </summary>
    public class Window
    {
    }
}

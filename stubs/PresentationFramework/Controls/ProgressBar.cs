// Stands in for System.Windows.Controls.ProgressBar (WPF PresentationFramework) under Mono: the type only, so that the progress form's class loads.
namespace System.Windows.Controls
{
    /// <summary>
    /// A progress bar. Nothing is drawn under Mono.
    /// </summary>
    public class ProgressBar
    {
    }
}

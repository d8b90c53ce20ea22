// Stands in for System.Windows.Controls.TextBox (WPF PresentationFramework) under Mono: holds the text the user typed.
namespace System.Windows.Controls
{
    /// <summary>
    /// A text box holding its text.
    /// </summary>
    public class TextBox
    {
        /// <summary>
        /// The text in the box.
        /// </summary>
        public string Text { get; set; }
    }
}

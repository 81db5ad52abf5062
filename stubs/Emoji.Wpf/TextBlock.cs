// Stand-in for Emoji.Wpf.TextBlock (the colour emoji text block of the Emoji.Wpf library, which no
// registry here serves): a plain WPF TextBlock that shows the emoji text with the system font.
namespace Emoji.Wpf;

public class TextBlock : System.Windows.Controls.TextBlock
{
}

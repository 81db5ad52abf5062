/*
 * Sends mouse-wheel input to the nearest ScrollViewer under the cursor that can still move in the
 * wheel's direction. It finds that viewer by walking up from the event source through content,
 * visual and logical parents. Register installs Handle once as a class handler for
 * PreviewMouseWheel on every Window, so it runs before the controls see the wheel. Pixel-scrolling
 * viewers move by offset, and line-scrolling viewers move by LineUp or LineDown with leftover
 * delta kept per viewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BackupClient.UI.Services;

/// <summary>
/// Fare tekerleğini imlecin altındaki, o yönde kaydırılabilen ilk <see cref="ScrollViewer"/>'a yönlendirir;
/// kaydırma miktarı <see cref="SystemParameters.WheelScrollLines"/> ile hizalanır. Açık açılır listelerde dokunulmaz.
/// </summary>
public static class MouseWheelRouting
{
    private static bool _registered;
    private static readonly DependencyProperty RemainderProperty =
        DependencyProperty.RegisterAttached("Remainder", typeof(int), typeof(MouseWheelRouting), new PropertyMetadata(0));

    public static void Register()
    {
        // Only the first call installs the handler; later calls do nothing.
        if (_registered) return;
        _registered = true;
        // The final true makes the handler run even for events that are already handled, but
        // Handle returns at once on those.
        EventManager.RegisterClassHandler(
            typeof(Window),
            Mouse.PreviewMouseWheelEvent,
            (MouseWheelEventHandler)Handle,
            true);
    }

    public static void Handle(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0 || SystemParameters.WheelScrollLines == 0) return;

        for (DependencyObject? o = e.OriginalSource as DependencyObject; o != null; o = Parent(o))
        {
            // An open ComboBox dropdown keeps its own wheel behaviour, so the event is left alone.
            if (o is ComboBox { IsDropDownOpen: true }) return;

            // The 0.1 tolerance counts a viewer within a tenth of a unit of its end as unable to
            // scroll, so the search moves on to an outer viewer.
            if (o is ScrollViewer sv && sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled &&
                (e.Delta < 0 ? sv.VerticalOffset < sv.ScrollableHeight - 0.1 : sv.VerticalOffset > 0.1))
            {
                var wheelLines = SystemParameters.WheelScrollLines;
                // A negative WheelScrollLines setting means page-at-a-time scrolling.
                if (wheelLines < 0)
                {
                    if (e.Delta < 0) sv.PageDown(); else sv.PageUp();
                }
                else if (!sv.CanContentScroll)
                {
                    // One wheel notch is 120 delta units. For example, Delta -120 with 3 lines
                    // raises the offset by 1 × 3 × 16 = 48.
                    sv.ScrollToVerticalOffset(sv.VerticalOffset - (e.Delta / 120.0 * wheelLines * 16.0));
                }
                else
                {
                    // Sub-notch delta is stored per viewer and reset when direction changes. For
                    // example, two +60 events give a total of 120 on the second event, so LineUp
                    // runs 3 times and the remainder is 0.
                    var r = (int)sv.GetValue(RemainderProperty);
                    if (Math.Sign(r) != Math.Sign(e.Delta)) r = 0;
                    var total = r + e.Delta;
                    sv.SetValue(RemainderProperty, total % 120);
                    for (int i = 0; i < Math.Abs(total / 120) * wheelLines; i++)
                    {
                        if (total < 0) sv.LineDown();
                        else sv.LineUp();
                    }
                }

                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Content elements use their content parent, then their logical parent, and stop at null.
    /// Visuals use the visual tree, and anything else uses the logical tree.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject child)
    {
        if (child is ContentElement ceNested)
        {
            if (ContentOperations.GetParent(ceNested) is { } docParent)
                return docParent;

            if (ceNested is FrameworkContentElement fce && fce.Parent != null)
                return fce.Parent;

            return null;
        }

        return child is Visual or Visual3D
            ? VisualTreeHelper.GetParent(child)
            : LogicalTreeHelper.GetParent(child);
    }
}

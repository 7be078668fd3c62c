/*
 * Creates a button whose text and tooltip are both the label, runs the given action on each click,
 * appends it to the panel and returns it.
 */
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

internal static partial class TextFillEditor
{
    internal static Button AddAction(Panel panel, string label, Action click)
    {
        var button = new Button { Content = label, ToolTip = label, Margin = new Thickness(0, 3, 6, 3), Padding = new Thickness(10, 6, 10, 6) };
        // Sender and event arguments are discarded, so the action runs without them.
        button.Click += (_, _) => click();
        panel.Children.Add(button);
        return button;
    }
}

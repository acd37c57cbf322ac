using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Clip.Ui;

/// Screen readers say a button by its AutomationProperties.Name: give every button without one its own text,
/// else its tooltip, else the name of its icon.
public static class Access
{
    public static void Name(DependencyObject root)
    {
        if (root is ButtonBase b && string.IsNullOrEmpty(AutomationProperties.GetName(b))
            && (Text(b.Content) ?? (b.ToolTip is ToolTip t ? t.Content : b.ToolTip) as string ?? (b.Content as FrameworkElement)?.Tag as string) is { Length: > 0 } name)
            AutomationProperties.SetName(b, name.Replace("_", ""));
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) Name(child);
    }

    /// The words shown in a piece of content (a string, text blocks, or panels of them), or null when there are none.
    static string? Text(object? content) => content switch
    {
        string s => s.Trim(),
        TextBlock t => t.Text.Trim(),
        AccessText a => a.Text.Trim(),
        DependencyObject d => string.Join(" ", LogicalTreeHelper.GetChildren(d).OfType<object>().Select(Text).Where(x => !string.IsNullOrEmpty(x))) is { Length: > 0 } s ? s : null,
        _ => null,
    } is { Length: > 0 } text ? text : null;
}

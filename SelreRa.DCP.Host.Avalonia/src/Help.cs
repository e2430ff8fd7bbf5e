/*
 * Attaches a help topic string to any control and finds the nearest one by walking from a visual
 * up through its visual parents, returning null once the root is passed without a topic.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// Context-sensitive help: a Topic attached to a control, resolved up
/// the visual tree.
/// </summary>
public static class Help
{
  public static readonly AttachedProperty<string?> TopicProperty =
      AvaloniaProperty.RegisterAttached<Control, string?>(
          "Topic", typeof(Help));

  public static void SetTopic(Control c, string? v)
      => c.SetValue(TopicProperty, v);

  public static string? GetTopic(Control c) => c.GetValue(TopicProperty);

  public static string? Resolve(Visual? v)
  {
    while (v is not null)
    {
      if (v is Control c)
      {
        string? t = GetTopic(c);
        // An empty topic counts as unset, so it does not stop the walk.
        if (!string.IsNullOrEmpty(t)) return t;
      }
      v = v.GetVisualParent();
    }
    return null;
  }
}

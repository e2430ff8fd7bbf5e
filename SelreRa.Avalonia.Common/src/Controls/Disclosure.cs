using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Controls;

/// <summary>
/// The progressive-disclosure control: a heading and a one-line summary that, expanded, show the rest in place.
/// A <see cref="ContentControl"/> whose template is a trigger (a <see cref="ToggleButton"/> carrying header,
/// summary and reveal chevron) above a <see cref="ContentPresenter"/> holding the content, shown while
/// <see cref="IsExpanded"/> holds.
/// </summary>
/// <remarks>
/// A ToggleButton plus content, <b>not</b> <see cref="Expander"/>.
/// </remarks>
public sealed class Disclosure : ContentControl
{
	/// <summary>Summary, the aside in the trigger.</summary>
	public static readonly StyledProperty<string?> SummaryProperty =
		AvaloniaProperty.Register<Disclosure, string?>(nameof(Summary));

	/// <summary><c>true</c> while the content is revealed.</summary>
	public static readonly StyledProperty<bool> IsExpandedProperty =
		AvaloniaProperty.Register<Disclosure, bool>(nameof(IsExpanded), defaultBindingMode: BindingMode.TwoWay);

	/// <summary>The trigger's tooltip.</summary>
	public static readonly StyledProperty<string?> TipProperty =
		AvaloniaProperty.Register<Disclosure, string?>(nameof(Tip));

	/// <summary>Header, the section's name.</summary>
	public static readonly StyledProperty<string?> HeaderProperty =
		AvaloniaProperty.Register<Disclosure, string?>(nameof(Header));

	/// <summary>Header, the section's name.</summary>
	public string? Header
	{
		get => GetValue(HeaderProperty);
		set => SetValue(HeaderProperty, value);
	}

	/// <summary>Summary, the aside in the trigger.</summary>
	public string? Summary
	{
		get => GetValue(SummaryProperty);
		set => SetValue(SummaryProperty, value);
	}

	/// <summary><c>true</c> while the content is revealed.</summary>
	public bool IsExpanded
	{
		get => GetValue(IsExpandedProperty);
		set => SetValue(IsExpandedProperty, value);
	}

	/// <summary>The trigger's tooltip.</summary>
	public string? Tip
	{
		get => GetValue(TipProperty);
		set => SetValue(TipProperty, value);
	}

	/// <summary>Initializes a new instance of the <see cref="Disclosure"/> class.</summary>
	public Disclosure()
	{
		// The template is built in code, so styles reach its parts only through the class names
		// added here.
		Template = new FuncControlTemplate<Disclosure>((owner, scope) =>
		{
			var chevron = new TextBlock { Text = "▶", VerticalAlignment = VerticalAlignment.Center };
			chevron.Classes.Add("chev");
			chevron.Classes.Add("disclose-chev");

			var head = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
			head.Classes.Add("disclose-head");
			head.Bind(TextBlock.TextProperty, new Binding(nameof(Header)) { Source = owner });

			// The summary sits in the star column, the only one that yields width, so a long
			// summary trims with an ellipsis before header or chevron do.
			var sum = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
			sum.Classes.Add("disclose-sum");
			sum.Bind(TextBlock.TextProperty, new Binding(nameof(Summary)) { Source = owner });
			// An empty or null summary hides the block, so the star column holds nothing and no
			// gap follows the header.
			sum.Bind(TextBlock.IsVisibleProperty, new Binding(nameof(Summary))
			{
				Source = owner,
				Converter = StringConverters.IsNotNullOrEmpty
			});

			var grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
				ColumnSpacing = 8
			};
			Grid.SetColumn(chevron, 0);
			Grid.SetColumn(head, 1);
			Grid.SetColumn(sum, 2);
			grid.Children.Add(chevron);
			grid.Children.Add(head);
			grid.Children.Add(sum);

			var trigger = new ToggleButton
			{
				Content = grid,
				HorizontalContentAlignment = HorizontalAlignment.Left
			};
			trigger.Classes.Add("disclose");
			// Two-way, so a click on the trigger writes back to IsExpanded and from there to any
			// two-way binding on it.
			trigger.Bind(ToggleButton.IsCheckedProperty,
				new Binding(nameof(IsExpanded)) { Source = owner, Mode = BindingMode.TwoWay });
			// Screen readers announce the trigger by the header text, since its content is a grid
			// rather than a string.
			trigger.Bind(AutomationProperties.NameProperty,
				new Binding(nameof(Header)) { Source = owner });
			trigger.Bind(ToolTip.TipProperty,
				new Binding(nameof(Tip)) { Source = owner });

			// Content goes through this presenter rather than the trigger, so it stays in the tree
			// while collapsed and is only hidden.
			var presenter = new ContentPresenter
			{
				Name = "PART_ContentPresenter"
			};
			presenter.Bind(ContentPresenter.ContentProperty, new Binding(nameof(Content)) { Source = owner });
			// Hidden content takes no layout space, so the stack shrinks to the trigger alone when
			// collapsed.
			presenter.Bind(IsVisibleProperty, new Binding(nameof(IsExpanded)) { Source = owner });
			// Registered under the name ContentControl looks for, so it treats this presenter as
			// its own.
			scope.Register("PART_ContentPresenter", presenter);

			var stack = new StackPanel { Spacing = 4 };
			stack.Children.Add(trigger);
			stack.Children.Add(presenter);
			return stack;
		});
	}
}

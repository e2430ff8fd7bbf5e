using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using SelreRa.Avalonia.Common.Interaction;
using SelreRa.Core.Review;

namespace SelreRa.Avalonia.Common;

public static class ReviewerSheet
{
  public const string TabReviewer = "reviewer";
  public const string TabRoster = "roster";

  /// <summary>
  /// The combo's last line. Choosing it turns the combo into the blank form
  /// below it, and saving adds the new person rather than renaming anyone.
  /// </summary>
  public const string NewReviewer = "Add a new reviewer…";

  /// <summary>
  /// Who is reviewing, the people on this Mac, archiving and restoring them,
  /// and the roster file that moves among machines.
  /// </summary>
  /// <param name="Window">The open sheet.</param>
  /// <param name="TabReviewerButton">The reviewer tab control.</param>
  /// <param name="TabRosterButton">The roster tab control.</param>
  /// <param name="ReviewerPage">The reviewer tab's content.</param>
  /// <param name="RosterPage">The roster tab's content.</param>
  /// <param name="Who">Who is reviewing, choose an existing person, or "Add a new reviewer…".</param>
  /// <param name="Name">Name field.</param>
  /// <param name="Role">Role field.</param>
  /// <param name="Company">Company field.</param>
  /// <param name="Email">Email field, optional.</param>
  /// <param name="Initials">Initials field, optional.</param>
  /// <param name="CanApprove">May this person sign approvals. A guard, not a lock.</param>
  /// <param name="Problem">The reason a save was refused. What was typed is kept.</param>
  /// <param name="Save">Saves this person and makes them the reviewer.</param>
  /// <param name="Cancel">Closes without changing who is reviewing; on the roster form, goes back to the roster.</param>
  /// <param name="Done">Closes the roster tab. Its actions have already taken effect.</param>
  /// <param name="People">The roster, archived included.</param>
  /// <param name="Edit">Changes this person's details. Who is reviewing does not change.</param>
  /// <param name="Archive">Takes this person off the lists. Nothing is deleted.</param>
  /// <param name="Restore">Puts an archived person back. They reappear in every list.</param>
  /// <param name="Delete">Deletes an archived person for good, when nothing on this Mac names them.</param>
  /// <param name="Export">Saves the roster as a file.</param>
  /// <param name="Import">Reads a roster file, showing what it will add and change first.</param>
  /// <param name="AddPerson">Opens the roster tab's form empty. Who is reviewing does not change.</param>
  /// <param name="InRosterMode">True while the roster tab's form is open.</param>
  /// <param name="Said">What the last roster action did.</param>
  /// <param name="ShowTab">Switches tabs without clicking.</param>
  /// <param name="TrySave">Saves the reviewer tab as if Save was pressed.</param>
  public sealed class Parts
  {
    public required Window Window { get; init; }
    public required Button TabReviewerButton { get; init; }
    public required Button TabRosterButton { get; init; }
    public required Control ReviewerPage { get; init; }
    public required Control RosterPage { get; init; }
    public required ComboBox Who { get; init; }
    public required TextBox Name { get; init; }
    public required TextBox Role { get; init; }
    public required TextBox Company { get; init; }
    public required TextBox Email { get; init; }
    public required TextBox Initials { get; init; }
    public required CheckBox CanApprove { get; init; }
    public required TextBlock Problem { get; init; }
    public required Button Save { get; init; }
    public required Button Cancel { get; init; }
    public required Button Done { get; init; }
    public required ListBox People { get; init; }
    public required Button Edit { get; init; }
    public required Button Archive { get; init; }
    public required Button Restore { get; init; }
    public required Button Delete { get; init; }
    public required Button Export { get; init; }
    public required Button Import { get; init; }
    public required Button AddPerson { get; init; }
    public required Func<bool> InRosterMode { get; init; }
    public required TextBlock Said { get; init; }
    public required Action<string> ShowTab { get; init; }
    public required Func<bool> TrySave { get; init; }
  }

  public static async Task ShowAsync(
    Window owner, ReviewerSheetHost host, string startTab = TabReviewer)
  {
    var p = Build(host, startTab);

    // Taller than the screen made the bottom buttons unreachable; a sheet
    // must fit its owner or every control on it is a dead end.
    try
    {
      var screen = owner.Screens?.ScreenFromVisual(owner);
      if (screen is not null)
      {
        // Working area is in device pixels; dividing by scaling gives window units. The floor of
        // 400 keeps the sheet usable if the screen reports a tiny or odd size. For a 1600-pixel
        // area at scaling 2, the cap is 800 − 24 = 776.
        p.Window.MaxHeight = Math.Max(
          400, screen.WorkingArea.Height / Math.Max(1, screen.Scaling) - 24);
      }
    }
    catch
    {
    }

    NativeMenu.SetMenu(p.Window, new NativeMenu());
    p.Window.Opened += (_, _) =>
    {
      p.Name.Focus();
    };
    // Both scopes end when the dialog closes, including when ShowDialog throws.
    using (host.EnterModal())
    using (ModalOwnerShield.Enter(owner))
    {
      await p.Window.ShowDialog(owner);
    }
  }

  /// <summary>One roster line for the combo and the roster list.</summary>
  public static string Line(Reviewer r)
  {
    return r.Display + (r.Initials.Length > 0 ? "  ·  " + r.Initials : "");
  }

  /// <summary>
  /// The combo's rows in roster order, then the "Add a new reviewer…" row.
  /// A duplicated display name is suffixed so the value means one person.
  /// Pure, so a test can put two people of one name in one roster and assert the labels.
  /// </summary>
  public static IReadOnlyList<(string Label, Reviewer? Person)> Choices(ReviewerRoster roster)
  {
    var seen = new HashSet<string>(StringComparer.Ordinal);
    var rows = new List<(string, Reviewer?)>();
    foreach (var r in roster.InOrder(includeArchived: false))
    {
      var label = r.Display;
      // The loop tries "Name", then "Name (2)", "Name (3)" until the set accepts one, so a third
      // "Ana" becomes "Ana (3)". The combo's value is its label, and byLabel maps label to person,
      // so a repeated label would point at only one of them.
      for (int n = 2; !seen.Add(label); n++) label = r.Display + " (" + n + ")";
      rows.Add((label, r));
    }

    rows.Add((NewReviewer, null));
    return rows;
  }

  /// <summary>The roster tab's rows: active first in roster order, archived after.</summary>
  public static IReadOnlyList<Reviewer> Rows(ReviewerRoster roster)
  {
    // OrderBy is stable, so each group keeps roster order; false sorts before true, so active
    // people come first.
    return roster.InOrder(includeArchived: true).OrderBy(r => r.Archived).ToList();
  }

  /// <summary>
  /// The word a person is marked with. Archived is local visibility, it is not a
  /// deletion and names on past reports are not rewritten, and saying so beside
  /// the row is what keeps someone from assuming otherwise.
  /// </summary>
  public static string RowTag(Reviewer r, string currentId)
  {
    if (r.Archived) return "archived";
    // An empty current id marks nobody, even a person whose id is also empty.
    return r.Id == currentId && currentId.Length > 0 ? "reviewing now" : "";
  }

  /// <summary>
  /// The roster tab's four buttons, from the person beside it. Archived people
  /// restore rather than Edit or Archive again; deletion stays behind its own
  /// confirmed route instead of turning Archive into a destructive shortcut.
  /// </summary>
  public static (bool Edit, bool Archive, bool Restore, bool Delete) RowActions(Reviewer? r)
  {
    // No selection disables all four; archived people may only restore or delete, active people
    // only edit or archive.
    return r is null ? (false, false, false, false)
      : r.Archived ? (false, false, true, true) : (true, true, false, false);
  }

  /// <summary>
  /// The roles already on this roster, in alphabetical order, for the Role hint. A
  /// hint to copy, not a list to choose from: the field stays free text.
  /// </summary>
  public static string RolesHint(ReviewerRoster roster)
  {
    var used = roster.Reviewers
      .Select(r => r.Role).Where(x => x.Length > 0)
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
      .ToList();
    // Only the first eight alphabetical roles are listed, with "…" when more exist. Roles that
    // differ only by case count once.
    return used.Count == 0 ? ""
      : "In use here: " + string.Join(", ", used.Take(8)) + (used.Count > 8 ? ", …" : "") + ".";
  }

  /// <summary>
  /// The sheet's foot: what the report's cover sheet will print as its sender.
  /// Makes the To/From line a promise rather than a surprise when the body is
  /// opened, by saying it where the name is typed.
  /// </summary>
  public static string CoverLine(string? from)
  {
    return !string.IsNullOrEmpty(from)
      ? "Reports you export now say From: " + from + "." : "";
  }

  /// <summary>
  /// The person the sheet opens on. The saved identity when there is one and they
  /// are still here; otherwise null, so the blank form opens as adding a reviewer
  /// rather than overwriting somebody they never meant to.
  /// </summary>
  public static Reviewer? StartPerson(ReviewerRoster roster, string currentId)
  {
    var current = currentId.Length > 0 ? roster.Find(currentId) : null;
    // An archived current person is treated like a missing one, so the sheet opens on the blank
    // form.
    return current is not null && !current.Archived ? current : null;
  }

  public static Parts Build(
    ReviewerSheetHost host, string startTab = TabReviewer)
  {
    TextBlock Hint(string text)
    {
      var hint = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
      hint.Classes.Add("formhint");
      return hint;
    }

    TextBlock Group(string text)
    {
      var group = new TextBlock { Text = text };
      group.Classes.Add("formgroup");
      return group;
    }

    TextBlock Intro(string text)
    {
      return new TextBlock
      {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = Tok.Size("Raldenix.FontSizeBody")
      };
    }
    // A button with its tooltip.
    Button Btn(string label, string tip)
    {
      var button = new Button { Content = label };
      ToolTip.SetTip(button, tip);
      return button;
    }

    Button Tab(string label, string tip)
    {
      var button = new Button { Content = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center } };
      button.Classes.Add("docktab");
      ToolTip.SetTip(button, tip);
      return button;
    }

    var roster = host.Roster;
    var gap = Tok.Double("Raldenix.Space.Related", 8);
    var pad = Tok.Double("Raldenix.Space.Panel", 16);
    var inset = Tok.Double("Raldenix.Space.Inset", 12);

    // The tabs. Two: the reviewer, and the roster behind them.
    var tabReviewer = Tab("REVIEWER", "Who is reviewing now, and their details.");
    var tabRoster = Tab("ROSTER", "Everyone who reviews on this Mac, and the roster file.");

    // The tab row sits above the page, under the title.
    var subtabs = new Border
    {
      Margin = new Thickness(16, 0, 16, 0),
      Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { tabReviewer, tabRoster } },
    };
    subtabs.Classes.Add("subtabs");

    // Adding a colleague or switching who is reviewing. The display name is the one
    // load-bearing field: it is what is written into every artefact the person
    // signs. Initials and email are optional, and say so.
    var who = new ComboBox
    {
      HorizontalAlignment = HorizontalAlignment.Stretch
    };
    ToolTip.SetTip(who, "Who is reviewing now.");
    var name = new TextBox();
    ToolTip.SetTip(name, "The name printed on what this person records.");
    var role = new TextBox
    {
      Watermark = "QC Supervisor"
    };
    ToolTip.SetTip(role, "Shown with the name on sign-offs and the cover sheet.");
    var company = new TextBox();
    ToolTip.SetTip(company, "Shown on sign-offs and at the top of the cover sheet.");
    var email = new TextBox();
    ToolTip.SetTip(email, "Optional. Shown on sign-offs and the cover sheet. Never given to an agent.");
    var initials = new TextBox();
    ToolTip.SetTip(initials, "Two or three letters for the Reviewer button. Each person has their own.");
    var canApprove = new CheckBox
    {
      Content = "May sign approvals"
    };
    ToolTip.SetTip(canApprove, "When off, signing an approval as this person asks “Sign anyway?” and the report notes it.");

    // Why a save was refused, where the message can be read and quoted.
    var problem = new TextBlock
    {
      TextWrapping = TextWrapping.Wrap,
      IsVisible = false,
      FontSize = Tok.Size("Raldenix.FontSizeBody")
    };
    var warn = Tok.Brush("Raldenix.WarnBrush");
    if (warn is not null)
      problem.Foreground = warn;
    ToolTip.SetTip(problem, "Why this person could not be saved. What you typed is kept.");
    var rolesHint = Hint("");
    var coverLine = Hint("");
    ToolTip.SetTip(coverLine, "What the report's cover sheet prints as its sender while this person is reviewing.");

    var form = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("120,*"),
      ColumnSpacing = pad,
      RowSpacing = inset
    };
    form.Classes.Add("form");
    var whoRow = Row("Reviewer", who);
    Row("Name", name);
    Row("Role", role, rolesHint);
    Row("Company", company);
    Row("Email", email, Hint("Optional."));
    Row("Initials", initials, Hint("Optional. Made from the name when left empty."));
    Row("Approvals", canApprove, Hint("A guard, not a lock. Signing an approval as someone not marked asks first."));

    // The reviewer tab. Who is reviewing, and the details of the person doing it.
    var reviewerPage = new StackPanel
    {
      Spacing = pad,
      Margin = SheetChrome.BodyMargin,
    };

    var reviewerIntro = Intro(
      "Choose who is reviewing, or add yourself. This name goes on every judgment, note, verdict and sign-off. It is not a login.");
    reviewerPage.Children.Add(reviewerIntro);
    reviewerPage.Children.Add(problem);
    reviewerPage.Children.Add(form);
    reviewerPage.Children.Add(coverLine);

    var people = new ListBox
    {
      Background = Brushes.Transparent,
      MaxHeight = 220,
      SelectionMode = SelectionMode.Single
    };
    AutomationProperties.SetName(people, "People on the roster");
    var peopleHost = new Border
    {
      Child = people
    };
    peopleHost.Classes.Add("formlist");
    var addPerson = Btn("Add person…", "Add a colleague to the roster. Who is reviewing does not change.");
    var edit = Btn("Edit…", "Change this person's details. Who is reviewing does not change.");
    var archive = Btn("Archive", "Take this person off the lists but keep them. What they recorded keeps their name. You can restore them.");
    var restore = Btn("Restore", "Bring this person back onto the roster.");
    var delete = Btn("Delete…", "Delete this person for good. Allowed only when no review on this Mac names them.");
    var export = Btn("Export…", "Save the roster as a file to give to colleagues.");
    var import = Btn("Import…", "Read a roster file. You see what it will add and change first. Nobody is removed.");

    var said = Hint("");
    said.IsVisible = false;
    ToolTip.SetTip(said, "What the last action on this tab did.");

    // The roster tab. Everyone here; the reviewer tab is who is reviewing, and this
    // is the list behind the combo there, for editing and moving among machines.
    var rosterPage = new StackPanel
    {
      Spacing = pad,
      Margin = SheetChrome.BodyMargin,
    };
    // The form that adds or edits a person is the same one the reviewer tab
    // carries, fed back through Save below so the two stacks are one form.
    rosterPage.Children.Add(Intro(
      "Everyone who reviews on this Mac. The roster is kept in the app's library. Share it with colleagues as a file."));
    rosterPage.Children.Add(new StackPanel
    {
      Spacing = gap,
      Children =
      {
        Group("PEOPLE"),
        peopleHost,

        new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap, Children = { addPerson, edit, archive, restore, delete } },
      }
    });
    rosterPage.Children.Add(new StackPanel
    {
      Spacing = gap,
      Children =
      {
        Group("ROSTER FILE"),
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap, Children = { export, import } },
        Hint("An import updates people already here and adds the rest.")
      }
    });
    rosterPage.Children.Add(said);

    // The footer carries SheetChrome's dialog buttons in the order every other
    // sheet uses (cancel before primary): Cancel closes the sheet, Save commits
    // and closes (or, mid-roster-edit, returns to the list), Done leaves the
    // roster tab. The row is fixed, so the page body scrolls above the footer.
    var cancel = SheetChrome.DialogButton("Cancel", true, false);
    var save = SheetChrome.DialogButton("Save", false, true);
    var done = SheetChrome.DialogButton("Done", true, false);
    ToolTip.SetTip(cancel, "Close without changing who is reviewing.");
    ToolTip.SetTip(save, "Save this person and make them the reviewer.");
    ToolTip.SetTip(done, "Close. Each action on this tab has already taken effect.");
    var footer = SheetChrome.Footer(cancel, save, done);

    var pages = new Panel { Children = { reviewerPage, rosterPage } };

    var root = new DockPanel();
    DockPanel.SetDock(subtabs, Dock.Top);
    DockPanel.SetDock(footer, Dock.Bottom);
    root.Children.Add(subtabs);
    root.Children.Add(footer);
    // The page scrolls under the footer, never behind it. Vertical only, so a
    // long role still wraps rather than widening the sheet.
    root.Children.Add(new ScrollViewer
    {
      Content = pages,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    });

    var win = SheetChrome.NewWindow("Reviewer", 620, root);

    var byLabel = new Dictionary<string, Reviewer>(StringComparer.Ordinal);
    var filling = false;
    var forRoster = false;
    var rosterEditId = "";
    var savedId = "";

    tabReviewer.Click += (_, _) => ShowTab(TabReviewer);
    tabRoster.Click += (_, _) => ShowTab(TabRoster);

    who.SelectionChanged += (_, _) =>
    {
      if (filling) return;
      Fill(ChosenInWho());
      UpdateSave();
    };
    name.TextChanged += (_, _) => UpdateSave();
    people.SelectionChanged += (_, _) => UpdateActions();
    save.Click += (_, _) => SaveAndClose();
    cancel.Click += (_, _) =>
    {
      if (forRoster) ShowTab(TabRoster);
      else win.Close();
    };
    addPerson.Click += (_, _) => OpenRosterForm(null);
    done.Click += (_, _) => win.Close();
    edit.Click += (_, _) =>
    {
      var r = SelectedPerson();
      // The button is already disabled for archived people; this check also covers a click that
      // arrives before UpdateActions runs.
      if (r is null || r.Archived) return;
      OpenRosterForm(r);
    };
    archive.Click += (_, _) =>
    {
      var r = SelectedPerson();
      if (r is null) return;
      roster.Archive(r.Id, DateTime.UtcNow);
      host.SaveRoster();
      Say(r.Name + " is archived. What they recorded keeps their name. Restore brings them back.");
      FillPeople(r.Id);
      Resync();
    };
    restore.Click += (_, _) =>
    {
      var r = SelectedPerson();
      if (r is null) return;
      roster.Restore(r.Id);
      host.SaveRoster();
      Say(r.Name + " is back on the roster.");
      FillPeople(r.Id);
      Resync();
    };

    // A file save or open is the app's own sheet and can run for minutes;
    // the page stays put and inert until it answers, and closing is refused so no
    // reply can land in a window nobody is watching.
    var busy = false;
    var statusBefore = "";
    // Closing is refused while busy. This also blocks Done and Escape until the save or open sheet
    // answers.
    win.Closing += (_, e) => { if (busy) e.Cancel = true; };

    delete.Click += async (_, _) =>
    {
      var r = SelectedPerson();
      // Delete runs only for archived people, matching RowActions; the host decides whether the
      // person is actually removed.
      if (r is null || !r.Archived) return;
      await RunBusy(async () =>
      {
        var gone = await host.DeleteAsync(win, r);
        SayAfter(gone ? r.Name + " is deleted from the roster." : r.Name + " stays archived.");
        FillPeople();
        Resync();
      });
    };
    export.Click += async (_, _) => await RunBusy(async () =>
    {
      await host.ExportAsync(win);
      SayAfter("");
    });
    import.Click += async (_, _) => await RunBusy(async () =>
    {
      await host.ImportAsync(win);
      SayAfter("");
      FillPeople();
      Resync();
      UpdateCover();
    });

    // Return across the whole sheet: Save on the form, Done on the roster.
    win.AddHandler(InputElement.KeyDownEvent, (_, e) =>
    {
      if (e.Key != Key.Enter && e.Key != Key.Return) return;
      // A focused button handles Enter itself.
      if (e.Source is Button and not ToggleButton) return;
      // Return is ignored while busy and while the combo's list is open, where it selects an item.
      if (busy || who.IsDropDownOpen) return;
      if (reviewerPage.IsVisible)
      {
        if (save.IsEnabled) SaveAndClose();
      }
      else
      {
        // Off the reviewer page only the roster list is showing, so Return acts as Done.
        win.Close();
      }
      e.Handled = true;
    }, RoutingStrategies.Tunnel, handledEventsToo: false);

    // The current identity can name someone no longer on this roster, because
    // identity and roster are different files. Following it blindly would save
    // the reviewer tab as that departed id and silently resurrect a deleted
    // roster person. Fall back to the typed identity instead.
    var start = StartPerson(roster, host.CurrentId());
    FillWho(start?.Id);
    // Typed details fill the form only when no roster person is found.
    Fill(start, start is null ? host.Typed() : null);
    UpdateCover();
    UpdateSave();
    ShowTab(startTab);

    return new Parts
    {
      Window = win,
      TabReviewerButton = tabReviewer,
      TabRosterButton = tabRoster,
      ReviewerPage = reviewerPage,
      RosterPage = rosterPage,
      Who = who,
      Name = name,
      Role = role,
      Company = company,
      Email = email,
      Initials = initials,
      CanApprove = canApprove,
      Problem = problem,
      Save = save,
      Cancel = cancel,
      Done = done,
      People = people,
      Edit = edit,
      Archive = archive,
      Restore = restore,
      Delete = delete,
      Export = export,
      Import = import,
      Said = said,
      ShowTab = ShowTab,
      TrySave = TrySave,
      AddPerson = addPerson,
      InRosterMode = () => forRoster
    };

    // One labelled row of the form: the label on the left, the field and its hints on the right.
    (Control Label, Control Input) Row(string label, Control input, params Control[] under)
    {
      int row = form.RowDefinitions.Count;
      form.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
      var head = new TextBlock { Text = label + ":", VerticalAlignment = VerticalAlignment.Top };
      head.Classes.Add("formlabel");
      Grid.SetRow(head, row);
      form.Children.Add(head);
      var cell = new StackPanel { Spacing = gap };
      cell.Children.Add(input);
      // A field that already has an accessible name keeps it; others take the row's label.
      if (input is TextBox or ComboBox && string.IsNullOrEmpty(AutomationProperties.GetName(input)))
        AutomationProperties.SetName(input, label);
      foreach (var extra in under)
        cell.Children.Add(extra);
      Grid.SetRow(cell, row);
      Grid.SetColumn(cell, 1);
      form.Children.Add(cell);
      return (head, cell);
    }

    void Say(string text)
    {
      said.Text = text;
      said.IsVisible = text.Length > 0;
      host.Status(text);
    }

    void FillWho(string? selectId)
    {
      // While filling is set, SelectionChanged returns early, so resetting ItemsSource and
      // SelectedIndex does not overwrite what is being typed in the form.
      filling = true;
      byLabel.Clear();
      foreach (var (label, person) in Choices(roster))
      {
        if (person is not null) byLabel[label] = person;
      }
      // The labels are rebuilt from byLabel's keys rather than from Choices, so they must stay
      // unique; the "Add a new reviewer…" row is appended last and never has a person behind it.
      var labels = byLabel.Keys.Append(NewReviewer).ToList();
      who.ItemsSource = labels;
      var chosen = NewReviewer;
      if (!string.IsNullOrEmpty(selectId))
      {
        var hit = byLabel.FirstOrDefault(kv => kv.Value.Id == selectId);
        if (hit.Key is not null) chosen = hit.Key;
      }
      // When selectId is empty or no active person has that id, the combo lands on "Add a new
      // reviewer…", so a save adds a person instead of renaming whoever was first.
      who.SelectedIndex = labels.IndexOf(chosen);
      filling = false;
      var hint = RolesHint(roster);
      rolesHint.Text = hint;
      rolesHint.IsVisible = hint.Length > 0;
    }

    Reviewer? ChosenInWho()
    {
      return who.SelectedItem is string label && byLabel.TryGetValue(label, out var r) ? r : null;
    }

    void Fill(Reviewer? r, ReviewerIdentity? typed = null)
    {
      name.Text = r?.Name ?? typed?.Name ?? "";
      role.Text = r?.Role ?? typed?.Role ?? "";
      company.Text = r?.Company ?? typed?.Company ?? "";
      email.Text = r?.Email ?? typed?.Email ?? "";
      initials.Text = r?.Initials ?? "";
      // A new form starts with approvals allowed.
      canApprove.IsChecked = r?.CanApprove ?? true;
      problem.IsVisible = false;
    }

    void UpdateSave()
    {
      // Save is enabled on a trimmed name alone; everything else is checked by Validate on save.
      save.IsEnabled = (name.Text ?? "").Trim().Length > 0;
    }

    void UpdateCover()
    {
      var line = CoverLine(host.CoverFrom());
      coverLine.Text = line;
      coverLine.IsVisible = line.Length > 0;
    }

    void FillPeople(string? selectId = null)
    {
      var currentId = host.CurrentId();
      // When no id is given, the selection is kept across the rebuild by the id stored in each
      // item's Tag; if that person is gone, the first row is selected, or nothing when the list is
      // empty.
      selectId ??= (people.SelectedItem as ListBoxItem)?.Tag as string;
      var items = new List<ListBoxItem>();
      foreach (var r in Rows(roster))
      {
        var tag = RowTag(r, currentId);
        var text = new TextBlock
        {
          Text = Line(r) + (tag.Length > 0 ? "   (" + tag + ")" : ""),
          TextTrimming = TextTrimming.CharacterEllipsis,
          FontSize = Tok.Size("Raldenix.FontSizeBody")
        };
        if (r.Archived)
        {
          var dim = Tok.Brush("Raldenix.TextDimBrush");
          if (dim is not null) text.Foreground = dim;
        }
        var item = new ListBoxItem { Content = text, Tag = r.Id };
        ToolTip.SetTip(item,
          Line(r)
          + (r.Email.Length > 0 ? ", " + r.Email : "")
          + (r.CanApprove ? "" : ". Not marked to sign approvals")
          + (tag.Length > 0 ? ". " + char.ToUpperInvariant(tag[0]) + tag.Substring(1) : "")
          + ".");
        items.Add(item);
      }
      people.ItemsSource = items;
      people.SelectedItem = items.FirstOrDefault(i => (i.Tag as string) == selectId) ?? items.FirstOrDefault();
      UpdateActions();
    }

    Reviewer? SelectedPerson()
    {
      return (people.SelectedItem as ListBoxItem)?.Tag is string id ? roster.Find(id) : null;
    }

    void UpdateActions()
    {
      var (canEdit, canArchive, canRestore, canDelete) = RowActions(SelectedPerson());
      edit.IsEnabled = canEdit;
      archive.IsEnabled = canArchive;
      restore.IsEnabled = canRestore;
      delete.IsEnabled = canDelete;
      // Export needs at least one person, archived included, since Reviewers holds everyone.
      export.IsEnabled = roster.Reviewers.Count > 0;
    }

    // After the roster changed: keep the combo's person if they are still active,
    // otherwise fall back to the saved identity.
    void Resync()
    {
      // The person is looked up again by id because an archive, restore, delete or import can
      // replace or hide the object the combo was holding.
      var chosen = ChosenInWho();
      var still = chosen is not null ? roster.Find(chosen.Id) : null;
      var keep = still is not null && !still.Archived ? still : StartPerson(roster, host.CurrentId());
      FillWho(keep?.Id);
      // The fields are refilled only when the person changes, so an edit in progress on the
      // reviewer tab survives a roster action that left that person active.
      if (keep?.Id != chosen?.Id)
      {
        Fill(keep);
        UpdateSave();
      }
    }

    void OpenRosterForm(Reviewer? r)
    {
      forRoster = true;
      rosterEditId = r?.Id ?? "";
      Fill(r);
      UpdateSave();
      // The combo is hidden on the roster form because the id comes from rosterEditId there, not
      // from the combo.
      whoRow.Label.IsVisible = whoRow.Input.IsVisible = false;
      coverLine.IsVisible = false;
      reviewerIntro.Text = r is null
        ? "Add a person to the roster. Who is reviewing does not change."
        : "Change " + r.Name + "'s details. Who is reviewing does not change.";
      save.Content = "Save to Roster";
      ToolTip.SetTip(save, "Save this person on the roster. Who is reviewing does not change.");
      ToolTip.SetTip(cancel, "Back to the roster without saving.");
      reviewerPage.IsVisible = true;
      rosterPage.IsVisible = false;
      cancel.IsVisible = save.IsVisible = true;
      done.IsVisible = false;
      // Only one of Save and Done is the default button, so Return has one target.
      save.IsDefault = true;
      done.IsDefault = false;
      name.Focus();
    }

    void CloseRosterForm()
    {
      if (!forRoster) return;
      forRoster = false;
      rosterEditId = "";
      whoRow.Label.IsVisible = whoRow.Input.IsVisible = true;
      reviewerIntro.Text =
        "Choose who is reviewing, or add yourself. This name goes on every judgment, note, verdict and sign-off. It is not a login.";
      save.Content = "Save";
      ToolTip.SetTip(save, "Save this person and make them the reviewer.");
      ToolTip.SetTip(cancel, "Close without changing who is reviewing.");
      var current = StartPerson(roster, host.CurrentId());
      FillWho(current?.Id);
      Fill(current, current is null ? host.Typed() : null);
      UpdateCover();
      UpdateSave();
    }

    void ShowTab(string tab)
    {
      // Switching tabs always leaves the roster form first, which puts the combo back and refills
      // the form from the saved identity, so a half-finished roster edit never reaches the
      // reviewer tab.
      CloseRosterForm();
      bool reviewer = tab != TabRoster;
      reviewerPage.IsVisible = reviewer;
      rosterPage.IsVisible = !reviewer;
      tabReviewer.Classes.Set("active", reviewer);
      tabRoster.Classes.Set("active", !reviewer);
      cancel.IsVisible = reviewer;
      save.IsVisible = reviewer;
      done.IsVisible = !reviewer;
      save.IsDefault = reviewer;
      done.IsDefault = !reviewer;
      // The list is rebuilt on every visit to the roster tab so the "reviewing now" tag follows
      // the current identity.
      if (!reviewer) FillPeople();
    }

    bool TrySave()
    {
      var chosen = ChosenInWho();
      var typed = new Reviewer
      {
        Id = forRoster ? rosterEditId : chosen?.Id ?? "",
        Name = name.Text ?? "",
        Role = role.Text ?? "",
        Company = company.Text ?? "",
        Email = email.Text ?? "",
        Initials = initials.Text ?? "",
        CanApprove = canApprove.IsChecked == true
      };
      var check = roster.Validate(typed);
      if (!check.Ok)
      {
        // What was typed stays in the fields; only the message is shown, and the caller keeps the
        // sheet open because this returns false.
        problem.Text = check.Message;
        problem.IsVisible = true;
        return false;
      }
      // This is read before Upsert and before the id could change, and only for an existing person
      // edited from the roster. Editing the person who is reviewing now re-chooses them so the
      // saved identity carries the new details; other roster edits leave the reviewer alone.
      bool editingCurrent = forRoster && rosterEditId.Length > 0 && rosterEditId == host.CurrentId();
      var saved = roster.Upsert(typed);
      savedId = saved.Id;
      host.SaveRoster();
      if (editingCurrent) host.Choose(saved);
      if (forRoster)
      {
        Say(rosterEditId.Length > 0
          ? saved.Name + "'s details are saved."
          : saved.Name + " is on the roster. Who is reviewing has not changed.");
        return true;
      }
      host.Choose(saved);
      host.Status("Reviewer: " + saved.Display + ".");
      return true;
    }

    void SaveAndClose()
    {
      if (!TrySave()) return;
      if (forRoster)
      {
        // savedId is copied first because ShowTab closes the roster form and refills the form, and
        // the list should reopen on the person just saved.
        var id = savedId;
        ShowTab(TabRoster);
        FillPeople(id);
        return;
      }
      win.Close();
    }

    async Task RunBusy(Func<Task> work)
    {
      // A second click while work runs is dropped rather than queued, and the whole root is
      // disabled so nothing else can change the roster underneath it.
      if (busy) return;
      busy = true;
      root.IsEnabled = false;
      // The status is saved first so SayAfter can tell a message the host wrote during this work
      // from one that was already there.
      statusBefore = host.ReadStatus();
      try
      {
        await work();
      }
      catch (Exception ex)
      {
        // A failure is reported on the tab and in the host's status instead of escaping an async
        // click handler; finally still re-enables the sheet.
        Say("That did not finish: " + ex.Message);
      }
      finally
      {
        busy = false;
        root.IsEnabled = true;
      }
    }

    // Shows what the host reported during the work, or the fallback when it said nothing new.
    void SayAfter(string fallback)
    {
      var status = host.ReadStatus();
      // An unchanged status is treated as saying nothing new. For export and import the fallback
      // is empty, so the line hides when the host reported nothing.
      said.Text = status.Length > 0 && status != statusBefore ? status : fallback;
      said.IsVisible = said.Text.Length > 0;
    }
  }
}

using System;

namespace SelreRa.Avalonia.Common.Controls;

/// <summary>
/// The state and the rules of a <see cref="ColourField"/>, with no toolkit behind them, so
/// every question of where a picked colour goes can be asked without staring at a screen.
///
/// One colour has three spellings here: the colour itself, the code the user types, and
/// where it sits in the spectrum. A change made because of another has to stop there, or
/// what the user wrote is reformatted out from under them or the square moves on a code
/// they have not finished typing.
/// </summary>
public sealed class ColourFieldModel
{
    private string _text;

    /// <param name="initial">The colour it starts on.</param>
    public ColourFieldModel(Rgb initial = default)
    {
        Colour = initial;
        Before = initial;
        _text = ColourMath.Format(initial);
        // The default Hsv passed in is the previous position used as a hint. Here there is no
        // earlier cursor for it to draw on.
        Position = ColourMath.ToHsv(initial, default);
    }

    /// <summary>The colour changed, however it was changed.</summary>
    public event Action? ColourChanged;
    /// <summary>The code the user sees changed.</summary>
    public event Action? TextChanged;

    /// <summary>The chosen colour.</summary>
    public Rgb Colour { get; private set; }

    /// <summary><see cref="Colour"/> as <c>#RRGGBB</c>, which is what it is stored as.</summary>
    public string ColourText => ColourMath.Format(Colour);

    /// <summary>Where the square cursor sits, and the hue slider with it.</summary>
    public Hsv Position { get; private set; }

    /// <summary>The code as it is in the box, which can be mid-typing and so not be any color.</summary>
    public string Text { get => _text; set => SetText(value); }
    /// <summary>Whether <see cref="Text"/> is a colour the picker would use.</summary>
    public bool IsTextValid => ColourMath.TryParse(_text, out _);

    /// <summary>Whether the picker is open.</summary>
    public bool IsPickerOpen { get; private set; }
    /// <summary>The colour the picker opened on, for Cancel to put back.</summary>
    public Rgb Before { get; private set; }

    /// <summary>
    /// Sets the code the user typed. A valid code that is not the current colour sets that
    /// colour and puts the square where it is. An invalid one is kept as typed, and nothing
    /// else changes. True when the colour changed.
    /// </summary>
    public bool SetText(string? text)
    {
        text ??= "";
        // Setting the same text again is not a change: no event is raised and false is returned.
        // This keeps the field's echo of a model change from looping back.
        if (text == _text) return false;
        _text = text;
        // TextChanged fires for every edit, valid or not, so the box keeps the user's partial code
        // exactly as typed.
        TextChanged?.Invoke();
        // An invalid code stops here and leaves the colour and Position untouched. A valid one
        // passes the current Position as a hint, so the square stays where it can when the code
        // says the same colour.
        return ColourMath.TryParse(text, out var c) && SetColour(c, ColourMath.ToHsv(c, Position));
    }

    /// <summary>
    /// Puts the code back the way the colour spells it, for when the user takes their hands
    /// off it with something the code did not say. False when it already says it.
    /// </summary>
    public bool Commit()
    {
        var canonical = ColourText;
        // Commit does nothing when the text is already canonical, so calling it on every focus
        // loss and Enter costs nothing.
        if (_text == canonical) return false;
        _text = canonical;
        TextChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// A pick from the spectrum: a colour, and the cursor where it was picked rather than
    /// where the colour round trips to. True when the colour changed.
    /// </summary>
    public bool Pick(Hsv position)
    {
        // The position is clamped before use. For example, H 365, S 1.2, V -0.1 becomes 360, 1, 0,
        // so the cursor never lands off the pad.
        position = new Hsv(Math.Clamp(position.H, 0, 360), Math.Clamp(position.S, 0, 1), Math.Clamp(position.V, 0, 1));
        return SetColourAndText(ColourMath.ToRgb(position), position);
    }

    /// <summary>Opens the picker on the current colour. <see cref="IsPickerOpen"/> is true until <see cref="Done"/> or <see cref="Cancel"/>.</summary>
    public void Open()
    {
        // Before is taken before Commit, but Commit only respells the text, so Before is still the
        // colour on screen.
        Before = Colour;
        IsPickerOpen = true;
        // The picker opens with the code spelled as the colour. Any half-typed text is replaced at
        // this point.
        Commit();
    }

    /// <summary>
    /// Puts the code and the square back to the colour that was there when the picker opened,
    /// without closing it.
    /// </summary>
    public bool Revert() => SetColourAndText(Before, ColourMath.ToHsv(Before, Position));

    /// <summary>
    /// The picker went away with Cancel, or with Esc, which is Cancel: the colour is what it
    /// was when it opened, in every place it is said.
    /// </summary>
    public bool Cancel()
    {
        var changed = Revert();
        // Revert runs before the flag is cleared, so listeners to its events still see the picker
        // as open.
        IsPickerOpen = false;
        return changed;
    }

    /// <summary>The picker went away with the Done button, Return, or a click outside it.</summary>
    public void Done()
    {
        // The flag is cleared first, so a Commit listener sees the picker already closed.
        IsPickerOpen = false;
        Commit();
    }

    // The code and the colour agree before the colour is announced: a listener that reads
    // both when the colour changes has to find two things telling the same story.
    private bool SetColourAndText(Rgb c, Hsv position)
    {
        // Format gives the canonical spelling. Text is only replaced when it differs, so a pick
        // that lands on the same code does not fire TextChanged.
        var text = ColourMath.Format(c);
        if (_text != text)
        {
            _text = text;
            TextChanged?.Invoke();
        }
        return SetColour(c, position);
    }

    private bool SetColour(Rgb c, Hsv position)
    {
        // Position is stored even when the colour is the same. Moving along a line of one colour,
        // such as the V = 0 edge, still moves the cursor.
        Position = position;
        // Equal colours return false and raise nothing, so setting a colour that is already there
        // never triggers a change.
        if (c == Colour) return false;
        Colour = c;
        ColourChanged?.Invoke();
        return true;
    }
}

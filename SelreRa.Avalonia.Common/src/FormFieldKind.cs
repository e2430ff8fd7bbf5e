namespace SelreRa.Avalonia.Common;

/// <summary>What control a form field is: one line of text, a multi-line box, a body box, a choice, a check box, a
/// timecode, or a group's title.</summary>
public enum FormFieldKind { Text, Multiline, Body, Choice, Check, Timecode, Group }

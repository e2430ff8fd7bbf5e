using System;
using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>A number box with steppers, held to its range, empty when the value is unknown.</summary>
public sealed class StepperBox : NumericUpDown
{
    protected override Type StyleKeyOverride => typeof(NumericUpDown);
}

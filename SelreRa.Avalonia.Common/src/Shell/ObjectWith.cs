using System;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>Configure an object in the expression that makes it.</summary>
public static class ObjectWith
{
    public static T With<T>(this T target, Action<T> configure)
    {
        configure(target);
        return target;
    }
}

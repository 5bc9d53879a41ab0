using TallaFen.Core;

namespace TallaFen.Models;

/// <summary>Нажатие мыши, которое показывает / прячет переключатель.</summary>
public sealed class MouseBinding
{
    /// <summary>"Left", "Right", "Middle", "X1" или "X2".</summary>
    public string Button { get; set; } = "Middle";
    public bool Ctrl { get; set; }
    public bool Shift { get; set; }
    public bool Alt { get; set; }
    public bool Double { get; set; }

    /// <summary>Текстом на текущем языке: «Ctrl + Средняя (колесо), двойной клик».</summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (Ctrl) parts.Add("Ctrl");
        if (Shift) parts.Add("Shift");
        if (Alt) parts.Add("Alt");
        // Keys MouseLeft, MouseRight, MouseMiddle, MouseX1, MouseX2.
        parts.Add(Loc.T("Mouse" + Button));
        var text = string.Join(" + ", parts);
        return Double ? text + ", " + Loc.T("DesktopClickDouble").ToLowerInvariant() : text;
    }

    /// <summary>То же нажатие: кнопка, модификаторы и двойной клик.</summary>
    public bool SameAs(MouseBinding other) =>
        Button == other.Button && Ctrl == other.Ctrl && Shift == other.Shift
        && Alt == other.Alt && Double == other.Double;
}

namespace TallaFen.Models;

/// <summary>
/// Своё имя окна: программа и кусок заголовка; Hwnd — последнее окно с этим именем,
/// ByProject — кусок заголовка есть имя проекта редактора.
/// </summary>
public sealed class NameRule
{
    public string App { get; set; } = "";
    public string AppTitle { get; set; } = "";
    public string Fragment { get; set; } = "";
    public string Name { get; set; } = "";
    public long Hwnd { get; set; }
    public bool ByProject { get; set; }
}

/// <summary>Закреплённое (или двойной ширины) окно: программа и кусок заголовка.</summary>
public sealed class PinRule
{
    public string App { get; set; } = "";
    public string Fragment { get; set; } = "";
}

/// <summary>Программа, окна которой никогда не показываются.</summary>
public sealed class Exclusion
{
    public string App { get; set; } = "";
    public string AppTitle { get; set; } = "";
}

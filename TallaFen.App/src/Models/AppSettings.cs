namespace TallaFen.Models;

/// <summary>
/// Всё, что хранится в settings.json. Имена свойств — ключи файла; лаунчер читает оттуда Language.
/// Значения по умолчанию — первый запуск.
/// </summary>
public sealed class AppSettings
{
    /// <summary>"auto" — язык Windows, "ru" или "en" — вручную.</summary>
    public string Language { get; set; } = "auto";
    public bool Autostart { get; set; }
    public bool ShowFab { get; set; } = true;
    public bool Tray { get; set; } = true;

    /// <summary>"None" — окно, "Top" или "Bottom" — лента у края монитора.</summary>
    public string Dock { get; set; } = "None";
    public string DockMonitor { get; set; } = "";
    public string DockDevice { get; set; } = "";
    /// <summary>Высота ленты в DIP; меньше 110 не бывает.</summary>
    public double DockHeight { get; set; } = 140;
    public bool DockReserve { get; set; }
    public bool HoverPreview { get; set; } = true;
    /// <summary>Размер превью при наведении, % рабочей области (30–90).</summary>
    public double HoverPreviewSize { get; set; } = 50;

    public bool Topmost { get; set; }
    public bool AutoHide { get; set; } = true;
    public bool CloseDuplicateFolders { get; set; }
    public double Aspect { get; set; } = 1.6;

    public bool BigTitles { get; set; }
    public bool AppFirst { get; set; }
    /// <summary>"full", "window" или "app".</summary>
    public string TitlePart { get; set; } = "full";
    /// <summary>Масштаб крупных названий, 0.5–2.</summary>
    public double TitleScale { get; set; } = 1.0;
    public string TitleColor { get; set; } = "#FFFFFF";
    public bool BigIcons { get; set; }
    /// <summary>Размер значка на плитке и в ленте, px (32–192).</summary>
    public double IconSize { get; set; } = 64;
    public double StripIconSize { get; set; } = 48;
    public bool TrayWindows { get; set; } = true;
    public bool TraySnapshots { get; set; }

    /// <summary>Где стоит окно переключателя; null — по центру, по умолчанию.</summary>
    public Placement? Window { get; set; }
    public FabSettings Fab { get; set; } = new();
    public bool Tuck { get; set; } = true;
    public bool HoverOpen { get; set; }
    public bool Snap { get; set; } = true;

    public bool FollowMouse { get; set; } = true;
    public bool KeepGrouped { get; set; } = true;
    public bool LiveMinimized { get; set; }
    public bool HideJunk { get; set; } = true;

    public bool CornerTopLeft { get; set; }
    public bool CornerTopRight { get; set; }
    public bool CornerBottomLeft { get; set; }
    public bool CornerBottomRight { get; set; }

    /// <summary>null — ещё не перенесены старые флаги (Settings.MigrateMouse).</summary>
    public List<MouseBinding>? MouseBindings { get; set; }
    /// <summary>Старые флаги жестов: читаются из прежних файлов и после миграции пишутся как null.</summary>
    public bool? MiddleClickGesture { get; set; }
    public bool? SideButtonsGesture { get; set; }
    /// <summary>Клик по пустому рабочему столу: "Off", "Single" или "Double".</summary>
    public string DesktopClick { get; set; } = "Off";

    public List<NameRule> Names { get; set; } = new();
    public List<PinRule> Pins { get; set; } = new();
    public List<PinRule> Wides { get; set; } = new();
    public List<Exclusion> Exclusions { get; set; } = new();
}

/// <summary>Где стоит кнопка у края: Side "L"/"R" — прижата, "" — свободно по X.</summary>
public sealed class FabSettings
{
    public string Side { get; set; } = "R";
    /// <summary>Доли свободной ширины и высоты рабочей области, 0–1.</summary>
    public double X { get; set; } = 1;
    public double Y { get; set; } = 0.5;
    public string Monitor { get; set; } = "";
    public string Device { get; set; } = "";
}

/// <summary>Положение окна переключателя в долях рабочей области монитора.</summary>
public sealed class Placement
{
    public string Device { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}

namespace TallaFen.Services;

/// <summary>
/// Percent is null when a stage reports no numeric progress.
/// </summary>
public sealed record UpdateProgress(UpdateStage Stage, string Text, double? Percent = null);

/// <summary>Последний выпуск на сайте.</summary>
public sealed class RemoteRelease
{
    public required string Version { get; init; }
    /// <summary>Строка для показа: версия и, если известна, дата сборки.</summary>
    public string Caption => string.IsNullOrWhiteSpace(Built) ? Version : Version + " · " + Built;
    public string Built { get; init; } = string.Empty;
    public string PackageUrl { get; init; } = "https://downloads.example/data/tallafen/tallafen.zip";
}

public enum UpdateStage { Checking, Downloading, Unpacking, Staging, Ready, Failed }

/// <summary>Состояние проверки обновлений для панели инструментов.</summary>
public enum UpdateCheckState { Idle, Checking, Available, UpToDate, Failed }

/// <summary>Шаг в журнале окна обновления.</summary>
public enum StepState { Waiting, Running, Done, Failed }

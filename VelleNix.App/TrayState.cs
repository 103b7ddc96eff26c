namespace VelleNix.App;

/// <summary>Срез состояния, от которого зависит содержимое меню. Свежий срез на каждое открытие меню.</summary>
public sealed record TrayState(bool WindowVisible, bool AnyRunning, bool AnyPaused, bool AltSpeed,
    int DownloadLimit, int UploadLimit);

/// <summary>Пункт меню трея без привязки к WinForms — пригоден для проверки логики напрямую.</summary>
public sealed record TrayEntry(string Text, bool Enabled = true, bool Checked = false, bool Separator = false,
    Action? Invoke = null, IReadOnlyList<TrayEntry>? Children = null);

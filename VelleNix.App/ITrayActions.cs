namespace VelleNix.App;

/// <summary>Действия окна, вызываемые из трея — без зависимости от WPF, чтобы TrayIcon
/// (WinForms) не тянул за собой PresentationFramework.</summary>
public interface ITrayActions
{
    void ToggleWindow();
    void PauseAll();
    void ResumeAll();
    /// <summary>
    /// Limits are given in KiB per second.
    /// </summary>
    void SetDownloadLimit(int kib);
    void SetUploadLimit(int kib);
    void SetAltSpeed(bool enabled);
    void OpenSite();
    void Exit();
}

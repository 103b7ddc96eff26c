namespace VelleNix.App.Views;

/// <summary>Вариант удаления торрента, выбранный в диалоге подтверждения.</summary>
public enum RemovalChoice
{
    /// <summary>
    /// Keep means nothing is deleted.
    /// </summary>
    Keep,
    TorrentFile,
    Data,
    TorrentFileAndData,
}

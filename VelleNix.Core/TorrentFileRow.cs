using System.ComponentModel;
using MonoTorrent;
using MonoTorrent.Client;

namespace VelleNix.Core;

/// <summary>
/// One file of a torrent for binding. Refresh rereads progress and priority from the manager's file
/// and raises PropertyChanged with an empty name, as TorrentJob does.
/// </summary>
public sealed class TorrentFileRow(ITorrentManagerFile file) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>Path inside the torrent; the key of Record.FilePriorities.</summary>
    public string Path => file.Path;
    public long Length => file.Length;
    public string SizeText => DisplayFormat.Bytes(Length);
    public Priority Priority { get; private set; } = file.Priority;
    /// <summary>An empty file counts as done.</summary>
    public double Progress { get; private set; }
    public string ProgressText => $"{Progress:0.0}%";

    public void Refresh()
    {
        Priority = file.Priority;
        Progress = Length == 0 ? 100 : 100.0 * file.BytesDownloaded() / Length;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
    }
}

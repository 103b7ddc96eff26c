using VelleNix.Core;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VelleNix.App.Views;

/// <summary>Строка окна RSS. Флажки и поля привязаны прямо к полям ленты и сразу сохраняются.</summary>
public sealed class RssFeedRow : INotifyPropertyChanged
{
    public RssFeedRow(RssFeed feed, Action persist)
    {
        Feed = feed;
        persist_ = persist;
        // A non-empty error takes priority over the last-checked time; a feed that was never
        // checked shows an empty status.
        status_ = feed.LastError.Length > 0
            ? "Ошибка: " + feed.LastError
            : feed.LastChecked == default ? "" : $"Проверено {feed.LastChecked:dd.MM HH:mm}";
    }

    readonly Action persist_;
    string status_;

    public RssFeed Feed { get; }

    // Название, когда оно есть, вместо адреса. Адрес остаётся отдельным столбцом.
    public string Title => !string.IsNullOrWhiteSpace(Feed.Title) ? Feed.Title : Feed.Url;
    public string Url => Feed.Url;

    public bool Enabled
    {
        get => Feed.Enabled;
        set
        {
            // An unchanged value does not notify the UI and does not save.
            if (Feed.Enabled == value) return;
            Feed.Enabled = value;
            Changed();
            // Every effective change is saved at once through the callback, before the setter
            // returns.
            persist_();
        }
    }

    public bool AutoDownload
    {
        get => Feed.AutoDownload;
        set
        {
            if (Feed.AutoDownload == value) return;
            Feed.AutoDownload = value;
            Changed();
            persist_();
        }
    }

    public string Filter
    {
        get => Feed.Filter;
        set
        {
            // Null is stored as an empty string, so the feed's Filter never becomes null through
            // this row.
            value ??= "";
            if (Feed.Filter == value) return;
            Feed.Filter = value;
            Changed();
            persist_();
        }
    }

    public string Category
    {
        get => Feed.Category;
        set
        {
            // Category is stored the same way, with null becoming an empty string.
            value ??= "";
            if (Feed.Category == value) return;
            Feed.Category = value;
            Changed();
            persist_();
        }
    }

    public string Status
    {
        get => status_;
        // Status only refreshes the UI and is never saved, unlike the feed fields.
        set
        {
            status_ = value;
            Changed();
        }
    }

    /// <summary>
    /// Title is computed from the feed, so a change to its title or URL made elsewhere needs this
    /// call to reach the UI.
    /// </summary>
    public void RefreshIdentity() => Changed(nameof(Title));

    public event PropertyChangedEventHandler? PropertyChanged;
    void Changed([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

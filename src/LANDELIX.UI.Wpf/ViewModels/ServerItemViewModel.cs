/*
 * Wraps one ServerSummary as a row in the server list, showing its name, a first letter, a colour
 * chosen from its id, a logo downloaded from a URL, and ping results. ApplySummary swaps in a
 * newer summary, resetting the ping state when the address or SRV flag changes and reloading the
 * logo when its URL changes; ApplyStatus records a finished ping. StatusText is computed from four
 * observable properties, and each of their change hooks raises its notification. Logo downloads
 * are started without being awaited, and each one checks that its URL still matches the current
 * model before touching the icon.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using LANDELIX.Core.Models;

namespace LANDELIX.UI.Wpf.ViewModels;

/// <summary>
/// A row in the Server list + its ping status.
/// </summary>
public partial class ServerItemViewModel : ObservableObject
{
    /// <summary>
    /// One client shared by every row; the 20 second timeout sends slow downloads into the catch
    /// path, which clears the icon.
    /// </summary>
    private static readonly HttpClient ImageClient = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    [ObservableProperty] private System.Windows.Media.ImageSource? _iconImage;
    [ObservableProperty] private bool _hasIcon;
    [ObservableProperty] private bool _online;
    [ObservableProperty] private int _players;
    [ObservableProperty] private int _maxPlayers;
    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Stays false until ApplyStatus runs, and ApplySummary sets it back to false when the ping
    /// target changes.
    /// </summary>
    [ObservableProperty] private bool _statusResolved;

    public ServerSummary Model { get; private set; }

    public ServerItemViewModel(ServerSummary model)
    {
        Model = model;
        // Computed only here, so a later ApplySummary with a different id keeps the first id's
        // colour.
        IconBrush = new System.Windows.Media.SolidColorBrush(PickColor(model.Id));

        // 원격 로고는 다운로드가 완료되면 그때 IconImage를 채웁니다(XAML은 직접 로드하지 않음)
        _ = LoadRemoteImageAsync(model.ImgIcon);
    }

    public string Id => Model.Id;
    public string DisplayName => Model.DisplayName;
    /// <summary>
    /// Takes the first UTF-16 character; a null or empty name shows "?".
    /// </summary>
    public string Initial => string.IsNullOrEmpty(Model.DisplayName) ? "?" : Model.DisplayName.Substring(0, 1);
    public System.Windows.Media.Brush IconBrush { get; }
    public string GameServerIp => Model.GameServerIp;
    public bool EnableSrv => Model.EnableSRVResolving;

    public string StatusText
    {
        get
        {
            // Checked first so the default Online = false does not read as offline before any ping
            // has finished.
            if (!StatusResolved) return "확인 중…";
            if (!Online) return "오프라인";
            return $"{Players} / {MaxPlayers}";
        }
    }

    public void ApplySummary(ServerSummary model)
    {
        var previous = Model;
        Model = model;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Initial));

        // The status is reset only when the address or SRV flag changes; otherwise the last player
        // counts stay shown.
        if (previous.GameServerIp != model.GameServerIp || previous.EnableSRVResolving != model.EnableSRVResolving)
        {
            Online = false;
            StatusResolved = false;
        }

        if (previous.ImgIcon != model.ImgIcon)
            _ = LoadRemoteImageAsync(model.ImgIcon);
    }

    public void ApplyStatus(ServerStatus status)
    {
        Online = status.Online;
        Players = status.Players;
        MaxPlayers = status.MaxPlayers;
        StatusResolved = true;
    }

    /// <summary>
    /// StatusText has no backing field, so a change to any of its four inputs must raise it by
    /// hand.
    /// </summary>
    partial void OnOnlineChanged(bool value) => OnPropertyChanged(nameof(StatusText));
    partial void OnPlayersChanged(int value) => OnPropertyChanged(nameof(StatusText));
    partial void OnMaxPlayersChanged(int value) => OnPropertyChanged(nameof(StatusText));
    partial void OnStatusResolvedChanged(bool value) => OnPropertyChanged(nameof(StatusText));

    private static readonly System.Windows.Media.Color[] Palette =
    {
        System.Windows.Media.Color.FromRgb(0x2F, 0x6D, 0xF0),
        System.Windows.Media.Color.FromRgb(0x7A, 0x44, 0xD1),
        System.Windows.Media.Color.FromRgb(0x1B, 0xA9, 0x7E),
        System.Windows.Media.Color.FromRgb(0xD1, 0x86, 0x3A),
        System.Windows.Media.Color.FromRgb(0xC0, 0x40, 0x5A),
        System.Windows.Media.Color.FromRgb(0x3A, 0x6E, 0xA5),
    };

    /// <summary>
    /// Computes a 31-multiplier string hash; for "ab": 0*31+97 = 97, then 97*31+98 = 3105, and 3105
    /// % 6 = 3, which picks the fourth colour. The mask clears the sign bit because the hash can
    /// overflow to a negative value.
    /// </summary>
    private static System.Windows.Media.Color PickColor(string id)
    {
        var hash = 0;
        foreach (var ch in id) hash = hash * 31 + ch;
        return Palette[(hash & 0x7fffffff) % Palette.Length];
    }

    // ==== 로고 ====

    /// <summary>
    /// 원격 URL에서 로고 바이트를 받아 디코드하고 고정(Freeze)합니다.
    /// 그 사이 로고 주소가 바뀌었다면 결과를 버립니다.
    /// </summary>
    private async Task LoadRemoteImageAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            IconImage = null;
            HasIcon = false;
            return;
        }

        try
        {
            var bytes = await ImageClient.GetByteArrayAsync(url);
            // If the model's logo URL changed during the download, the result is dropped so an
            // older request cannot overwrite a newer logo.
            if (Model.ImgIcon != url) return;

            using var stream = new MemoryStream(bytes, false);
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            // OnLoad reads the whole stream during EndInit, so disposing the stream afterwards is
            // fine; Freeze makes the bitmap usable from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes at 68 pixels wide, keeping the aspect ratio, rather than at full size.
            image.DecodePixelWidth = 68;
            image.EndInit();
            image.Freeze();
            IconImage = image;
            HasIcon = true;
        }
        catch
        {
            // The same staleness check applies on failure, so an old failed URL does not clear a
            // newer logo.
            if (Model.ImgIcon != url) return;
            IconImage = null;
            HasIcon = false;
        }
    }
}

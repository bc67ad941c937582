/*
 * Builds a donation dialog from GlobalConfig, showing only the parts that have values: Kakao and
 * Toss QR images, a bank account line with a copy button, and a link button. The constructor sets
 * every visibility once. The click handlers then work on the stored URL and the account text
 * already placed in the window.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using LANDELIX.UI.Wpf.Util;

namespace LANDELIX.UI.Wpf.Windows;

public partial class DonationWindow : Window
{
    /// <summary>
    /// Kept because OpenLink_Click needs the URL after construction; a blank value hides the link
    /// button instead.
    /// </summary>
    private readonly string _donationUrl;

    /// <summary>
    /// DonationKakaoQr / DonationTossQr / DonationAccount / DonationUrl 중 지정된 것만 노출하도록 DI에서 GlobalConfig를 받는다.
    /// 표시할 항목이 QR 하나라면 가로 2열이 아닌 세로 1단으로 레이아웃을 조정하고, 항목이 전혀 없으면 QR 영역을 숨긴다.
    /// </summary>
    public DonationWindow(LANDELIX.Core.Models.GlobalConfig config)
    {
        InitializeComponent();
        _donationUrl = config.DonationUrl;

        bool hasKakao = TrySetImage(imgKakao, config.DonationKakaoQr);
        bool hasToss = TrySetImage(imgToss, config.DonationTossQr);
        paneKakao.Visibility = hasKakao ? Visibility.Visible : Visibility.Collapsed;
        paneToss.Visibility = hasToss ? Visibility.Visible : Visibility.Collapsed;
        // With no QR loaded, both the QR grid and its description are hidden, so the window shows
        // only the account and link parts.
        if (!hasKakao && !hasToss)
        {
            qrGrid.Visibility = Visibility.Collapsed;
            txtDesc.Visibility = Visibility.Collapsed;
        }
        else if (hasKakao != hasToss)
        {
            // QR이 하나뿐이면 가로 2열 레이아웃을 세로 1단으로 조정해 빈 칸이 생기지 않도록 한다.
            qrGrid.Columns = 1;
        }

        // A missing account becomes null through ?., and whitespace trims to empty, so either case
        // hides the account pane.
        string account = config.DonationAccount?.Trim();
        if (string.IsNullOrEmpty(account))
        {
            paneAccount.Visibility = Visibility.Collapsed;
        }
        else
        {
            txtAccount.Text = account;
        }

        if (string.IsNullOrWhiteSpace(_donationUrl))
        {
            btnLink.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns true only when a bitmap was assigned. A blank URL, a non-absolute URI rejected by
    /// the Uri constructor, or any other exception while building the image returns false, and the
    /// caller then collapses that pane.
    /// </summary>
    private static bool TrySetImage(System.Windows.Controls.Image target, string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new System.Uri(url);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            target.Source = bmp;
            return true;
        }
        catch { return false; }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(txtAccount.Text);
            // If the clipboard call throws, the empty catch leaves the button label unchanged.
            btnCopy.Content = "복사됨!";
        }
        catch { }
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e) => Shell.OpenUrl(_donationUrl);
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

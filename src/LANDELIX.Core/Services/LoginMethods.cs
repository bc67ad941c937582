/*
 * Defines the login choices offered to the user and maps stored or user-supplied method ids onto a
 * known one.
 */
namespace LANDELIX.Core.Services;

public sealed record LoginMethod(string Id, string DisplayName, string Description);

public sealed record DeviceCodeInfo(string UserCode, string VerificationUri, DateTimeOffset ExpiresOn);

public sealed record LoginProgress(string Message, DeviceCodeInfo? DeviceCode = null);

public static class LoginMethods
{
    public const string Default = "MsalCodeFlow";
    public const string Browser = "MsalCodeFlow";
    public const string DeviceCode = "MsalDeviceCode";
    public const string Embedded = "WebView2";

    public static IReadOnlyList<LoginMethod> All { get; } =
    [
        new(Browser, "기본 웹브라우저", "사용 중인 웹브라우저에서 Microsoft 계정으로 로그인합니다."),
        new(DeviceCode, "기기 코드", "웹브라우저 또는 다른 기기에서 표시된 코드를 입력합니다."),
        new(Embedded, "런처 내 로그인창", "런처 안의 Microsoft 로그인창을 사용합니다.")
    ];

    /// <summary>
    /// Matching ignores case and returns the canonical id, so "msaldevicecode" becomes
    /// "MsalDeviceCode". Null, empty or unknown values fall back to Default, which shares its id
    /// with Browser.
    /// </summary>
    public static string Normalize(string? value)
        => All.FirstOrDefault(method => string.Equals(method.Id, value, StringComparison.OrdinalIgnoreCase))?.Id
           ?? Default;
}

/*
 * Holds the backend endpoint address as a settable string with a default.
 */
namespace LANDELIX.Core.Configs;

/// <summary>
/// landelix-backend 엔드포인트.
/// </summary>
public sealed class BackendConfig
{
    public const string Name = "Backend";
    public string Endpoint { get; set; } = "https://backend.example/landelix";
}

using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Client.Configuration;

/// <summary>
/// Configuration options for the AIG client
/// </summary>
public class AigClientOptions
{
    /// <summary>
    /// Gateway API key (for cloud access)
    /// </summary>
    public string? GatewayApiKey { get; set; }

    /// <summary>
    /// Gateway URL (defaults to cloud gateway)
    /// </summary>
    public string GatewayUrl { get; set; } = "https://ai-gateway.example";

    /// <summary>
    /// Provider-specific configurations (for local mode)
    /// </summary>
    public Dictionary<string, ProviderConfig> ProviderConfigs { get; set; } = new();

    /// <summary>
    /// Default timeout in seconds
    /// </summary>
    public int DefaultTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Enable automatic retries for transient failures
    /// </summary>
    public bool EnableRetries { get; set; } = true;

    /// <summary>
    /// Maximum number of retry attempts
    /// </summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>
    /// Use local processing when possible (based on cloud response flag)
    /// </summary>
    public bool UseLocalProviders { get; set; } = true;
}

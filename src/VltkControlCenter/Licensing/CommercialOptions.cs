using System.Text.Json;

namespace VltkControlCenter.Licensing;

public sealed class CommercialOptions
{
    /// <summary>
    /// Taken from the build, never from commercial.json, so no setting can turn the licence check
    /// off.
    /// </summary>
    public bool Enabled => CommercialBuildInfo.Enabled;
    public string ApiBaseUrl { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public string Channel { get; set; } = "";
    public string PurchaseUrl { get; set; } = "";

    /// <summary>
    /// Reads commercial.json beside the program; a missing file gives the defaults.
    /// </summary>
    public static CommercialOptions Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "commercial.json");
        if (!File.Exists(path))
        {
            return new CommercialOptions();
        }

        return JsonSerializer.Deserialize<CommercialOptions>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new CommercialOptions();
    }
}

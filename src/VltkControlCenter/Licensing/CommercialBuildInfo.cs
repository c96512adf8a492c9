/*
 * Provides one compile-time constant flag, set to true.
 */
namespace VltkControlCenter.Licensing;

public static class CommercialBuildInfo
{
    /// <summary>
    /// Being const, its value is compiled into every referencing assembly.
    /// </summary>
    public const bool Enabled = true;
}

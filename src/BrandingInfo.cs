namespace VallaVo.Manager;

/// <summary>
/// Both fields default to "", so an omitted field reads as empty, never null.
/// </summary>
public sealed class BrandingInfo
{
    /// <summary>Image the Manager sits beside its title.
    /// Empty is a normal answer - "" means no logo</summary>
    public string OwnerLogo { get; set; } = "";

    /// <summary>Shown under the logo. Empty is a normal answer — branding has never been a required field.</summary>
    public string OwnerName { get; set; } = "";
}

namespace PelbenorAdmin.Authentication;

/// <summary>
/// Where the admin server is: AdminUrl is its absolute base address, ending in "/api/".
/// </summary>
public class AdminAuthenticationOptions
{
    public string? AdminUrl { get; set; }
}

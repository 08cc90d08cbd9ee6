namespace PelbenorAdmin.Authentication;

/// <summary>
/// The admin (sign-in and authorization) service: answers whether a user may use a block of the UI.
/// </summary>
public interface IAdminService
{
    /// <summary>
    /// Returns whether userName may use blockName; a null or empty blockName is always authorized.
    /// </summary>
    Task<bool> AuthorizingBlock(string userName, string blockName);
}

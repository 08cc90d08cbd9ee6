/*
 * Answers whether a user may use a named block by passing the question straight to the admin
 * service.
 */
using PelbenorAdmin.Authentication;

namespace Pelbenor.Components.Core;

public class BlockAuthorizeService:IBlockAuthorize
{
    IAdminService AdminService { get; }

    public BlockAuthorizeService(IAdminService adminService)
    {
        AdminService = adminService;
    }
    public Task<bool> AuthorizingBlock(string userName, string blockName)
    {
        return AdminService.AuthorizingBlock(userName, blockName);
    }
}

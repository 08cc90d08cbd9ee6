/*
 * Declares audit and authorization contracts: logging and paged retrieval of AuditMesg entries,
 * and a yes-or-no check of a user against a named block.
 */
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;
using BootstrapBlazor.Components;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

public interface IAudit
{
    Task Log(AuditMesg auditMsg);

    Task<QueryData<AuditMesg>> Retrieve(QueryPageOptions option, string url);
}

/// <summary>
/// The audit service that components inject.
/// </summary>
public interface IAuditService : IAudit
{
}

public interface IBlockAuthorize
{
    Task<bool> AuthorizingBlock(string userName, string blockName);

}

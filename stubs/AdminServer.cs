// Stand-in for the admin server (users, block rights, audit store) and its IAdminService client:
// the host serves these endpoints itself, at the "/api/" address that AdminUrl names.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PelteTor.Common;

namespace PelbenorAdmin.Authentication;

/// <summary>
/// Maps the admin server's endpoints: POST api/Audit stores an AuditMesg as one JSON line of
/// {root}/Audit/audit.jsonl; POST api/Audit/Retrieve pages over them (newest first);
/// GET api/Admin/AuthorizingBlock reads {root}/Admin/BlockRights.json, {"user": ["block", ...]}
/// where "*" grants every block; without that file every block is granted.
/// </summary>
public static class AdminServerExtensions
{
    private static readonly object _lock = new();

    private static string AuditFile => mConfig.GetRootPath() + "/Audit/audit.jsonl";

    private static string RightsFile => mConfig.GetRootPath() + "/Admin/BlockRights.json";

    public static IEndpointRouteBuilder MapAdminStandIn(this IEndpointRouteBuilder app)
    {
        app.MapPost("/api/Audit", (AuditMesg msg) => AddAudit(msg));
        app.MapPost("/api/Audit/Retrieve", (QueryPageOptions options) => RetrieveAudit(options));
        app.MapGet("/api/Admin/AuthorizingBlock", (string? userName, string? blockName) => IsAuthorized(userName, blockName));
        return app;
    }

    private static void AddAudit(AuditMesg msg)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AuditFile)!);
            File.AppendAllText(AuditFile, JsonConvert.SerializeObject(msg, new StringEnumConverter()) + "\n");
        }
    }

    private static QueryData<AuditMesg> RetrieveAudit(QueryPageOptions options)
    {
        List<AuditMesg> records;
        lock (_lock)
        {
            records = File.Exists(AuditFile)
                ? File.ReadLines(AuditFile).Where(line => line.Length > 0).Select(JsonConvert.DeserializeObject<AuditMesg>).ToList()
                : [];
        }
        IEnumerable<AuditMesg> query = records.OrderByDescending(i => i.LogTime);
        var isSearch = !string.IsNullOrEmpty(options.SearchText);
        if (isSearch)
        {
            query = query.Where(i => $"{i.User} {i.Description} {i.IP} {i.SN} {i.Module} {i.Operation}".Contains(options.SearchText!, StringComparison.OrdinalIgnoreCase));
        }
        var isSorted = !string.IsNullOrEmpty(options.SortName) && options.SortOrder != SortOrder.Unset;
        if (isSorted)
        {
            query = query.Sort(options.SortName!, options.SortOrder);
        }
        var items = query.ToList();
        return new QueryData<AuditMesg>
        {
            TotalCount = items.Count,
            Items = options.IsPage ? items.Skip((options.PageIndex - 1) * options.PageItems).Take(options.PageItems).ToList() : items,
            IsSearch = isSearch,
            IsSorted = isSorted
        };
    }

    private static bool IsAuthorized(string? userName, string? blockName)
    {
        if (string.IsNullOrEmpty(blockName) || !File.Exists(RightsFile))
        {
            return true;
        }
        var rights = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(RightsFile));
        return rights != null && rights.TryGetValue(userName ?? "", out var blocks) && (blocks.Contains("*") || blocks.Contains(blockName));
    }
}

/// <summary>
/// IAdminService client of the admin server at AdminUrl; a null or empty block name is authorized
/// without asking, and a failed request denies.
/// </summary>
public class AdminService : IAdminService
{
    public AdminService(IOptions<AdminAuthenticationOptions> options)
    {
        Client = new PelbenorHttpClient(options, new HttpClient());
    }

    private PelbenorHttpClient Client { get; }

    public async Task<bool> AuthorizingBlock(string userName, string blockName)
    {
        if (string.IsNullOrEmpty(blockName))
        {
            return true;
        }
        try
        {
            return await Client.GetFromJsonAsync<bool>($"Admin/AuthorizingBlock?userName={Uri.EscapeDataString(userName ?? "")}&blockName={Uri.EscapeDataString(blockName)}");
        }
        catch (Exception e)
        {
            Log.Error(e);
            return false;
        }
    }
}

/*
 * Sends audit records to an admin HTTP service and queries them back page by page. Both operations
 * go through one PelbenorHttpClient built in the constructor. Both catch and log every exception
 * instead of throwing. A failed write therefore looks like a completed task to callers, and a
 * failed query looks like an empty result.
 */
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;
using BootstrapBlazor.Components;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using PelbenorAdmin.Authentication;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Components.Core;

public class AuditService : IAuditService
{
    private IConfiguration Configuration { get; }

    public AuditService(IOptions<AdminAuthenticationOptions> options, IConfiguration configuration)
    {
        Configuration = configuration;
        // Each AuditService builds its own HttpClient. Requests resolve against the base address
        // from the admin options when one is set.
        Client = new PelbenorHttpClient(options, new System.Net.Http.HttpClient());
    }
    private PelbenorHttpClient Client { get; }
    public async Task Log(AuditMesg auditMsg)
    {
        try
        {
            (await Client.PostAsJsonAsync("Audit", auditMsg)).EnsureSuccessStatusCode();
        }
        catch (Exception e)
        {
            PelteTor.Logger.Log.Error(e);
        }
    }
    
    public async Task<QueryData<AuditMesg>> Retrieve(QueryPageOptions option,string url)
    {
        QueryData<AuditMesg>? result = null;
        try
        {
            var isLocalUrl = Configuration.GetValue("IsDevelopment", false);

            if (string.IsNullOrEmpty(url))
            {
                // An empty url uses the relative path, which resolves against the admin base
                // address set in PelbenorHttpClient.
                result = await Retrieve(await Client.PostAsJsonAsync("Audit/Retrieve", option));
            }
            else
            {
                if (isLocalUrl)
                {
                    // When the IsDevelopment setting is true, any given host is replaced by this
                    // fixed local address, while an empty url still takes the relative path above.
                    url =  "localhost:5110";
                }
                result = await Retrieve(await Client.PostAsJsonAsync($"http://{url}/api/Audit/Retrieve", option));
            }
        }
        catch (Exception e)
        {
            PelteTor.Logger.Log.Error(e);
        }
        // A null result means an exception was logged above, and callers then get an empty
        // QueryData rather than null.
        return result ?? new QueryData<AuditMesg>();
    }

    private static async Task<QueryData<AuditMesg>> Retrieve(  System.Net.Http.HttpResponseMessage message)
    {
        // A non-success status yields an empty result without reading the body, and a body that
        // deserializes to null also yields an empty result.
        if (message.IsSuccessStatusCode)
        {
            var result = await message.Content.ReadFromJsonAsync<QueryData<AuditMesg>>();
            return result ?? new QueryData<AuditMesg>();
        }
        return new QueryData<AuditMesg>();
    }
}

/*
 * Wraps an HttpClient configured from the admin options and exposes JSON GET and POST helpers that
 * forward to it.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using PelbenorAdmin.Authentication;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core;

public class PelbenorHttpClient
{
    private HttpClient Client { get; set; }

    public PelbenorHttpClient(IOptions<AdminAuthenticationOptions> options, HttpClient client)
    {
        var url = options.Value.AdminUrl;
        // With no AdminUrl no base address is set. Relative urls such as "Audit" then make
        // HttpClient throw InvalidOperationException, while absolute urls still work.
        if (!string.IsNullOrEmpty(url))
        {
            client.BaseAddress = new Uri(url);
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.Connection.Add("keep-alive");
        }

        Client = client;
    }


    public Task<TValue?> GetFromJsonAsync<TValue>(string url)
    {
        return Client.GetFromJsonAsync<TValue>(url);
    }

    public Task<HttpResponseMessage> PostAsJsonAsync<TValue>(string url, TValue value)
    {
        return Client.PostAsJsonAsync(url, value);
    }
}

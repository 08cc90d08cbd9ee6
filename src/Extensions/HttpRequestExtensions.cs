/*
 * Returns the client address: every non-empty X-Forwarded-For header value joined with ';' when
 * that header is present, else the connection's remote address mapped to IPv4, or null if that
 * address is unknown.
 */
using Microsoft.AspNetCore.Http;

namespace Pelbenor.Components.Core.Extensions
{
    public static class HttpRequestExtensions
    {
        public static string? GetRemoteIp(this HttpRequest request)
        {
            string? ip;
            var headers = request.Headers;
            if (headers.ContainsKey("X-Forwarded-For"))
            {
                List<string> ips = new();
                foreach (var item in headers["X-Forwarded-For"])
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        ips.Add(item);
                    }
                }

                // A single value holding a comma-separated proxy chain stays one entry, so commas
                // can remain inside the joined result.
                ip = string.Join(";", ips);
            }
            else
            {
                // 如果没有代理，则使用 HttpContext 的原始属性
                ip = request.HttpContext.Connection.RemoteIpAddress?.MapToIPv4().ToString();
            }

            return ip;
        }
    }
}

/*
 * Reads a protected local-storage entry and falls back to the type's default value on any miss or
 * error.
 */
using System.Threading.Tasks;

#nullable disable
namespace Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

public static class ProtectedLocalStorageExtensions
{
    #region Methods
	public static async Task<TValue> ReadAsync<TValue>(this ProtectedLocalStorage localStorage, string key)
	{
		TValue ret = default;
		// Any exception is swallowed, so callers get default instead of a failure.
		try
		{
			var result = await localStorage.GetAsync<TValue>(key);
			if (result.Success)
			{
				ret = result.Value;
			}
		}
		catch
		{
		}
		return ret;
	}
    #endregion
}

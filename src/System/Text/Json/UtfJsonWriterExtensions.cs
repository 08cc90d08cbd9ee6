/*
 * Supplies indented JSON writer options whose encoder permits characters from every Unicode range.
 */
using System.Text.Unicode;

#nullable disable
namespace System.Text.Json;

public static class UtfJsonWriterExtensions
{
    #region Methods
	private static JsonWriterOptions _option = new ()
	{
		Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(UnicodeRanges.All),
		Indented = true,
	};
	
	/// <summary>
	/// JsonWriterOptions is a struct, so each caller receives its own copy.
	/// </summary>
	public static JsonWriterOptions CreateDefaultJsonWriterOptions()
	{
		return _option;
	}
    #endregion
}

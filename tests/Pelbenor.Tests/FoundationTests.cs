/*
 * Checks three shared basics. Enum descriptions turn back into the same value in every language.
 * The colour picker hands a colour with no alpha part to BootstrapBlazor's ColorPicker unchanged.
 * Log.Error writes a level-marked entry under the test root.
 */
using BootstrapBlazor.Components;
using Bunit;
using Pelbenor.Components.Core;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace Pelbenor.Tests;

public class FoundationTests
{
    [Fact]
    public void EnumDescriptions_RoundTripInEveryLanguage()
    {
        // Null stands for no language, so the plain description path is covered along with both
        // named languages.
        foreach (var lang in new LanguageDef?[] { null, LanguageDef.zh_CN, LanguageDef.en_US })
        {
            foreach (var value in Enum.GetValues<AuditModule>())
            {
                Assert.Equal(value, value.GetDescription(lang).ParseFromDesc<AuditModule>(lang));
            }
        }
        // Without a language the text is the plain Description, as BootstrapBlazor reads it.
        Assert.Equal(BindingType.Double.ToDescriptionString(), BindingType.Double.GetDescription());
        // A language's own name is not translated: asking for en_US in Chinese still gives
        // "English".
        Assert.Equal("English", LanguageDef.en_US.GetDescription(LanguageDef.zh_CN));
    }

    [Fact]
    public void ColorPicker_TakesAColourWithoutAlpha()
    {
        using var ctx = new PelbenorTestContext();
        var cut = ctx.Render<PelbenorColorPicker>(p => p.Add(c => c.Value, "#4E9A06"));
        Assert.Equal("#4E9A06", cut.FindComponent<ColorPicker>().Instance.Value);
    }

    [Fact]
    public void Log_WritesLevelMarkedEntriesUnderTheRoot()
    {
        Log.Error(new InvalidOperationException("boom"));
        // The entry is looked up in the folder named for today's date, in a file named after the
        // level.
        var file = Path.Combine(TestRoot.Path, "Logs", DateTime.Now.ToString("yyyy-MM-dd"), "ERROR.log");
        var lines = File.ReadAllLines(file);
        Assert.Equal("LVL_ERROR", lines[0]);
        Assert.Contains("Message: boom", lines);
        Assert.Contains("Exception Type: System.InvalidOperationException", lines);
    }
}

/*
 * Writes items grouped by section: a new section name closes the previous section's object and
 * opens one under the new name, while a repeated name adds to the open object. The last section is
 * left open for the caller to close.
 */
using BootstrapBlazor.Components;
using PelteTor.DataDef;

namespace Pelbenor.Components.Core
{
    internal static class LanguageWriterExtensions
    {
        public static void WriteSectionItem(this LanguageWriter writer, string sectionName, string itemName, string value)
        {
            if (writer.LastSectionName != sectionName)
            {
                if (!string.IsNullOrEmpty(writer.LastSectionName))
                {
                    writer.Writer.WriteEndObject();
                }
                writer.LastSectionName = sectionName;
                writer.Writer.WriteStartObject(sectionName);
            }
            writer.Writer.WriteString(itemName, value);
        }
    }//internal static class LanguageWriterExtensions
}

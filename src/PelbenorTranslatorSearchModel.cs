/*
 * Holds the text typed into a translator table's search form and turns each non-empty field into a
 * "contains" filter, while Reset blanks every field.
 */
using BootstrapBlazor.Components;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Pelbenor.Components.Core
{
    public class PelbenorTranslatorSearchModel : ITableSearchModel
    {
        public string SectionName { get; set; }
        public string KeyName { get; set; }
        public string Value { get; set; }
        public IEnumerable<IFilterAction> GetSearches()
        {
            var list = new List<IFilterAction>();
            // A null or empty field adds no filter, so three blank fields give an empty list.
            if (!string.IsNullOrEmpty(SectionName))
            {
                list.Add(new SearchFilterAction("SectionName", SectionName, FilterAction.Contains));
            }
            if (!string.IsNullOrEmpty(KeyName))
            {
                list.Add(new SearchFilterAction("KeyName", KeyName, FilterAction.Contains));
            }
            if (!string.IsNullOrEmpty(Value))
            {
                // The Value field filters the "Content" column, not one named "Value".
                list.Add(new SearchFilterAction("Content", Value, FilterAction.Contains));
            }
            return list;
        }
        public void Reset()
        {
            // Empty strings and null are both skipped by GetSearches.
            SectionName = "";
            KeyName = "";
            Value = "";
        }
    }
}

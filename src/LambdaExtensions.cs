/*
 * Turns a PeakFilter into a compiled predicate over PeakStruct. It builds a tree of
 * BootstrapBlazor FilterKeyValueAction nodes, then compiles the lambda that GetFilterLambda builds
 * from that tree.
 */
using BootstrapBlazor.Components;
using Pelbenor.Components.Core;
using PelteTor.DataDef;
using System.Linq.Expressions;
using BootstrapBlazor.AzureTranslator;
using System.Xml.XPath;

namespace Pelbenor.Components.Core
{
    public static class LambdaExtensions
    {
        /// <summary>
        /// 获取过滤条件
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static Func<PeakStruct, bool> GetFilters(this PeakFilter filter)
        {
            Expression<Func<PeakStruct, bool>>? exps = null;

            if (filter != null)
            {
                // The peak-type flags join under Or, so a peak passes if it matches any selected
                // type.
                var filterAction = new FilterKeyValueAction();
                filterAction.FilterLogic = FilterLogic.Or;
                filterAction.Filters = new List<FilterKeyValueAction>();
                if (filter.IdentifiedPeaks)
                {
                    // Pairs a non-empty-name test with a positive-area test in one nested group,
                    // kept apart from the other peak-type entries.
                    var nameFilterAction = new FilterKeyValueAction();
                    nameFilterAction.Filters = new List<FilterKeyValueAction>();
                    nameFilterAction.Filters.Add(new FilterKeyValueAction() { FieldKey = "name", FilterAction = FilterAction.NotEqual, FieldValue = string.Empty });
                    nameFilterAction.Filters.Add(new FilterKeyValueAction() { FieldKey = "area", FilterAction = FilterAction.GreaterThan, FieldValue = 0 });
                    filterAction.Filters.Add(nameFilterAction);
                }
                if (filter.UnidentifiedPeaks)
                {
                    var unidentifiedFilterAction = new FilterKeyValueAction() { FieldKey = "name", FilterAction = FilterAction.Equal, FieldValue = string.Empty };
                    filterAction.Filters.Add(unidentifiedFilterAction);
                }
                if (filter.UndetectedComponent)
                {
                    var undetectedFilterAction = new FilterKeyValueAction() { FieldKey = "area", FilterAction = FilterAction.Equal, FieldValue = (double)0 };
                    filterAction.Filters.Add(undetectedFilterAction);
                }

                if (filter.Filters != null)
                {
                    var customFilterAction = new FilterKeyValueAction() { FilterLogic = filter.CustomConditionLogic, Filters = filter.Filters.ToList() };

                    // When custom filters exist, the peak-type group is wrapped together with them
                    // under And. For example, IdentifiedPeaks and UndetectedComponent set along
                    // with custom filters give And(custom group, Or(identified group, area == 0)).
                    var preFilterAction = filterAction;
                    filterAction = new FilterKeyValueAction()
                    {
                        FilterLogic = FilterLogic.And,
                        Filters = new List<FilterKeyValueAction>()
                        {
                            customFilterAction,
                            preFilterAction
                        }
                    };
                }

                exps = filterAction.GetFilterLambda<PeakStruct>();
            }

            // A null filter yields a predicate that accepts every peak. The expression is compiled
            // anew on each call.
            return exps?.Compile() ?? (i => true);
        }
    }

}

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PelteTor.DataDef;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// Summary of one health-check run; Report maps each check's name to its entry, and [NotNull]
    /// tells the compiler to treat Report as non-null after a read even though the type allows
    /// null.
    /// </summary>
    public class HealthMessage
    {
        /// <summary>
        /// Key
        /// </summary>
        public IEnumerable<string>? Keys { get; set; }

        /// <summary>
        /// Status
        /// </summary>
        public HealthStatus Status { get; set; }

        /// <summary>
        /// Report
        /// </summary>
        [NotNull]
        public IDictionary<string, HealthEntry>? Report { get; set; }

        /// <summary>
        /// Total Duration
        /// </summary>
        public string? TotalDuration { get; set; }

    }

    /// <summary>
    /// One health check's result inside HealthMessage.Report; Duration and Exception are kept as
    /// text, so they can be shown as received without parsing.
    /// </summary>
    public class HealthEntry
    {
        /// <summary>
        /// Name
        /// </summary>
        [NotNull]
        public string? Name { get; set; }

        /// <summary>
        /// Data
        /// </summary>
        public IDictionary<string, Data>? Data { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// Duration
        /// </summary>
        public string? Duration { get; set; }

        /// <summary>
        /// Exception
        /// </summary>
        public string? Exception { get; set; }

        /// <summary>
        /// Status
        /// </summary>
        public HealthStatus Status { get; set; }
    }

    /// <summary>
    /// Extra data a health check attaches to its entry, such as run state and completion percent;
    /// Items holds nested state/description pairs.
    /// </summary>
    public class Data
    {
        /// <summary>
        /// 类名
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 状态
        /// </summary>
        public int State { get; set; }

        /// <summary>
        /// 是否在运行
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// 完成百分比
        /// </summary>
        public double Percent { get; set; }

        /// <summary>
        /// Nested objects
        /// </summary>
        public IEnumerable<Item>? Items { get; set; }
    }

    /// <summary>
    /// One nested line under Data; State uses the same ErrorType as LoadingInfo.Type.
    /// </summary>
    public class Item
    {
        /// <summary>
        /// 状态
        /// </summary>
        public ErrorType State { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        public string? Description { get; set; }
    }
}

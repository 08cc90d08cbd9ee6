/*
 * A plain holder for one name string, marked not null for nullability analysis.
 */
using System.Diagnostics.CodeAnalysis;

namespace Pelbenor.Components.Core
{
    public class Logs
    {
        [NotNull]
        public string? Name { get; set; }

    }
}

/*
 * Holds a sequence entry's name, which validation requires, together with two flags, IsDouble and
 * IsSyncRun.
 */
using Microsoft.AspNetCore.Components;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Pelbenor.Components.Core.Components.Data;

public class SequenceItem
{
    [Required] public string? Name { get; set; }

    public bool IsDouble { get; set; }
    public bool IsSyncRun { get; set; }
}

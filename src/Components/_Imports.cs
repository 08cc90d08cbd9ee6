/*
 * Declares a class with one protected Execute method, whose body is empty.
 */
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;

namespace Pelbenor.Components.Core.Components;
public class _Imports
{
    protected void Execute()
    {
    }
}

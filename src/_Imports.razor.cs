namespace Pelbenor.Components.Core;

public partial class _Imports
{
}

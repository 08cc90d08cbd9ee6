namespace Pelbenor.Components
{
    /// <summary>
    /// The one application-wide service object that SysCtrlTableExtensions.GetPelbenorService hands out.
    /// </summary>
    public sealed class PelbenorService
    {
        private static readonly PelbenorService _instance = new();

        public static PelbenorService GetInstance() => _instance;
    }
}

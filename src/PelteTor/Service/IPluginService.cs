namespace PelteTor.Service
{
    /// <summary>
    /// The host's service handed to every add-on component as its "PluginService" parameter.
    /// </summary>
    public interface IPluginService
    {
    }

    /// <summary>
    /// The service the host hands to add-on components.
    /// </summary>
    public class PluginService : IPluginService
    {
    }
}

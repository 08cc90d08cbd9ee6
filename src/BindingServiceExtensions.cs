/*
 * Registers TService as the scoped IBindingService and returns the collection; if an
 * IBindingService registration already exists, nothing is added.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Pelbenor.Components.Core;
public static class BindingServiceExtensions
{
    public static IServiceCollection AddBindingService<TService>(this IServiceCollection services)
        where TService : Services.IBindingService
    {
        services.TryAddScoped(typeof(Services.IBindingService), typeof(TService));
        return services;
    }
}

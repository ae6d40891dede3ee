// Stand-in for the maker's package ZALVATIA.Common (not served): only the members ZALVATIA.Data.Core calls.
using System;

namespace ZALVATIA.Common.Services.Miscellaneous
{
    /// <summary>
    /// Resolves services from the provider given to Configure, for code that has no injection.
    /// </summary>
    public class StaticServicesResolver
    {
        private static IServiceProvider _serviceProvider;

        public static void Configure(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// False and default when nothing is configured or the service is not registered.
        /// </summary>
        public static bool TryResolve<T>(out T service)
        {
            service = _serviceProvider?.GetService(typeof(T)) is T resolved ? resolved : default;
            return service != null;
        }
    }
}

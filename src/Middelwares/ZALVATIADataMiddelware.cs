/*
 * Registers the data services in a service collection and hands a built provider to
 * StaticServicesResolver, adding the HTTP context accessor when the options ask for it.
 */
using ZALVATIA.Common.Services.Miscellaneous;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace ZALVATIA.Data.Core.Middelwares
{
    public static class ZALVATIADataMiddelware
    {
        /// <summary>
        /// Static, so options set by one call stay in force for later calls of the parameterless
        /// overload.
        /// </summary>
        private static ZALVATIADataOptions _options;

        public static IServiceCollection AddZALVATIAData(this IServiceCollection services)
        {
            if (_options != null)
            {
                if (_options.UseHttpContextAccessor)
                {
                    if (!services.Any(e => e.ServiceType.Equals(typeof(Microsoft.AspNetCore.Http.IHttpContextAccessor))))
                        services.AddHttpContextAccessor();
                }
            }
            // The provider is built from the registrations present at this moment, so services
            // added later are not in it.
            StaticServicesResolver.Configure(services.BuildServiceProvider());
            services.AddScoped<StaticServicesResolver>();
            return services;
        }

        public static IServiceCollection AddZALVATIAData(this IServiceCollection services, Action<ZALVATIADataOptions> options)
        {
            _options = new ZALVATIADataOptions();
            options(_options);
            return AddZALVATIAData(services);
        }
    }

    public class ZALVATIADataOptions
    {
        public bool UseHttpContextAccessor { get; set; }
    }
}

/*
 * Registers the runtime's services and records the root service provider; the collection overloads
 * must run before the provider is built, and a provider overload after it, on the root provider.
 */
using System;
using CyneRex.Platform.Runtime;
using CyneRex.Platform.Runtime.ContextVariables.Impl;


namespace Microsoft.Extensions.DependencyInjection
{
	public static class ServiceCollectionExtension
	{
		[Obsolete("Use AddPlatformRuntime")]
		public static void UsePlatformRuntime(this IServiceCollection services)
		{
			services.AddSingleton<RootServiceProviderHolder>();
			// Transient, so every saved context resolves a new variable that captures the provider
			// and token current at that moment.
			services.AddTransient<ISavedRuntumeContextVariable, ServiceProviderContextVariable>();
			services.AddOptions();
		}

		public static void AddPlatformRuntime(this IServiceCollection services)
		{
			services.AddSingleton<RootServiceProviderHolder>();
			services.AddTransient<ISavedRuntumeContextVariable, ServiceProviderContextVariable>();
			services.AddOptions();
		}

		[Obsolete("Use UsePlatformRuntime")]
		public static void AddPlatformRuntime(this IServiceProvider sp)
		{
			sp.GetRequiredService<RootServiceProviderHolder>().ServiceProvider = sp;
		}

		public static void UsePlatformRuntime(this IServiceProvider sp)
		{
			sp.GetRequiredService<RootServiceProviderHolder>().ServiceProvider = sp;
		}
	}
}

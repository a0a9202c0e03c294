/*
 * Singleton slot for the root provider, filled by UsePlatformRuntime.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace CyneRex.Platform.Runtime
{
	internal class RootServiceProviderHolder
	{
		public IServiceProvider ServiceProvider { get; set; }
	}
}

using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;


namespace CyneRex.Platform.Runtime
{
	internal class SavedRuntumeContext : ISavedRuntumeContext
	{
		private readonly ISavedRuntumeContextVariable[] _variables;

		public SavedRuntumeContext()
		{
			// Variables are resolved at save time, so each captures the ambient values current at
			// this moment; they are applied in ascending RestoreOrder. They come from a scope of
			// their own, left to the collector with this saved context, so the root does not keep
			// them until it is disposed.
			_variables = RuntimeContext.Current.RootServiceProvider.CreateScope().ServiceProvider
				.GetServices<ISavedRuntumeContextVariable>()
				.OrderBy(x => x.RestoreOrder)
				.ToArray();
		}

		public IDisposable CreateScope()
		{
			// Every call restores the same variable instances.
			return new SavedRuntumeContextScope(_variables);
		}
	}
}

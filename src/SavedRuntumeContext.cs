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
			// this moment; they are applied in ascending RestoreOrder.
			_variables = RuntimeContext.Current.RootServiceProvider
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

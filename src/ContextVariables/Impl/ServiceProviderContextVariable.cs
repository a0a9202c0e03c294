using System;
using System.Threading;

namespace CyneRex.Platform.Runtime.ContextVariables.Impl
{
	internal class ServiceProviderContextVariable : ISavedRuntumeContextVariable, IDisposable
	{
		/// <summary>
		/// Field initializers read the ambient context when the variable is resolved, that is
		/// inside SaveContext.
		/// </summary>
		private IServiceProvider sp = RuntimeContext.Current.ServiceProvider;
		private CancellationToken cancellationToken = RuntimeContext.Current.CancellationToken;

		RuntimeContext _prev;

		/// <summary>
		/// Negative so it restores before variables using the default order 0 or above.
		/// </summary>
		public int RestoreOrder => -100;

		public void Dispose()
		{
			RuntimeContext.Current = _prev;
		}

		public void Restore()
		{
			_prev = RuntimeContext.Current;
			// Principal is not preserved, it is left null.
			RuntimeContext.Current = new RuntimeContext { ServiceProvider = sp, CancellationToken = cancellationToken };
		}
	}
}

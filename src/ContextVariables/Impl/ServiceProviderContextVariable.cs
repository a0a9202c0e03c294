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

		/// <summary>
		/// The contexts to put back, innermost first, kept per async flow: one instance serves every
		/// scope of its saved context, on any thread and nested.
		/// </summary>
		AsyncLocal<PreviousContext> _prev = new AsyncLocal<PreviousContext>();

		class PreviousContext
		{
			public RuntimeContext Context;
			public PreviousContext Next;
		}

		/// <summary>
		/// Negative so it restores before variables using the default order 0 or above.
		/// </summary>
		public int RestoreOrder => -100;

		public void Dispose()
		{
			RuntimeContext.Current = _prev.Value.Context;
			_prev.Value = _prev.Value.Next;
		}

		public void Restore()
		{
			_prev.Value = new PreviousContext { Context = RuntimeContext.Current, Next = _prev.Value };
			// Principal is not preserved, it is left null.
			RuntimeContext.Current = new RuntimeContext { ServiceProvider = sp, CancellationToken = cancellationToken };
		}
	}
}

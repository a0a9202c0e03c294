/*
 * Swaps the ambient RuntimeContext for a new one until disposed, then puts back whatever was
 * current on entry. Each constructor copies the values it isn't given from the previous context,
 * using null-safe reads so that a missing context yields null or default values. Because Current
 * lives in an AsyncLocal, a scope affects only its own async flow, and nested scopes must be
 * disposed innermost first.
 */
using System;
using System.Threading;
using System.Security.Principal;

namespace CyneRex.Platform.Runtime
{
	public class RuntimeContextScope : IDisposable
	{
		private readonly RuntimeContext _prev;
		private readonly CancellationTokenSource _source;
		/// <summary>
		/// Set only by the timeout constructors and null otherwise, so through it callers can
		/// cancel early.
		/// </summary>
		public CancellationTokenSource Source => _source;

		public RuntimeContextScope(IServiceProvider serviceProvider, CancellationToken token, IPrincipal principal)
		{
			_prev = RuntimeContext.Current;
			RuntimeContext.Current = new RuntimeContext() { ServiceProvider = serviceProvider, CancellationToken = token, Principal = principal };
		}

		public RuntimeContextScope(IServiceProvider serviceProvider, CancellationToken token)
		{
			_prev = RuntimeContext.Current;
			RuntimeContext.Current = new RuntimeContext() { ServiceProvider = serviceProvider, CancellationToken = token, Principal = _prev?.Principal };
		}

		public RuntimeContextScope(CancellationToken token)
		{
			_prev = RuntimeContext.Current;
			RuntimeContext.Current = new RuntimeContext() { ServiceProvider = _prev?.ServiceProvider, CancellationToken = token, Principal = _prev?.Principal };
		}

		public RuntimeContextScope(CancellationToken token, IPrincipal principal)
		{
			_prev = RuntimeContext.Current;
			RuntimeContext.Current = new RuntimeContext() { ServiceProvider = _prev?.ServiceProvider, CancellationToken = token, Principal = principal };
		}

		public RuntimeContextScope(IServiceProvider serviceProvider)
		{
			_prev = RuntimeContext.Current;
			RuntimeContext.Current = new RuntimeContext() { ServiceProvider = serviceProvider, CancellationToken = _prev?.CancellationToken ?? default, Principal = _prev?.Principal };
		}

		public RuntimeContextScope(IServiceProvider serviceProvider, IPrincipal principal)
		{
			_prev = RuntimeContext.Current;
			RuntimeContext.Current = new RuntimeContext() { ServiceProvider = serviceProvider, CancellationToken = _prev?.CancellationToken ?? default, Principal = principal };
		}

		/// <summary>
		/// Installs the given context unchanged; a null one makes Current fall back to
		/// DefaultContext.
		/// </summary>
		public RuntimeContextScope(RuntimeContext context)
		{
			_prev = RuntimeContext.Current;
			RuntimeContext.Current = context;
		}

		/// <summary>
		/// Timeout scopes keep only the previous ServiceProvider and leave Principal null. With 60
		/// seconds from RuntimeConfig, the token is cancelled 60 seconds after construction.
		/// </summary>
		public RuntimeContextScope(TimeSpan timeout)
		{
			_prev = RuntimeContext.Current;
			_source = new CancellationTokenSource(timeout);
			RuntimeContext.Current = new RuntimeContext() { ServiceProvider = _prev?.ServiceProvider, CancellationToken = _source.Token };
		}

		public RuntimeContextScope(IServiceProvider sp, TimeSpan timeout)
		{
			_prev = RuntimeContext.Current;
			_source = new CancellationTokenSource(timeout);
			RuntimeContext.Current = new RuntimeContext() { ServiceProvider = sp, CancellationToken = _source.Token };
		}

		/// <summary>
		/// Disposing the source stops its timer without cancelling the token.
		/// </summary>
		public void Dispose()
		{
			_source?.Dispose();
			RuntimeContext.Current = _prev;
		}
	}
}

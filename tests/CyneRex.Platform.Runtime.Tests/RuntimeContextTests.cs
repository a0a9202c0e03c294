/*
 * Tests for the ambient RuntimeContext: how registration and activation expose the root provider,
 * fallback to DefaultContext, how nested RuntimeContextScope instances swap and restore Current,
 * and how saved contexts and wrapped handlers carry a provider and token onto other threads.
 * BuildProvider gives each test a registered and activated provider, and OnBareThread runs code
 * where no context flows in. Any context seen there therefore came from the code under test.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.Platform.Runtime;
using CyneRex.Platform.Runtime.Config;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// DefaultContext is process-wide, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneRex.Platform.Runtime.Tests
{
	public class RuntimeContextTests
	{
		public class Dependency
		{
		}

		public class Consumer
		{
			public Consumer(Dependency dependency, string name)
			{
				Dependency = dependency;
				Name = name;
			}

			public Dependency Dependency { get; }
			public string Name { get; }
		}

		/// <summary>
		/// configure may be null; it runs after the runtime and scoped Dependency are registered
		/// but before the build, so tests can add options such as RuntimeConfig.
		/// </summary>
		private static ServiceProvider BuildProvider(Action<IServiceCollection> configure = null)
		{
			var services = new ServiceCollection();
			services.AddPlatformRuntime();
			services.AddScoped<Dependency>();
			configure?.Invoke(services);
			var provider = services.BuildServiceProvider();
			provider.UsePlatformRuntime();
			return provider;
		}

		/// <summary>
		/// Runs on a pool thread that inherits no execution context, so no RuntimeContext flows in.
		/// </summary>
		private static void OnBareThread(Action action)
		{
			Task task;
			// Task.Run captures the execution context when called, so it must sit inside the
			// suppression. GetResult rethrows the action's own exception, so a failed assertion
			// inside it fails the test.
			using (ExecutionContext.SuppressFlow())
			{
				task = Task.Run(action);
			}
			task.GetAwaiter().GetResult();
		}

		[Fact]
		public void RegistrationExposesRootProviderInsideScope()
		{
#pragma warning disable CS0618
			var services = new ServiceCollection();
			services.UsePlatformRuntime();
			var obsoleteRoot = services.BuildServiceProvider();
			obsoleteRoot.AddPlatformRuntime();
#pragma warning restore CS0618
			foreach (var root in new IServiceProvider[] { BuildProvider(), obsoleteRoot })
			{
				using (var scope = root.CreateScope())
				using (new RuntimeContextScope(scope.ServiceProvider))
				{
					Assert.Same(root, RuntimeContext.Current.RootServiceProvider);
				}
			}
		}

		[Fact]
		public void RootServiceProviderFailsWithoutUseOrRegistration()
		{
			var services = new ServiceCollection();
			services.AddPlatformRuntime();
			// Registered but not activated gives a null root, while a provider without
			// registration throws InvalidOperationException.
			var notUsed = new RuntimeContext { ServiceProvider = services.BuildServiceProvider() };
			Assert.Null(notUsed.RootServiceProvider);

			var notRegistered = new RuntimeContext { ServiceProvider = new ServiceCollection().BuildServiceProvider() };
			Assert.Throws<InvalidOperationException>(() => notRegistered.RootServiceProvider);
		}

		[Fact]
		public async Task CurrentFallsBackToDefaultAndDoesNotLeakFromAwaitedMethod()
		{
			var fallback = new RuntimeContext();
			// Set process-wide, so the finally block resets it to null for the tests that follow.
			RuntimeContext.DefaultContext = fallback;
			try
			{
				Assert.Same(fallback, RuntimeContext.Current);
				// The value set after the yield stays inside the awaited method's flow, so the
				// caller sees the fallback again.
				await SetCurrentAsync(new RuntimeContext());
				Assert.Same(fallback, RuntimeContext.Current);
			}
			finally
			{
				RuntimeContext.DefaultContext = null;
			}
		}

		private static async Task SetCurrentAsync(RuntimeContext context)
		{
			await Task.Yield();
			RuntimeContext.Current = context;
		}

		[Fact]
		public void ScopeSwapsCurrentAndCopiesWhatItIsNotGiven()
		{
			var root = BuildProvider();
			var principal = new GenericPrincipal(new GenericIdentity("user"), new string[0]);
			using (var source = new CancellationTokenSource())
			using (new RuntimeContextScope(root, CancellationToken.None, principal))
			{
				var outer = RuntimeContext.Current;
				// Given only a token, the inner scope keeps the outer provider and principal.
				// Disposing it puts back the very same outer context object.
				using (new RuntimeContextScope(source.Token))
				{
					Assert.Same(root, RuntimeContext.Current.ServiceProvider);
					Assert.Same(principal, RuntimeContext.Current.Principal);
					Assert.Equal(source.Token, RuntimeContext.Current.CancellationToken);
				}
				Assert.Same(outer, RuntimeContext.Current);
			}
			Assert.Null(RuntimeContext.Current);
		}

		[Fact]
		public void TimeoutScopeTokenCancels()
		{
			var root = BuildProvider();
			// The token cancels after 50 ms; the 30 s wait is only an upper bound for slow
			// machines.
			using (new RuntimeContextScope(root, TimeSpan.FromMilliseconds(50)))
			{
				Assert.Same(root, RuntimeContext.Current.ServiceProvider);
				Assert.True(RuntimeContext.Current.CancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30)));
			}
		}

		[Fact]
		public void SavedContextIsRestoredOnAnotherThread()
		{
			var root = BuildProvider();
			using (var source = new CancellationTokenSource())
			using (var scope = root.CreateScope())
			using (new RuntimeContextScope(scope.ServiceProvider, source.Token))
			{
				var saved = RuntimeContext.SaveContext();
				var other = new RuntimeContext();
				RuntimeContext seen = null, after = null;
				OnBareThread(() =>
				{
					// A distinct context is installed first, so disposing the restored scope must
					// bring back this one rather than null.
					RuntimeContext.Current = other;
					using (saved.CreateScope())
					{
						// Nested on the same saved context, each scope puts back its own.
						using (saved.CreateScope())
						{
						}
						// Read after the inner scope is disposed, so it shows the inner scope put
						// back the outer saved context.
						seen = RuntimeContext.Current;
					}
					after = RuntimeContext.Current;
				});
				Assert.Same(scope.ServiceProvider, seen.ServiceProvider);
				Assert.Equal(source.Token, seen.CancellationToken);
				Assert.Same(other, after);
			}
			// The root holds no saved variables, so disposing it leaves the ambient context alone.
			root.Dispose();
			Assert.Null(RuntimeContext.Current);
		}

		[Fact]
		public void ServicesAndInstancesComeFromCurrentProvider()
		{
			var root = BuildProvider();
			using (var scope = root.CreateScope())
			using (new RuntimeContextScope(scope.ServiceProvider))
			{
				var dependency = RuntimeContext.GetRequiredService<Dependency>();
				// Dependency is scoped, so the same instance proves resolution went through the
				// scope's provider.
				Assert.Same(scope.ServiceProvider.GetRequiredService<Dependency>(), dependency);

				// The constructor's Dependency comes from the provider and name from the passed
				// argument.
				var consumer = RuntimeContext.CreateInstance<Consumer>("name");
				Assert.Same(dependency, consumer.Dependency);
				Assert.Equal("name", consumer.Name);
			}
		}

		[Fact]
		public void HandlersRunInCapturedContextOnAnotherThread()
		{
			var root = BuildProvider();
			var args = new EventArgs();
			using (var scope = root.CreateScope())
			using (new RuntimeContextScope(scope.ServiceProvider))
			{
				object seenSender = null, seenArgs = null;
				IServiceProvider seenProvider = null;
				// The starting values are the opposite of the expected ones, so the assertions
				// fail if a handler never ran.
				bool cancellable = false, cancelled = true;
				Action<object, EventArgs> record = (sender, e) =>
				{
					seenSender = sender;
					seenArgs = e;
					seenProvider = RuntimeContext.Current.ServiceProvider;
					cancellable = RuntimeContext.Current.CancellationToken.CanBeCanceled;
					cancelled = RuntimeContext.Current.CancellationToken.IsCancellationRequested;
				};
				// Covers the generic overload, converted to EventHandler, and the non-generic
				// overload.
				var handlers = new EventHandler[] { new EventHandler(RuntimeContext.Handler<EventArgs>(record)), RuntimeContext.Handler(record) };
				foreach (var handler in handlers)
				{
					// Reset so the second handler cannot pass on the value left by the first.
					seenProvider = null;
					OnBareThread(() => handler(this, args));
					Assert.Same(this, seenSender);
					Assert.Same(args, seenArgs);
					Assert.Same(scope.ServiceProvider, seenProvider);
					// The handler's token must be cancellable, yet not already cancelled when the
					// call runs.
					Assert.True(cancellable);
					Assert.False(cancelled);
				}
			}
		}

		[Fact]
		public void HandlerTokenCancelsAfterConfiguredTimeout()
		{
			// With a 1 s event timeout the handler's token should cancel well before the 30 s wait
			// ends, so fired becomes true.
			var root = BuildProvider(services => services.Configure<RuntimeConfig>(c => c.EventProcessTimeoutSec = 1));
			using (var scope = root.CreateScope())
			using (new RuntimeContextScope(scope.ServiceProvider))
			{
				var fired = false;
				var handler = RuntimeContext.Handler<EventArgs>((sender, e) => fired = RuntimeContext.Current.CancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(30)));
				OnBareThread(() => handler(this, EventArgs.Empty));
				Assert.True(fired);
			}
		}
	}
}

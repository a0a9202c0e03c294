/*
 * Builds a dependency injection container with the platform runtime registered and activated, then
 * opens a scope and makes it the ambient RuntimeContext. Inside that scope it prints the root
 * provider, a service and an instance created through the context. It then saves the context and
 * restores it on a thread that inherited nothing, and wraps a handler that runs on such a thread
 * under the captured context.
 */
using System;
using System.Threading;
using CyneRex.Platform.Runtime;
using Microsoft.Extensions.DependencyInjection;

namespace RuntimeContextExample
{
	public class Greeter
	{
		private readonly string _name;

		public Greeter(string name)
		{
			_name = name;
		}

		public string Greet() => $"Hello, {_name}";
	}

	public static class Program
	{
		public static void Main()
		{
			var services = new ServiceCollection();
			services.AddPlatformRuntime();
			services.AddScoped<Random>();
			var root = services.BuildServiceProvider();
			// Activation runs on the built provider, not the collection; the tests show a
			// registered but never activated provider reports no root.
			root.UsePlatformRuntime();

			using (var scope = root.CreateScope())
			using (new RuntimeContextScope(scope.ServiceProvider))
			{
				Console.WriteLine($"root provider reached from scope: {RuntimeContext.Current.RootServiceProvider == root}");
				Console.WriteLine($"resolved service: {RuntimeContext.GetRequiredService<Random>().GetType().Name}");
				Console.WriteLine($"created instance: {RuntimeContext.CreateInstance<Greeter>("world").Greet()}");

				// Taken while the scope's context is ambient, so the lambda can restore it on a
				// thread that starts with none.
				var saved = RuntimeContext.SaveContext();
				RunOnBareThread(() =>
				{
					// Prints "none" when Current is null, which is what a thread without flowed
					// context sees here since no default is set.
					Console.WriteLine($"context on a new thread before restore: {RuntimeContext.Current?.ToString() ?? "none"}");
					using (saved.CreateScope())
					{
						Console.WriteLine($"restored on another thread: {RuntimeContext.Current.ServiceProvider == scope.ServiceProvider}");
					}
				});

				// The handler records the context current at this point, so it needs no restore
				// call when invoked elsewhere.
				var handler = RuntimeContext.Handler<EventArgs>((sender, e) =>
					Console.WriteLine($"handler sees captured provider: {RuntimeContext.Current.ServiceProvider == scope.ServiceProvider}, token cancellable: {RuntimeContext.Current.CancellationToken.CanBeCanceled}"));
				RunOnBareThread(() => handler(null, EventArgs.Empty));
			}
		}

		/// <summary>
		/// Starts a thread that inherits no execution context, so no RuntimeContext flows into it.
		/// </summary>
		private static void RunOnBareThread(Action action)
		{
			var thread = new Thread(() => action());
			// Start captures the execution context, so it must run inside the suppression; Join
			// keeps the output in order and ends before the scopes dispose.
			using (ExecutionContext.SuppressFlow())
			{
				thread.Start();
			}
			thread.Join();
		}
	}
}

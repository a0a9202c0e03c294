using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Security.Principal;
using CyneRex.Platform.Runtime.Config;

namespace CyneRex.Platform.Runtime
{
	public class RuntimeContext
	{
		public static RuntimeContext DefaultContext { get; set; }

		public static ISavedRuntumeContext SaveContext()
		{
			return new SavedRuntumeContext();
		}

		/// <summary>
		/// AsyncLocal keeps the value per async flow; a value set inside an awaited method does not
		/// leak back to its caller.
		/// </summary>
		private static AsyncLocal<RuntimeContext> _current = new AsyncLocal<RuntimeContext>();

		public static RuntimeContext Current
		{
			// Falls back to the process-wide DefaultContext when this flow has set nothing, so it
			// can be null if neither is set.
			get => _current.Value ?? DefaultContext;
			set => _current.Value = value;
		}

		public IServiceProvider ServiceProvider { get; set; }

		public CancellationToken CancellationToken { get; set; }

		public IPrincipal Principal { get; set; }

		/// <summary>
		/// Создать объект, подставив в конструктор необходимые сервисы, или задав их самостоятельно, при помощи args
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="args">Сервисы, которые следует использовать вместо тех, которые могли бы быть использованы из контейнера DI</param>
		/// <returns></returns>
		public static T CreateInstance<T>(params object[] args) =>
			ActivatorUtilities.CreateInstance<T>(Current.ServiceProvider, args);

		/// <summary>
		/// Requires AddPlatformRuntime registration; GetRequiredService throws otherwise.
		/// </summary>
		public IServiceProvider RootServiceProvider => ServiceProvider.GetRequiredService<RootServiceProviderHolder>().ServiceProvider;

		public static T GetRequiredService<T>() => Current.ServiceProvider.GetRequiredService<T>();

		/// <summary>
		/// Получить обертку для обработчика событий, чтобы во время его работы был установлен контекст,
		/// актуальный на момент добавления обработчика
		/// </summary>
		/// <typeparam name="T">Тип объекта EventArgs</typeparam>
		/// <param name="action">Исполняемый код обработчика события</param>
		/// <returns>Исполняемый код, в который будет внедрен текущий контекст</returns>
		public static EventHandler<T> Handler<T>(Action<object, T> action)
		{
			// Timeout and context are captured when the handler is created, not when the event
			// fires.
			var timeout = Current.ServiceProvider.GetRequiredService<IOptions<RuntimeConfig>>().Value.EventProcessTimeoutSec;
			var context = SaveContext();
			return (sender, e) =>
			{
				// Order matters: the saved context is restored first, then the timeout scope
				// copies its ServiceProvider and adds a fresh token; the Principal is not carried
				// into the handler.
				using (context.CreateScope())
				using (new RuntimeContextScope(TimeSpan.FromSeconds(timeout)))
				{
					action(sender, e);
				}
			};
		}

		/// <summary>
		/// Получить обертку для обработчика событий, чтобы во время его работы был установлен контекст,
		/// актуальный на момент добавления обработчика
		/// </summary>
		/// <param name="action">Исполняемый код обработчика события</param>
		/// <returns>Исполняемый код, в который будет внедрен текущий контекст</returns>
		public static EventHandler Handler(Action<object, EventArgs> action)
		{
			// Non-generic twin of the overload above with identical capture and scope order.
			var timeout = Current.ServiceProvider.GetRequiredService<IOptions<RuntimeConfig>>().Value.EventProcessTimeoutSec;
			var context = SaveContext();
			return (sender, e) =>
			{
				using (context.CreateScope())
				using (new RuntimeContextScope(TimeSpan.FromSeconds(timeout)))
				{
					action(sender, e);
				}
			};
		}
	}
}

namespace CyneRex.Platform.Runtime.Config
{
	/// <summary>
	/// Bound through IOptions and read when Handler wraps a delegate.
	/// </summary>
	public class RuntimeConfig
	{
		/// <summary>
		/// Таймаут обработчиков 
		/// </summary>
		public int EventProcessTimeoutSec { get; set; } = 60;
	}
}

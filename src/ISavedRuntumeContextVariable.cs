/*
 * One captured piece of ambient state, reapplied and undone per scope.
 */
using System;

namespace CyneRex.Platform.Runtime
{
	public interface ISavedRuntumeContextVariable : IDisposable
	{
		int RestoreOrder { get; }
		void Restore();
	}
}

/*
 * Lets a saved ambient context be reapplied within a disposable scope.
 */
using System;

namespace CyneRex.Platform.Runtime
{
	public interface ISavedRuntumeContext
	{
		IDisposable CreateScope();
	}
}

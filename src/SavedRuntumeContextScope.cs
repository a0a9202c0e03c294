/*
 * Applies each saved variable on creation and undoes them on disposal.
 */
using System;

namespace CyneRex.Platform.Runtime
{
	internal class SavedRuntumeContextScope : IDisposable
	{
		ISavedRuntumeContextVariable[] _variables;

		public SavedRuntumeContextScope(ISavedRuntumeContextVariable[] variables)
		{
			_variables = variables;
			// Applied in the array's order, which is ascending RestoreOrder as sorted at save
			// time.
			foreach (var v in _variables)
			{
				v.Restore();
			}
		}

		#region IDisposable Support

		private bool disposedValue;

		protected virtual void Dispose(bool disposing)
		{
			// Guards against a second Dispose, which would undo each variable again.
			if (!this.disposedValue)
			{
				if (disposing)
				{
					foreach (var v in _variables)
					{
						v.Dispose();
					}
				}

				this.disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		#endregion IDisposable Support
	}
}

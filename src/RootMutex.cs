using System;
using System.Diagnostics;
using System.Threading;

namespace CyveVo.Launcher
{
	// Cross-launcher mutex, one per install root, so that only one launcher
	// works on an install at a time.
	internal sealed class RootMutex : IDisposable
	{
		private readonly Mutex _m;
		private bool _held;

		internal RootMutex(string root)
		{
			// Named per root, so launchers on different installs do not block each other.
			_m = new Mutex(false, Paths.MutexName(root));
		}

		internal bool Held { get { return _held; } }

		private const int HoldPollMs = 250;

		internal bool TryAcquire(int ms)
		{
			if (_held)
			{
				return true;
			}
			try
			{
				// A wait that times out leaves _held false.
				_held = _m.WaitOne(ms);
			}
			catch (AbandonedMutexException)
			{
				// A previous owner died holding it.
				_held = true;
			}
			return _held;
		}

		// Waits up to max. The caller is responsible for not proceeding
		// without it. max bounds only the wait.
		internal bool Acquire(TimeSpan max, CancellationToken ct)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!_held)
			{
				ct.ThrowIfCancellationRequested();

				// Waits in short slices so cancellation is noticed within about HoldPollMs.
				if (TryAcquire(HoldPollMs))
				{
					return true;
				}
				// Checked after a failed slice, so the total wait can pass max by up to one slice.
				if (sw.Elapsed > max)
				{
					return false;
				}
			}
			return true;
		}

		internal void Release()
		{
			if (!_held)
			{
				return;
			}
			// Cleared before release so a failing release still leaves Dispose idempotent.
			_held = false;
			try
			{
				_m.ReleaseMutex();
			}
			catch (ApplicationException) { }
		}

		public void Dispose()
		{
			Release();
			_m.Dispose();
		}
	}
}

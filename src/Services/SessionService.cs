/*
 * Tracks one session deadline and polls it with a WPF DispatcherTimer, raising Expired when the
 * deadline passes. StartSession sets the deadline and starts polling, Refresh can move it, and
 * EndSession stops polling and clears it. The timer runs on the creating thread's dispatcher, so
 * Expired fires there.
 */
using System;
using System.Windows.Threading;

namespace TorleVex.Services
{
	public sealed class SessionService : IDisposable
	{
		private readonly DispatcherTimer _timer;

		public TimeSpan TickInterval { get; set; } = TimeSpan.FromSeconds(5);

		private DateTimeOffset? _expiresAt;

		public event EventHandler Expired;

		public DateTimeOffset? ExpiresAt 
		{ 
			get
			{
				return _expiresAt;
			}
		}

		public SessionService()
		{
			_timer = new DispatcherTimer { Interval = TickInterval };
			_timer.Tick += OnTick;
		}

		public void StartSession(TimeSpan duration)
		{
			_expiresAt = DateTimeOffset.Now + duration;
			// Reapplies TickInterval, because the constructor read the default before callers
			// could change it.
			_timer.Interval = TickInterval;
			_timer.Start();
		}

		public void Refresh(TimeSpan? extendBy = null)
		{
			if (!_expiresAt.HasValue) return;
			// Only a started session can be refreshed. Refresh sets the deadline to now plus
			// extendBy instead of adding to the old deadline.
			_expiresAt = extendBy.HasValue ? DateTimeOffset.Now + extendBy.Value : _expiresAt; // or keep existing expiry if not extending
		}

		public void EndSession()
		{
			_timer.Stop();
			_expiresAt = null;
		}

		public bool IsExpired()
		{
			return _expiresAt.HasValue && DateTimeOffset.Now >= _expiresAt.Value;
		}

		private void OnTick(object sender, EventArgs e)
		{
			if (IsExpired()) 
			{ 
				// Stopping first means Expired fires once per StartSession. Handler exceptions are
				// caught so they do not leave the tick.
				_timer.Stop();
				try { Expired?.Invoke(this, EventArgs.Empty); } catch { Console.WriteLine("OnTick error"); }
			}
		}

		public void Dispose()
		{
            _timer.Stop();
            _timer.Tick -= OnTick;
        }
	}
}

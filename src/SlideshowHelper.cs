/*
 * Counts whole seconds of a slide on a one-second DispatcherTimer and marks the slide expired once
 * the count reaches the configured timeout.
 */
namespace MediaController
{
	using System;
	using System.Windows.Threading;

	public class SlideshowHelper
	{
        public bool Paused { get; set; }

		public TimeSpan Duration { get; set; }
		int _position;
		/// <summary>
		/// Stored as whole seconds, so setting 2.7 seconds keeps 2.
		/// </summary>
		public TimeSpan Position { get { return TimeSpan.FromSeconds(_position); } set { _position = (int)value.TotalSeconds; } }

        public DateTime StartTime = DateTime.Now;
        public DateTime EndTime = DateTime.Now;
		public DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal);
		bool fExpired = false;
		public SlideshowHelper()
		{
			Duration = new TimeSpan(0, 0, Global.Current.UserSettings.SlideShowTimeout);
			timer.Interval = new TimeSpan(0, 0, 1);
			timer.Tick += (s, e) =>{
			// With a timeout of 5, the fifth tick stops the timer and sets the expired flag; a
			// timeout of 0 expires on the first tick.
			if (++_position >=(int) Duration.TotalSeconds){
				timer.Stop();		
				fExpired = true;
			}};
		}


		public bool HasExpired()
		{
			return fExpired;
		}
		public void Start()
		{
			if (timer.IsEnabled)
			{
				return;
			}
			// The timeout is read again on each fresh start, so a changed setting applies to the
			// next run.
			Duration = new TimeSpan(0, 0, Global.Current.UserSettings.SlideShowTimeout);
			_position = 0;
			fExpired = false;
			timer.Start();

		}
		public void Pause()
		{
			// After expiry, Pause and Resume do nothing, so the timer stays stopped until Reset or
			// Start.
			if (fExpired)
			{
				return; 
			}
            Paused = true;
			timer.Stop();
		}

		public void Resume()
		{
			if (fExpired)
			{
				return;
			}
			timer.Start();
		}

		/// <summary>
		/// Restarts the timer even after expiry, and keeps both the position and the expired flag.
		/// </summary>
		public void ForceResume()
		{
			try
			{
				timer.Stop();
			}
			catch
			{
			}

			try
			{
				timer.Start();
			}
			catch
			{
			}
		}


		public void Stop()
		{
			if (timer.IsEnabled)
			{
				timer.Stop();
			}
		}
		public void Restart()
		{
			Stop();
			Start();
		}

		public void Reset()
		{
			this._position = 0;
			this.fExpired = false;
		}

        public void StartOrResume() 
        {
            // A paused show goes on from its position; otherwise counting restarts from zero.
            if (Paused)
            {
                Resume();
                Paused = false;
            }
            else
            {
                Reset();
                Start();
            }
        }
    }
}

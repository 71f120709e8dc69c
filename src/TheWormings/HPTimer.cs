namespace TheWormings
{
	/// <summary>
	/// High performance timer class. Dinamically computes FPS and elapsed time since last frame.
	/// </summary>
	public class HPTimer
	{
		#region Instance variables.
		/// <summary>
		/// Counter frequency; every tick difference is divided by it to get seconds.
		/// </summary>
		private long ticksPerSecond;			// Ticks per second since performance counter is started.
		
		private long currentTime;				// Time (in counter ticks) of current frame.
		private long lastTime;					// Time (in counter ticks) of last (processed) frame.
		private long lastFPSUpdate;				// Time (in counter ticks) of last fps update.
		/// <summary>
		/// Half a second of ticks: at 10,000,000 ticks per second this is 5,000,000, so FPS
		/// refreshes about twice a second.
		/// </summary>
		private long FPSUpdateInterval;			// Interval at which FPS is computed.
		/// <summary>
		/// Frames counted since the last FPS refresh, reset to zero at each refresh.
		/// </summary>
		private uint numFrames;					// Number of frames during the last second.
		private float runningTime;				// The frame running time.
		private float elapsedTime;				// The elapsed time during next frame.
		private float fps;						// Frames per second.
		
		private bool timerStopped;				// Whether the timer is stopped.

		public bool Stopped
		{
			get { return timerStopped; }
		}

		public float FPS
		{
			get { return fps; }
		}

		public float ElapsedTime
		{
			get
			{
				// Paused frames report zero so callers advance nothing; the stored value is kept.
				if(this.Stopped)
					return 0.0f;

				return elapsedTime;
			}
		}

		public float RunningTime
		{
			get { return runningTime; }
		}
		#endregion


		/// <summary>
		/// HPTimer: default constructor.
		/// </summary>
		/// Purpose: constructs the object.
		public HPTimer()
		{
			// Start performance counter, stopping it since it is not required yet.
			NativeMethods.QueryPerformanceFrequency(ref ticksPerSecond);
			// The timer starts stopped; Update does nothing until Start is called.
			timerStopped = true;

			// FPS computing interval.
			FPSUpdateInterval = ticksPerSecond >> 1;
		}


		/// <summary>
		/// HPTimer.Start
		/// </summary>
		/// Purpose: requires the performance counter ticks, setting up important fields (like lastTime).
		public void Start()
		{
			// Already started.
			if(!Stopped)
				return;

			// Rebasing lastTime to now keeps the paused gap out of the next elapsed time.
			NativeMethods.QueryPerformanceCounter(ref lastTime);
			timerStopped = false;
		}


		/// <summary>
		/// HPTimer.Stop
		/// </summary>
		/// Purpose: sets the timerStopped flag true.
		public void Stop()
		{
			// Already stopped.
			if(Stopped)
				return;

			// The part of a frame before stopping is added to runningTime here, and Start rebases
			// lastTime, so that span is counted once.
			long now = 0;
			NativeMethods.QueryPerformanceCounter(ref now);
			// Seems strange to add elapsedTime but in this way the timer is resumed at the same point it was stopped.
			runningTime += (float)(now - lastTime) / ticksPerSecond;
			timerStopped = true;
		}


		/// <summary>
		/// HPTimer.Update
		/// </summary>
		/// Purpose: updates frame time and elapsed time since last frame. Runs on every frame.
		public void Update()
		{
			// No need for update.
			if(Stopped) return;

			// Get the current frame's counter ticks and define fps and elapsed time.
			NativeMethods.QueryPerformanceCounter(ref currentTime);
			// Example: 166,666 ticks at 10,000,000 per second is about 0.0167 s.
			elapsedTime = (float)(currentTime - lastTime) / ticksPerSecond;
			runningTime += elapsedTime;
			numFrames++;

			// Update fps
			if(currentTime - lastFPSUpdate >= FPSUpdateInterval)
			{
				// Example: 30 frames over 0.5 s gives 60 fps.
				float currentUpdateTime = (float)currentTime / ticksPerSecond;
				float previousUpdateTime = (float)lastFPSUpdate / ticksPerSecond;
				fps = (float)numFrames / (currentUpdateTime - previousUpdateTime);
				lastFPSUpdate = currentTime;
				numFrames = 0;
			}

			// Must come last, so the next elapsed time is measured from this frame.
			lastTime = currentTime;
		}
	}
}

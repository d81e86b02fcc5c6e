namespace TinyTween
{
	/// <summary>
	/// Blends start toward end over duration seconds; each Update advances the elapsed time.
	/// </summary>
	public class Tween<T> : ITween<T> where T : struct
	{
		private readonly LerpFunc<T> lerpFunc;

		private T start;
		private T end;
		private float duration;
		private float elapsed;
		private ScaleFunc scaleFunc;

		public TweenState State { get; private set; } = TweenState.Stopped;

		public T CurrentValue { get; private set; }

		public Tween(LerpFunc<T> lerpFunc)
		{
			this.lerpFunc = lerpFunc;
		}

		public void Start(T start, T end, float duration, ScaleFunc scaleFunc)
		{
			this.start = start;
			this.end = end;
			this.duration = duration;
			this.scaleFunc = scaleFunc;
			elapsed = 0;
			CurrentValue = start;
			State = TweenState.Running;
		}

		public void Pause()
		{
			if (State == TweenState.Running)
			{
				State = TweenState.Paused;
			}
		}

		public void Resume()
		{
			if (State == TweenState.Paused)
			{
				State = TweenState.Running;
			}
		}

		public void Stop(StopBehavior stopBehavior)
		{
			State = TweenState.Stopped;
			if (stopBehavior == StopBehavior.ForceComplete)
			{
				CurrentValue = end;
			}
		}

		public void Update(float elapsedTime)
		{
			if (State != TweenState.Running)
			{
				return;
			}

			elapsed += elapsedTime;
			// The end is reached once elapsed covers duration; this also keeps a zero duration
			// from dividing by zero.
			if (elapsed >= duration)
			{
				Stop(StopBehavior.ForceComplete);
				return;
			}

			CurrentValue = lerpFunc(start, end, scaleFunc(elapsed / duration));
		}
	}
}

using UnityEngine;


namespace TinyTween
{
	public enum TweenState
	{
		Running,
		Paused,
		Stopped
	}

	public enum StopBehavior
	{
		/// <summary>
		/// Leave the value as-is
		/// </summary>
		AsIs,

		/// <summary>
		/// Force-apply the final value
		/// </summary>
		ForceComplete
	}

	/// <summary>
	/// Maps linear progress to eased progress.
	/// </summary>
	public delegate float ScaleFunc(float progress);
	/// <summary>
	/// Blends start toward end by the given progress.
	/// </summary>
	public delegate T LerpFunc<T>(T start, T end, float progress);

	public interface ITween
	{
		TweenState State { get; }
		void Pause();
		void Resume();
		void Stop(StopBehavior stopBehavior);

		/// <summary>
		/// Update the tween progress, given real-time seconds elapsed
		/// </summary>
		/// <param name="elapsedTime">Time elapsed in seconds since last Update()</param>
		void Update(float elapsedTime);
	}

	/// <summary>
	/// Restricted to value types, so CurrentValue returns a copy.
	/// </summary>
	public interface ITween<T> : ITween where T : struct
	{
		T CurrentValue { get; }
		/// <summary>
		/// The scale function shapes progress over the duration.
		/// </summary>
		void Start(T start, T end, float duration, ScaleFunc scaleFunc);
	}
}

using UnityEngine;

/// <summary>
/// Fires of a monitor trigger (that supports the reporting of exceptions) when
/// the frame rate falls below a specified framerate for a preset number of
/// seconds.
/// </summary>
public class FramerateMonitor : UserReportingMonitor
{
	/// <summary>
	/// The maximum number of seconds for which the minimum
	/// framerate is checked against.
	/// </summary>
	public float MaximumDurationInSeconds = 10f;
	
	/// <summary>
	/// The minimum framerate as determined by:
	/// float fps = 1f / Time.deltaTime;
	/// </summary>
	public float MinimumFramerate = 15f;
	
	/// <summary>
	/// Seconds of consecutive slow frames; one fast frame resets it to zero.
	/// </summary>
	private float duration = 0f;
	
	void Update()
	{
		var deltaTime = Time.deltaTime;
		var fps = 1f / deltaTime;
	
		// With the default 15, any frame longer than about 66.7 ms counts as slow.
		if (fps < MinimumFramerate)
		{
			duration += deltaTime;
		}
		else
		{
			duration = 0;
		}
	
		if (duration > MaximumDurationInSeconds)
		{
			// Reset before triggering so that a long slow stretch fires once per 10 seconds, not
			// on every frame.
			duration = 0f;
			Trigger();
		}
	}
}

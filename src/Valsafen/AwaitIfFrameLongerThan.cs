using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Valsafen
{
	/// <summary>
	/// An awaitable that completes if the frame time is greater than a specified amount
	/// </summary>
	public class AwaitIfFrameLongerThan : INotifyCompletion
	{
		private readonly float _thresholdMilliseconds;

		private readonly IFrameTimeChecker _frameTimeChecker;

		private TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

		public AwaitIfFrameLongerThan(float thresholdMilliseconds, IFrameTimeChecker frameTimeChecker)
		{
			_thresholdMilliseconds = thresholdMilliseconds;
			_frameTimeChecker = frameTimeChecker ?? throw new ArgumentNullException(nameof(frameTimeChecker));
		}

		/// <summary>
		/// When the current frame is already longer than the threshold, the pending source
		/// completes and a fresh one replaces it, so the next await waits again.
		/// </summary>
		public bool IsCompleted
		{
			get
			{
				if (_frameTimeChecker.MillisecondsSinceLastFrame > _thresholdMilliseconds)
				{
					_tcs.TrySetResult(true);
					var isCompleted = _tcs.Task.IsCompleted;
					_tcs = new TaskCompletionSource<bool>();
					return isCompleted;
				}
				else
				{
					return _tcs.Task.IsCompleted;
				}
			}
		}

		/// <summary>
		/// Waits for whatever remains of the threshold plus 1 ms. With a threshold of 16 and 10
		/// elapsed, that is 7 ms. With 20 elapsed, it is max(0, -4) + 1 = 1 ms.
		/// </summary>
		public void OnCompleted(Action continuation)
		{
			// Resumes on the awaiting thread's context once the threshold has passed since the frame began, or IsCompleted found a longer frame
			var frameLongerThanThreshold = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, _thresholdMilliseconds - _frameTimeChecker.MillisecondsSinceLastFrame) + 1));
			// Resumes on the captured synchronization context if there is one, otherwise on the
			// current scheduler.
			Task.WhenAny(_tcs.Task, frameLongerThanThreshold).ContinueWith((_) =>
			{
				continuation();
			}, SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current);
		}

		public void GetResult()
		{
		}

		/// <summary>
		/// The instance is its own awaiter, so repeated awaits share one completion source.
		/// </summary>
		public AwaitIfFrameLongerThan GetAwaiter()
		{
			return this;

		}
	}
}

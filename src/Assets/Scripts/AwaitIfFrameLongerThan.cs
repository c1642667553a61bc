using System;
using System.Runtime.CompilerServices;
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

		public void OnCompleted(Action continuation)
		{
			_tcs.Task.ContinueWith((_) =>
			{
				continuation();
			});
		}

		public void GetResult()
		{
		}

		public AwaitIfFrameLongerThan GetAwaiter()
		{
			return this;

		}
	}
}

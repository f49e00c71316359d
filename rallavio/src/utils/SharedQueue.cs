#region USING

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace rallavio.utils
{
	public delegate void dReadOnlyQueueEvent<T>(IReadOnlyQueue<T> queue_, T item_);

	#region IREADONLYQUEUE

	public interface IReadOnlyQueue<T> : IEnumerable<T>
	{
		event Action<T>							WhenEnqueued;								// полезно, чтобы отслеживать выигрыш задачи для обработки, если Enqueue вызывается после Dequeue из контекста задачи
		event dReadOnlyQueueEvent<T>			WhenEnqueuedTo;								// для использования с TaskQueue (разделяемой очереди для нескольких таскеров)
		WaitHandle								WaitHandle					{ get; }

		bool			wait(CancellationToken? cancel_ = null);
		bool			wait(int nMilliseconds_, CancellationToken? cancel_ = null);
		bool			wait(TimeSpan time_, CancellationToken? cancel_ = null);
		bool			wait(int nMilliseconds_, bool bExitContext_);
		bool			wait(TimeSpan time_, bool bExitContext_);
		Task			syncProcess(SmartThread sync_, Action<T> dProcess_);		// транслятор из SafeQueue в TaskQueue

		T				Dequeue();
		T				Dequeue(int nMilliseconds_, CancellationToken? cancel_ = null);
		T				Dequeue(TimeSpan time_, CancellationToken? cancel_ = null);
		T				Peek();
	}

	public interface IWriteOnlyQueue<T>
	{
		event Action<T>				WhenDequeued;				// полезно, чтобы отслеживать Peek в SafeQueue, если владелец Dequeue вызывается из контекста задачи

		void					Enqueue(T item_);
	}

	public interface IQueue<T> : IReadOnlyQueue<T>, IWriteOnlyQueue<T>
	{
	}

	#endregion
}

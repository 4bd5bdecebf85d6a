using System.Collections.Generic;

/// <summary>
/// Queue access shared between the sequence serializer thread and the player coroutine
/// </summary>
public static class QueueExtensions
{
	public static void LockingEnqueue<T>(this Queue<T> queue, T item)
	{
		lock (queue)
		{
			queue.Enqueue(item);
		}
	}

	public static T LockingDequeue<T>(this Queue<T> queue)
	{
		lock (queue)
		{
			return queue.Dequeue();
		}
	}
}

using System;
using System.Threading;

namespace RalbeTo
{
	/// <summary>
	/// Queues work off the request thread.  Anything a work item throws is caught and raised
	/// through <see cref="UnhandledException"/> instead of ending the process.
	/// </summary>
	internal class InternalThreadPool
	{
		private InternalThreadPool()
		{
		}

		/// <summary>
		/// Raised when a queued work item throws.
		/// </summary>
		public static event UnhandledExceptionEventHandler UnhandledException;

		/// <summary>
		/// Queues a work item.
		/// </summary>
		/// <param name="callback">The work to do.</param>
		/// <param name="state">The state handed to the callback.</param>
		/// <returns>True if the item was queued.</returns>
		public static bool QueueUserWorkItem(WaitCallback callback, object state)
		{
			return ThreadPool.QueueUserWorkItem(new WaitCallback(Run), new object[] { callback, state });
		}

		private static void Run(object item)
		{
			object[] args = (object[])item;
			try
			{
				((WaitCallback)args[0])(args[1]);
			}
			catch(Exception ex)
			{
				try
				{
					UnhandledExceptionEventHandler handler = UnhandledException;
					if(handler != null)
						handler(typeof(InternalThreadPool), new UnhandledExceptionEventArgs(ex, false));
				}
				catch
				{
				}
			}
		}
	}
}

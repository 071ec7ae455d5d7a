namespace RalbeTo.Tests.Core
{
	using System;
	using System.Threading;
	using Xunit;

	public class InternalThreadPoolTests
	{
		[Fact]
		public void An_exception_in_a_work_item_is_raised_as_UnhandledException()
		{
			ManualResetEvent raised = new ManualResetEvent(false);
			object caught = null;
			UnhandledExceptionEventHandler handler = delegate(object sender, UnhandledExceptionEventArgs e)
			{
				caught = e.ExceptionObject;
				raised.Set();
			};

			InternalThreadPool.UnhandledException += handler;
			try
			{
				Assert.True(InternalThreadPool.QueueUserWorkItem(delegate(object state) { throw new InvalidOperationException((string)state); }, "from the pool"));
				Assert.True(raised.WaitOne(10000));
				Assert.Equal("from the pool", Assert.IsType<InvalidOperationException>(caught).Message);
			}
			finally
			{
				InternalThreadPool.UnhandledException -= handler;
			}
		}
	}
}

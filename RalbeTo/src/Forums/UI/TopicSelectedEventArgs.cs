using System;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Carries the topic chosen in a selection event. It may be null when constructed with null.
	/// </summary>
	class TopicSelectedEventArgs : EventArgs
	{
		private Topic _topic = null;
		public TopicSelectedEventArgs(Topic topic)
		{
			_topic = topic;
		}
		public Topic Topic
		{
			get { return _topic; }
		}
	}
}

/*
 * Finds event handlers and timers by reflection over the linked assemblies and gives the rest of
 * the code one place to fire them. The single instance is created on first access to Coordinator.
 * It scans for static methods marked with SubscribeAttribute and groups them by key. TriggerEvent
 * runs a key's handlers on the calling thread, while TriggerAsyncEvent hands the same list to a
 * pool thread. Timers are built separately by CreateTimers, which must run before GetTimer or
 * DisposeTimers, since the timer table is null until then.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.Threading;
using RalbeTo.Components;

namespace RalbeTo {

	/// <summary>
	/// This class acts as the middle man between forums components and event handlers.  This class implements
	/// a singleton pattern.
	/// </summary>
	internal class ComponentCoordinator {

		#region Declarations
		/// <summary>
		/// Timers keyed by name without regard to case; null until CreateTimers runs.
		/// </summary>
		private IDictionary _timers	= null;
		/// <summary>
		/// Maps each subscription key to an ArrayList of EventHandler delegates, kept in the order
		/// they were found.
		/// </summary>
		private IDictionary _events	= null;
		private static ComponentCoordinator _coordinator	= null;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates the instance and registers the subscribed event handlers.
		/// </summary>
		private ComponentCoordinator() {
			// Scan for static methods with the Subscribe attribute in all assemblies
			this._events	= new HybridDictionary();

			foreach(Assembly assembly in Globals.GetLinkedAssemblies()) {
				foreach(Type type in assembly.GetTypes()) {
					foreach(MethodInfo info in type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)) {
						// Only methods declared by the scanned type itself are registered, so each
						// handler is tied to the type that declares it.
						if(info.DeclaringType == type && info.IsStatic) {
							SubscribeAttribute[] attributes	= info.GetCustomAttributes(typeof(SubscribeAttribute), true) as SubscribeAttribute[];
							foreach(SubscribeAttribute attr in attributes) {
								// Get the key
								object key	= attr.Key;
								if(!this._events.Contains(key)) {
									this._events[key]=new ArrayList();
								}
								(this._events[key] as ArrayList).Add(Delegate.CreateDelegate(typeof(EventHandler), info));
							}
						}
					}
				}
			}
		}
		#endregion

		#region Timers

		public virtual void CreateTimers() {
			this._timers	= new HybridDictionary(true);

			foreach(Assembly assembly in Globals.GetLinkedAssemblies()) {
				foreach(Type type in assembly.GetTypes()) {
					// Get the attributes
					TimerAttribute[] attrs	= type.GetCustomAttributes(typeof(TimerAttribute), false) as TimerAttribute[];
					if(attrs.Length > 0) {
						// Find the create timer method
						MethodInfo timerMethod	= type.GetMethod("CreateTimer", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
						if(timerMethod != null) {
							for(int i=0;i<attrs.Length;i++) {
								System.Threading.Timer timer	= timerMethod.Invoke(null, new object[] { attrs[i].Name }) as System.Threading.Timer;
								// A name already in the table isn't replaced, so the first timer
								// created for a name is the one kept.
								if(timer != null && !this._timers.Contains(attrs[i].Name)) {
									this._timers.Add(attrs[i].Name, timer);
								}
							}
						}
					}
				}
			}
		}

		public virtual void DisposeTimers() {
			foreach(System.Threading.Timer timer in this._timers.Values) {
				timer.Dispose();
			}
		}

		public virtual System.Threading.Timer GetTimer(string name) {
			// Returns null for a name that has no timer.
			return (System.Threading.Timer)this._timers[name];
		}
		#endregion

		#region Properties

		/// <summary>
		/// Returns an instance of this class.
		/// </summary>
		public static ComponentCoordinator Coordinator {
			get {
				// The instance is built lazily, so the reflection scan runs on first access.
				if(_coordinator == null) {
					_coordinator	= new ComponentCoordinator();
				}
				return _coordinator;
			}
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// This triggers the registered avents for the specified key.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void TriggerEvent(object key, object sender, EventArgs e) {
			ArrayList coll	= this._events[key] as ArrayList;
			if(coll == null) {
				// A key with no subscribers is simply ignored.
				return;
			}
			// Handlers run one after another; an exception from one propagates to the caller and
			// skips the handlers after it.
			foreach (EventHandler @event in coll) {
				@event.Invoke(sender, e);
			}
		}

		/// <summary>
		/// This triggers the registered avents for the specified key.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void TriggerAsyncEvent(object key, object sender, EventArgs e) {
			ArrayList coll	= this._events[key] as ArrayList;
			if(coll == null) {
				return;
			}
			// The key's list itself, the sender and the arguments travel together as one object
			// array, which AsyncHandler unpacks in the same order.
			InternalThreadPool.QueueUserWorkItem(new WaitCallback(AsyncHandler), new object[] { coll, sender, e });
		}

		/// <summary>
		/// The async event handler.
		/// </summary>
		/// <param name="state"></param>
		protected static void AsyncHandler(object state) {
			object[] objects		= state as object[];
			ArrayList coll			= objects[0] as ArrayList;
			object sender			= objects[1];
			EventArgs e				= objects[2] as EventArgs;
			if(coll == null) {
				return;
			}
			foreach (EventHandler @event in coll) {
				// Each handler is guarded on its own, so a failure is recorded and the remaining
				// handlers still run.
				try {
					@event.Invoke(sender, e);
				} catch(Exception err) {
					ExceptionTracker.RecordException(err);
				}
			}
		}

		#endregion
	}
}

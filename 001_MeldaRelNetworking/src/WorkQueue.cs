using System;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using System.Text;
using System.Runtime.CompilerServices;

namespace MeldaRel.Networking
{
	#region WorkQueueEventArgs class
	/// <summary>
	/// Event data carrying the items dequeued from a <see cref="WorkQueue"/>.
	/// </summary>
	public class WorkQueueEventArgs : EventArgs
	{
		
		#region Member Variables and Constants
		//--------------------------------------------------
		public readonly object[] DequeuedObjects;
		#endregion
		
		#region Construction and Finalization
		//--------------------------------------------------
		/// <summary>
		/// Initializes an instance of type 
		/// <see cref="WorkQueueEventArgs"/>.
		/// </summary>
		public WorkQueueEventArgs(object[] dequeuedObjects)
		{
		///////////////////////////////////////////////////
			DequeuedObjects = dequeuedObjects;
		///////////////////////////////////////////////////
		}
		#endregion
		
	} // class WorkQueueEventArgs
	#endregion

	#region WorkQueueEventHandler delegate
	/// <summary>
	/// A delegate used to handle <see cref="WorkQueue.ItemQueued"/> events.
	/// </summary>
	/// <param name="sender">This <see cref="WorkQueue"/>.</param>
	/// <param name="e">The items that were dequeued.</param>
	/// <remarks>Required to support designer.</remarks>
	public delegate void WorkQueueEventHandler(object sender, WorkQueueEventArgs e );
	#endregion

	/// <summary>
	/// Implements a thread-safe queue.
	/// </summary>
	[DefaultEvent("ItemQueued")]
	public class WorkQueue : Component, IEnumerable
	{

		#region Inner Classes
		//--------------------------------------------------
		// WorkQueueItem
		//--------------------------------------------------
		
		private class WorkQueueItem
		{
			/// <summary>
			/// Singly linked node; key 0 is also the key given to nodes added without one, so
			/// Enqueue(value, 0) can match and replace those nodes.
			/// </summary>
			public	WorkQueueItem	next;
			public	object			value;
			public	int				key;

			public	WorkQueueItem( object value )
			{
				this.next = null;
				this.value = value;
				this.key = 0;
			}

			public	WorkQueueItem( object value, int key )
			{
				this.next = null;
				this.value = value;
				this.key = key;
			}
		}
		//--------------------------------------------------

		//--------------------------------------------------
		// InnerEnumerator
		//--------------------------------------------------
		
		private class InnerEnumerator : IEnumerator
		{
			private	WorkQueueItem	head = null;
			private	WorkQueueItem	current = null;

			/// <summary>
			/// Construct an instance
			/// </summary>
			public	InnerEnumerator( WorkQueueItem head )
			{
				this.head = head;
				this.current = null;
			}

			/// <summary>
			/// Reset for another iteration.
			/// </summary>
			public void Reset()
			{
				current = null;
			}

			/// <summary>
			/// Move to next element.  Return true if there is one.
			/// </summary>
			public bool MoveNext()
			{
				// A null current means "before the first"; after the end, current is null again,
				// so another MoveNext starts over from head.
				if( current == null )
					current = head;
				else
					current = current.next;

				return (null != current);
			}

			/// <summary>
			/// Returns the value in the current Node.
			/// </summary>
			public object Current
			{
				get
				{
					if( current != null )
						return current.value;
					else
						throw new InvalidOperationException( "Enumerator is before the first element in the collection, or has already moved past the last element in the collection." );
				}
			}
		}
		//--------------------------------------------------
		#endregion

		#region Member Variables and Constants
		//--------------------------------------------------
		private	WorkQueueItem			head = null;
		private	WorkQueueItem			tail = null;
		/// <summary>
		/// Writes to count also happen under syncroot; the Interlocked reads let Count be read
		/// without taking the lock.
		/// </summary>
		private int						count = 0;		// This member uses Interlocked methods for inc/dec/exchange for thread safety.
		
		private	object					syncroot = null;
		/// <summary>
		/// Stays null unless it is set or found in design mode; when null, handlers run on the pool
		/// thread.
		/// </summary>
		private	ISynchronizeInvoke		syncinvoke = null;

		/// <summary>
		/// Auto-reset, so each Set releases exactly one pool callback; Enqueue sets it only when no
		/// batch is already being delivered.
		/// </summary>
		private AutoResetEvent			waitHandle = null;
		/// <summary>
		/// Suspend nesting depth; events are delivered only while this is 0.
		/// </summary>
		private int						suspend = 0;
		private WaitOrTimerCallback		callback = null;
		private RegisteredWaitHandle	registeredWaitHandle = null;
		private int						debugFlag = 0;
		private	string					name = String.Empty;
		private	int						maxLength = 0;
		/// <summary>
		/// The next count that makes IncrementCount raise a debug assertion; it is kept at a
		/// multiple of maxLength above the current count.
		/// </summary>
		private int						tempLimit = 0;
		/// <summary>
		/// Maps each suspend key to the DateTime.Now of its Suspend call, so stale keys can be
		/// timed out and Resume calls matched.
		/// </summary>
		private Hashtable				keys = null;
		private	int						maxSuspendDuration = 0;

		/// <summary>
		/// 1 while a batch is being delivered; it keeps two deliveries from overlapping, because a
		/// second pool callback or Flush returns at once.
		/// </summary>
		private int						raisingEvents = 0;
		private	bool					disposed = false;
		#endregion

		#region Construction and Finalization
		//--------------------------------------------------
		/// <summary>
		/// Initializes an instance of type 
		/// <see cref="WorkQueue"/>.
		/// </summary>
		public WorkQueue()
		{
			head = null;
			tail = null;
			count = 0;
			suspend = 0;
			raisingEvents = 0;

			syncroot = new object();

			waitHandle = new AutoResetEvent( false );
			callback = new WaitOrTimerCallback( waitHandle_Set );
			debugFlag = 0;

			name = String.Empty;
			maxLength = 0;
			tempLimit = 0;
			maxSuspendDuration = 0;

			keys = new Hashtable( 12 );

			disposed = false;

			// Note:  Infinite timer interval will allow waitHandle.Set() to request
			// ThreadPool thread for callback.  Any other interval ignores calls to
			// Set and schedules new callbacks at designated intervals.
			// Passing false for executeOnlyOnce keeps the registration live, so every Set gives
			// another callback rather than just the first.
			registeredWaitHandle = ThreadPool.RegisterWaitForSingleObject( waitHandle, callback, null, -1, false );
		}

		/// <summary>
		/// Initializes an instance of type 
		/// <see cref="WorkQueue"/>
		/// and adds to <see cref="IContainer"/>.
		/// </summary>
		public WorkQueue( IContainer container ) : this()
		{
			if( container != null )
				container.Add( this );
		}
		#endregion

		#region Public Methods and Account Properties	
		//--------------------------------------------------
		/// <summary>
		/// Gets en enumerator that can iterate over this queue.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			// Walks the live list without holding the lock; a concurrent Clear or Dequeue can
			// leave it reading nodes already removed.
			return new InnerEnumerator( head );
		}

		/// <summary>
		/// Raises a <see cref="ItemQueued"/>
		/// event from the  current thread for all items in the queue, 
		/// regardless of whether queue is suspended.  All items are copied 
		/// to the event args, the queue is cleared and
		/// any calls to <see cref="Suspend"/> add calls to <see cref="Resume"/>
		/// do not effect the event.
		/// </summary>
		public void Flush()
		{
		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );

			// With no subscribers nothing is dequeued, so items are kept until someone subscribes.
			if( this.ItemQueued != null )
			{
				if( raisingEvents != 0 )
				{	// Nested calls not supported.
					Monitor.Exit( syncroot );
					return;
				}
				else
					raisingEvents = 1;

				if( count > 0 )
				{
					// The items are copied and the queue cleared while the lock is held, so no
					// Enqueue can slip in between and get lost.
					WorkQueueEventArgs e = new WorkQueueEventArgs( ToArray() );
			
					Clear();

					// The handler runs without the lock, so Enqueue on other threads isn't blocked
					// during a long handler.
					Monitor.Exit( syncroot );
					try { OnItemQueued( e ); }
					catch { lock( syncroot ) raisingEvents = 0; throw; }	// a throwing handler doesn't stop later deliveries
					Monitor.Enter( syncroot );
				} // if( count > 0 )

				// Any items queued during the handler are left for the next Enqueue or Resume to
				// signal, because Enqueue didn't Set while raisingEvents was 1.
				raisingEvents = 0;
			} // if( this.ItemQueued != null )

			Monitor.Exit( syncroot );
		///////////////////////////////////////////////////
		}

		#endregion
		
		#region Private Methods
		//--------------------------------------------------
		/// <summary>
		/// Thread method call by a thread pool thread.  Checks event handler for subscribers
		/// before copying all work items to a <see cref="ItemQueued"/> event, then 
		/// clears the queue.  While items aren't being dequeued (i.e. are awaiting event execution),
		/// and while <see cref="Suspend"/> hasn't been called, a thread pool thread will returns
		/// immediately.  Otherwise, <see cref="Resume"/> must be called to resume processing.
		/// </summary>
		private void waitHandle_Set(Object state, bool timedOut)
		{
			#region Detailed explanation of design
			//--------------------------------------------------
			// PRINCIPLE:  No code between Enter and Exit should take an arbitrary
			// amount of time.  If the code takes an arbitrary amount of time, it should
			// be called without a lock on synchronization object.
			//
			// 1. This method is a callback for a ThreadPool thread.  The ThreadPool thread
			//    is signaled by QueuedWaitHandle when Enqueue is called.
			//
			// 2. The queue can be suspended by calls to Suspend and Resume,
			//    which may be nested. Suspension state is maintained for all threads.
			//
			// 3. If the event handler isn't set (have subscribers), this method returns 
			//    immediately, allowing items to queue up until some are needed.  The event
			//    handler can be  called from the current thread by calling Flush.
			//
			// 4. If a previous call to this method isn't finished dequeueing all items,
			//    this method returns immediately allowing additional Enqueue calls to 
			//    add to the queue until we've returned.  The previous thread will notice
			//    items in the queue after the event has been raised, if Suspend hasn't been
			//    called, and immediately handle them.
			//
			// 5. This method loops until all items have been dequeued.  When no items are
			//    left to dequeue, the loop exits and this thread pool thread returns.
			//
			// 6.  If Suspend is met, the loop exits immediately without dequeueing any 
			//     more items, and this thread pool thread returns.  The thread that called
			//     is responsible for calling Resume when it's safe to run the queue again.
			//     Resume then uses a thread pool thread to call this method, "relaunching"
			//     execution of queued items.
			//
			//--------------------------------------------------
			#endregion
			
		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );

			if( this.ItemQueued != null )
			{
				// Returning early here is safe: the thread that is delivering loops until it
				// drains, and a suspended queue is restarted by Resume.
				if( raisingEvents != 0 || suspend != 0 )
				{	// Nested calls not supported.
					Monitor.Exit( syncroot );
					return;
				}
				else
					raisingEvents = 1;

				// Multiple items per callback is normal since its designed to 
				// allow clients to group the items together into one meaningful batch.
				while( count > 0 )
				{
					// Create a copy of the queue in the event args.  
					WorkQueueEventArgs e = new WorkQueueEventArgs( ToArray() );
			
					Clear();

					Monitor.Exit( syncroot );
					try { OnItemQueued( e ); }
					catch { lock( syncroot ) raisingEvents = 0; throw; }	// a throwing handler doesn't stop later deliveries
					Monitor.Enter( syncroot );

					// OnItemQueued itself calls Suspend and Resume in pairs, so a nonzero value
					// here means some other caller suspended during the handler.
					if( suspend != 0 )
						break;
				} // while( count > 0 )

				raisingEvents = 0;
			} // if( this.ItemQueued != null )

			Monitor.Exit( syncroot );
		///////////////////////////////////////////////////
		}
		#endregion

		#region Private Methods
		//--------------------------------------------------
				
		/// <summary>
		/// Dispose of unknown objects.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if ( disposing )
			{
				if( !disposed )
				{
					disposed = true;
					// Unregister signals nothing, since the handle is closed on the next line.
					registeredWaitHandle.Unregister( null );
					waitHandle.Close();
					head = null;
					tail = null;
					Interlocked.Exchange( ref count, 0 );
				}
			}
			
			base.Dispose(disposing);
		}

		//--------------------------------------------------
		#endregion

		#region Private/Protected Accessor Properties (in region for single accessors, no region for paired accessors)
		//--------------------------------------------------
		/// <summary>
		///	Gets/sets <see cref="ISynchronizeInvoke"/> object used to marshal
		///	<see cref="ItemQueued"/> events.
		/// </summary>
		[Description("The object used to synchronise events.")]
		[DefaultValue(null)]
		public ISynchronizeInvoke SynchronizingObject
		{
			get 
			{
				// Discover the form designer's form
				if( DesignMode && (syncinvoke == null) )
				{				
					IDesignerHost host = GetService( typeof( IDesignerHost ) ) as IDesignerHost;
					if( host != null )
						syncinvoke = host.RootComponent as ISynchronizeInvoke;
				}
  
				return syncinvoke;
			}

			set
			{
				syncinvoke = value;
			}
		}

		/// <summary>
		/// Maximum expected item length in queue.  This is used only for debugging purposes and
		/// has no other effect on the queue.  Set to zero (0) to disable length exceeded messages.
		/// </summary>
		[Description("The maximum expected queue length. Set to zero (0) to indicate no maximum.")]
		[Browsable(true)]
		[DefaultValue(0)]
		public int MaxLength
		{
			get
			{
				return maxLength;
			}
			set
			{
				maxLength = value; 
				// Resets the assertion threshold, so the current length doesn't trigger an
				// assertion right away. For example, count 30 with a maximum of 10 gives 30, and
				// the assertion fires at 31.
				tempLimit = Math.Max(count, maxLength);
			}
		}

		/// <summary>
		/// Object used to synchronized access between users of an instance of this class.
		/// </summary>
		[Browsable(false)]
		public object SyncRoot
		{
			get
			{
				return syncroot;
			}
		}
		
		/// <summary>
		/// If true, adds stack traces to calls to <see cref="Suspend"/> and <see cref="Resume"/>.
		/// </summary>
		[Description("Enables debugging output of stack trace each time Suspend or Resume is called.")]
		public bool DebugSuspendResume
		{
			get
			{
				return (0 != Interlocked.CompareExchange( ref debugFlag, 0, 0 ));
			}

			set
			{
				Interlocked.Exchange( ref debugFlag, (value ? 1 : 0) );
			}
		}

		/// <summary>
		/// If non-empty , this string is used to tag debugging output to find problems.
		/// </summary>
		[Description("Name of work queue used in debugging output only.")]
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		/// <summary>
		/// Maximum duration, in milliseconds, that is allowed between matching calls to 
		/// <see cref="Suspend"/> and <see cref="Resume"/> methods.  If duration exceeds
		/// MaxSuspendDuration, the suspend key is removed to prevent deadlocking.
		/// </summary>
		[Description("Maximum duration, in milliseconds, allowed between matching calls to Suspend and Resume.")]
		[DefaultValue(0)]
		public int MaxSuspendDuration
		{
			get
			{
				return maxSuspendDuration;
			}
			set
			{
				if( value < 0 )
					throw new ArgumentOutOfRangeException( "value", value, "MaxSuspendDuration must be a non-negative integer." );
				
				maxSuspendDuration = value;
			}
		}

		/// <summary>
		/// True if queue is suspended, false if it isn't.
		/// </summary>
		[Browsable(false)]
		public bool IsSuspended
		{
			get
			{
				return (0 != Interlocked.CompareExchange( ref suspend, 0, 0 ));
			}
		}
		#endregion

		#region Public Methods

		//--------------------------------------------------
		// These methods are borrowed from System.Collections.Queue, thanks Ms Microsoft.
		//--------------------------------------------------
		/// <summary>
		/// Pauses event generation of this queue until all items
		/// in the queue are processed.  If <see cref="Flush"/> is called from a thread,
		/// all items in the queue are removed and returned in an event, and suspend-resume
		/// changes no longer have any effect.  Using Flush is preferred to the simpler 
		/// Suspend/Resume as mis-matched calls between threads result in non-listening threads
		/// treating queued items as empty.
		/// </summary>
		public void Suspend( object key )
		{
		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );
			try
			{
				if( !disposed )
				{
					// suspend is changed only while syncroot is held; IsSuspended reads it without
					// locking, so its result may already be out of date.
					int	level = ++suspend;	// interlocked by sync object; don't use for race conditions
					// Drops any pending signal so no callback starts while the queue is suspended.
					waitHandle.Reset();

					// This lock is nested to avoid mucho lock release / re-lock overhead of
					// using a single lock for all variables -- a minor performance consideration.
					Monitor.Enter( keys.SyncRoot );
					try
					{
						ArrayList	emptyKeys = null;

						if( maxSuspendDuration > 0 )
						{	// See if any suspends have exceeded maximum duration and
							// remove their keys.
							foreach( DictionaryEntry entry in keys )
							{
								// Measured with local DateTime.Now, so a clock change can make
								// durations look too long or negative.
								int	duration = (int)((DateTime.Now - (DateTime)entry.Value).TotalMilliseconds);
						
								if( duration > maxSuspendDuration )
								{
									Debug.WriteLine( "WARNING: MeldaRel.Networking.WorkQueue: outstanding call to suspend without intervening call to resume" );
									Debug.WriteLine( String.Format("queue: '{0}', suspend key: '{1}', duration: {2} ms, stack trace:", 
										name, entry.Key, duration ) );
									Debug.WriteLine( new StackTrace().ToString() );

									// The offender may be waiting for the ResumeAll lock,
									// in which case we'll deadlock if we forge ahead to exit the TP thread.

									if( emptyKeys == null )
										emptyKeys = new ArrayList();

									emptyKeys.Add( entry.Key );
								}
							}

							if( emptyKeys != null )
							{
								// Keys are removed after the loop because a Hashtable can't be
								// changed while it's being enumerated. Removing a key doesn't
								// lower the suspend level.
								foreach( object key_value in emptyKeys )
									keys.Remove( key_value );
							}
						}

						if( key != null )
						{
							if( keys.Contains( key ) )
							{
								Debug.WriteLine( "WARNING: MeldaRel.Networking.WorkQueue.Suspend: duplicate call to suspend without intervening call to resume" );
								Debug.WriteLine( String.Format( "queue: '{0}', suspend key: '{1}', stack trace:", name, key ) );
								Debug.WriteLine( new StackTrace().ToString() );
							}
							// A duplicate key only overwrites the timestamp, but suspend was still
							// incremented, so it needs two Resume calls.
							keys[ key ] = DateTime.Now;
						}
					}
					finally
					{
						Monitor.Exit( keys.SyncRoot );
					}

					if( 0 != Interlocked.CompareExchange( ref debugFlag, 0, 0 ) )
					{
						Debug.WriteLine( "TRACE: MeldaRel.Networking.WorkQueue.Suspend: queue suspended" );
						Debug.WriteLine( String.Format( "queue: '{0}', level: {1}, stack trace:", name, level ) );
						Debug.WriteLine( new StackTrace().ToString() );
					}
				}
			}
			finally
			{
				Monitor.Exit( syncroot );
			}
		///////////////////////////////////////////////////
		}

		/// <summary>
		/// Resumes event generation for this queue, possibly raising events.
		/// See <see cref="Suspend"/>.
		/// </summary>
		public void Resume( object key )
		{	
		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );
			try
			{
				// The level goes down whether or not the key matched, so a Resume with the wrong
				// key still releases one level.
				int	level = --suspend;	// interlocked by sync object; don't use for race conditions in reads (only writes in lock)

				if( key != null )
				{
					Monitor.Enter( keys.SyncRoot );
					try
					{
						if( !keys.Contains( key ) )
						{
							Debug.WriteLine( "WARNING: MeldaRel.Networking.WorkQueue.Resume: duplicate call to resume" );
							Debug.WriteLine( String.Format( "queue: '{0}', suspend key: '{1}', stack trace:", name, key ) );
							Debug.WriteLine( new StackTrace().ToString() );
							if( keys.Count > 0 )
							{
								StringBuilder	builder = new StringBuilder();
								builder.Append( "Keys remaining:" );
								bool	hasEntries = false;
								foreach( DictionaryEntry entry in keys )
								{
									if( hasEntries ) builder.Append( ", " );
									else builder.Append( " " );

									builder.Append( entry.Key.ToString() );
									hasEntries = true;
								}
								Debug.WriteLine( builder.ToString() );
							}
							else
								Debug.WriteLine( "Keys remaining: none" );
						}
						else
							keys.Remove( key );
					}
					finally
					{
						Monitor.Exit( keys.SyncRoot );
					}
				}

				if( 0 != Interlocked.CompareExchange( ref debugFlag, 0, 0 ) )
				{
					Debug.WriteLine( "TRACE: MeldaRel.Networking.WorkQueue.Resume: queue resumed" );
					Debug.WriteLine( String.Format( "queue: '{0}',  level: {1}, stack trace:", name, level ) );
					Debug.WriteLine( new StackTrace().ToString() );
				}

				// Clamps the level back to 0 so an extra Resume doesn't leave the queue needing
				// more Suspends before it stops delivering.
				if( level < 0)
				{
					Debug.WriteLine( "WARNING: MeldaRel.Networking.WorkQueue.Resume: resume called once too often" );
					Debug.WriteLine( String.Format( "queue: '{0}', stack trace:", name ) );
					level = 0;
					suspend = 0;
				}

				// Signal a thread pool thread so it will copy all items currently in the
				// queue to an event, then clear the queue and raise the event.  
				// Enqueueing additional items between now and the time the thread starts
				// is perfectly okay, since they'll be handled on a  subsequent thread pool 
				// thread execution launched by waitHandle_Set when the queue is resumed.
				if( (level == 0) && (head != null) && (raisingEvents == 0) )
					waitHandle.Set();
			}
			finally
			{
				Monitor.Exit( syncroot );
			}
		///////////////////////////////////////////////////
		}

	
		/// <summary> Removes all of the items from the queue and clears its
		/// suspension state.
		/// </summary>
		public void Reset()
		{
		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );
			try
			{
				// Clears the contents and the suspension depth, but doesn't touch raisingEvents,
				// so a delivery in progress finishes as normal.
				head = null;
				tail = null;
				Interlocked.Exchange( ref count, 0 );
				waitHandle.Reset();
				suspend = 0;

				Monitor.Enter( keys.SyncRoot );
				try
				{
					keys.Clear();
				}
				finally
				{
					Monitor.Exit( keys.SyncRoot );
				}
			}
			finally
			{
				Monitor.Exit( syncroot );
			}
		///////////////////////////////////////////////////
		}

		/// <summary>
		/// Adds an object to the end of the queue.
		/// </summary>
		public void Enqueue( object value )
		{
			// The node is allocated before taking the lock, which keeps the locked section short.
			WorkQueueItem	node = new WorkQueueItem( value );

		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );
			try
			{
				if (tail != null)
				{
					tail.next = node;
					tail = node;
				}
				else
				{ 
					tail = node;
					head = node;
				}
					
				IncrementCount();

				// Resume queue event generation thread, if necessary
				if( suspend == 0 && raisingEvents == 0 )
					waitHandle.Set();
			}
			finally
			{
				Monitor.Exit( syncroot );
			}
		///////////////////////////////////////////////////
		}

		/// <summary>
		/// Adds an object to the end of the queue, but discards the queue contents
		/// associated with the the given key so that duplicates don't accumulate.
		/// </summary>
		public void Enqueue( object value, int key )
		{
		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );
			try
			{
				WorkQueueItem	node = head, prev = null;

				while( node != null )
				{
					if( node.key == key )
					{	// replace value
						// Replacing in place leaves count unchanged; moving the node to the tail
						// makes it go out in the order of its latest update.
						node.value = value;

						if( node != tail )
						{
							// Move node to end of the queue
							if( prev != null )
								prev.next = node.next;
							else
								head = node.next;

							node.next = null;
							tail.next = node;
							tail = node;
						}

						// The return inside try still runs finally, so the lock is released
						// without signalling, since there's no new item.
						return;
					}

					prev = node;
					node = node.next;
				}

				// didn't find it, so create a new node and insert it
				node = new WorkQueueItem( value, key );

				if (tail != null)
				{
					tail.next = node;
					tail = node;
				}
				else
				{ 
					tail = node;
					head = node;
				}
					
				IncrementCount();

				// Resume queue event generation thread, if necessary
				if( suspend == 0 && raisingEvents == 0 )
					waitHandle.Set();
			}
			finally
			{
				Monitor.Exit( syncroot );
			}
		///////////////////////////////////////////////////
		}

		/// <summary>
		/// Increments member count and also checks if count
		/// exceeds max limit and prints debug output.
		/// </summary>
		private void IncrementCount()
		{
			int newCount = Interlocked.Increment(ref count );

			if( maxLength > 0 )
			{
				if ( newCount > tempLimit )
				{
					// The threshold goes up one step after each assertion, so assertions fire once
					// per maxLength of growth, not on every item.
					tempLimit += maxLength;
					System.Diagnostics.Debug.Assert( false, string.Format( "Queue {0} has reached is maximum length ({1} items are queued).", name, newCount ) );
				}
				else if ( newCount <= tempLimit - maxLength )	// the queue shrank: lower the threshold again
					tempLimit = maxLength * ( ( newCount / maxLength ) + 1 );
			}
		}

		/// <summary>
		/// Removes and returns the first item from the queue.  Throws if empty.
		/// </summary>
		public object Dequeue()
		{
			object	value;

		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );
			try
			{
				if (head != null)
				{
					value = head.value;

					if( head == tail )
					{
						head = null;
						tail = null;

						// No items remain, so queue no longer needs to be serviced.
						waitHandle.Reset();
					}
					else
						head = head.next;

					
					Interlocked.Decrement( ref count );

					return value;
				}
			}
			finally
			{
				Monitor.Exit( syncroot );
			}

			// Reached only when head was null; the lock has already been released by finally.
			throw new InvalidOperationException( "The queue is empty." );
		///////////////////////////////////////////////////
		}

		/// <summary>
		/// Creates an instance of Object[] containing a copy of the current 
		/// queue contents, in the order they would be dequeued.
		/// </summary>
		public object[] ToArray()
		{
		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );
			try
			{
				int		length = Interlocked.CompareExchange( ref count, 0, 0 );
				// The length comes from count, which must match the number of list nodes; both are
				// changed together under syncroot.
				object	[]values = new object[length];
				int		i = 0;
				WorkQueueItem	node = head;

				for( ; node != null; node = node.next, i++ )
					values[i] = node.value;

				return values;
			}
			finally
			{
				Monitor.Exit( syncroot );
			}
		///////////////////////////////////////////////////
		}

		/// <summary>
		/// Clears the queue *without* raising the events for the items that are
		/// in the queue.  These items are lost unless you've saved them first, e.g.
		/// by calling <see cref="ToArray"/>.
		/// </summary>
		public void Clear()
		{
		///////////////////////////////////////////////////
			Monitor.Enter( syncroot );
			try
			{
				head = null;
				tail = null;
				Interlocked.Exchange( ref count, 0 );

				// Cancels any pending signal, since nothing is left to deliver.
				waitHandle.Reset();
			}
			finally
			{
				Monitor.Exit( syncroot );
			}
		///////////////////////////////////////////////////
		}
		#endregion
		
		#region Public Accessor Properties
		//--------------------------------------------------
		
		/// <summary>
		/// Number of items currently in the queue.
		/// </summary>
		public int Count
		{
			get
			{
				return Interlocked.CompareExchange( ref count, 0, 0 );
			}
		}
		#endregion
		
		#region Events
		//--------------------------------------------------
		/// <summary>
		/// Event raised when an item is queued or the queue has been 
		/// flushed manually by a call to Flush.
		/// </summary>
		[Description( "Occurs when an item has been added to the queue." )]
		[method: MethodImplAttribute(MethodImplOptions.Synchronized)]
		public event WorkQueueEventHandler ItemQueued;
		
		/// <summary>
		/// Raises the
		/// <see cref="ItemQueued"/>
		///  event.
		/// </summary>
		/// <param name="e">Items queued.</param>
		protected virtual void OnItemQueued( WorkQueueEventArgs e )
		{
			if( disposed == false )
			{
				// Suspend whilst method is executing so that
				// other threads dont get affected by threads referencing
				// resized member variables, when this method is called 
				// (due to the fact that this method is invoked with its 
				// synchronisation object).
				Suspend( "OnItemQueued" );
				WorkQueueEventHandler handler = ItemQueued;	// the last subscriber may leave meanwhile
				
				try
				{
					if( handler != null && syncinvoke != null && syncinvoke.InvokeRequired )
					{
						try
						{
							// Invoke blocks until the UI thread has run the handlers; if the target
							// was disposed, delivery stops for good.
							syncinvoke.Invoke( handler, new object[] { this, e } );
						}
						catch( ObjectDisposedException )
						{
							disposed = true;
						}
					}
					else if( handler != null )
						handler( this, e );
				}
				finally
				{
					Resume( "OnItemQueued" );
				}
			}
		}
		#endregion
		
	} // WorkQueue
}

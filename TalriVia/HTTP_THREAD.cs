/*
 * Runs a pool of reusable background threads that each execute a handed-in callback, then park
 * until reused. start takes an idle thread off the free list and wakes it with its action event,
 * or creates, names and launches a new one on thread_home_base. After each callback the worker
 * clears it and re-queues itself, then waits for action or shutdown. One lock on the pool guards
 * both lists.
 */
using System.Collections.Generic;
using System.Threading;

namespace TalriVia
{
	class HTTP_THREAD
	{
		public delegate void THREAD_START( HTTP_THREAD thread );

		public  THREAD_START		m_thread_start;
		public  object				m_start_data;
		public  Thread				m_thread;
		public  ManualResetEvent	m_shutdown_event;
		public  AutoResetEvent		m_action_event;
		public  string				m_thread_name;

		public void open_events()
		{
			m_shutdown_event = new ManualResetEvent( false );
			m_action_event   = new AutoResetEvent  ( false );
		}

		public void start_for_pool( ParameterizedThreadStart entry_point, int thread_stack_size )
		{
			m_thread = new Thread( entry_point, thread_stack_size );
			m_thread.IsBackground = true;
			m_thread.Name = m_thread_name;
			m_thread.Start( this );
		}

		public void stop()
		{
			try
			{
				if( m_shutdown_event != null && m_thread != null )
				{
					m_shutdown_event.Set();
					// Gives the worker 250 ms to leave its wait loop after the shutdown signal; a
					// worker still inside a long callback is aborted instead.
					if( !m_thread.Join( 250 ) )
					{
						m_thread.Abort();
					}
				}
			}
			catch
			{
			}
			m_thread = null;
		}

		public void close_events()
		{
			if( m_shutdown_event != null )
			{
				m_shutdown_event.Close();
				m_shutdown_event = null;
			}
			if( m_action_event != null )
			{
				m_action_event.Close();
				m_action_event = null;
			}
		}
	}

	class HTTP_THREAD_POOL
	{
		private List<HTTP_THREAD> all_threads = new List<HTTP_THREAD>();
		private Queue<HTTP_THREAD> free_list  = new Queue<HTTP_THREAD>();
		private uint next_thread_num;
		private int thread_stack_size;

		public HTTP_THREAD_POOL( int thread_stack_size, int initial_thread_count )
		{
			this.thread_stack_size = thread_stack_size;

			if( initial_thread_count > 0 )
			{
				lock( this )
				{
					for( int i = initial_thread_count; i > 0; i-- )
					{
						start( null, null );
					}
				}

				// Polls every 10 ms until the pre-started workers have parked themselves on the
				// free list, so the constructor returns with idle threads ready.
				while( true )
				{
					Thread.Sleep( 10 );

					lock( this )
					{
						if( free_list.Count >= initial_thread_count )
						{
							break;
						}
					}
				}
			}
		}

		public HTTP_THREAD start( HTTP_THREAD.THREAD_START thread_start, object start_data )
		{
			HTTP_THREAD thread;
			bool new_thread = false;
			lock( this )
			{
				if( free_list.Count > 0 )
				{
					thread = free_list.Dequeue();
				}
				else
				{
					all_threads.Add( thread = new HTTP_THREAD() );
					// Numbers are in hex: the eleventh thread created gets HTTPSVR_A.
					thread.m_thread_name = "HTTPSVR_" + next_thread_num.ToString( "X" );
					next_thread_num++;
					new_thread = true;
				}
			}
			// Set outside the lock; for a reused thread these must be in place before the action
			// event wakes it.
			thread.m_thread_start = thread_start;
			thread.m_start_data = start_data;
			if( new_thread )
			{
				thread.open_events();
				thread.start_for_pool( thread_home_base, thread_stack_size );
			}
			else
			{
				thread.m_action_event.Set();
			}
			return thread;
		}

		private void thread_home_base( object obj )
		{
			HTTP_THREAD my_thread = (HTTP_THREAD)obj;
			WaitHandle[] their_handles = new WaitHandle[] { my_thread.m_shutdown_event, my_thread.m_action_event };
			while( true )
			{
				try
				{
					if( my_thread.m_thread_start != null )
					{
						my_thread.m_thread_start( my_thread );
					}
				}
				catch
				{
				}

				try
				{
					my_thread.m_thread_start = null;
					// Clears any stale signal so the next wait blocks until start sets the event
					// again.
					my_thread.m_action_event.Reset();
					lock( this )
					{
						free_list.Enqueue( my_thread );
					}
				}
				catch
				{
				}
				// Index 0 is the shutdown event; being manual-reset, once set it keeps ending the
				// loop.
				if( WaitHandle.WaitAny( their_handles, Timeout.Infinite ) == 0 )
				{
					break;
				}
			}
		}

		public void signal_all_threads_to_stop()
		{
			foreach( HTTP_THREAD thread in get_pooled_threads() )
			{
				try
				{
					var local = thread.m_shutdown_event;
					if( local != null )
					{
						local.Set();
					}
				}
				catch
				{
				}
			}
		}

		public void close_all_events()
		{
			foreach( HTTP_THREAD thread in get_pooled_threads() )
			{
				thread.stop();
				thread.close_events();
			}

			all_threads.Clear();
			free_list.Clear();
		}

		private HTTP_THREAD[] get_pooled_threads()
		{
			HTTP_THREAD[] threads;
			lock( this )
			{
				threads = all_threads.ToArray();
			}
			return threads;
		}
	}
}

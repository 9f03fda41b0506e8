using System;

namespace TalriVia {

	///<summary>
	///	IPFS_TIMEOUT 
	///	<para>
	///	This is a structure for determining whether a timeout has passed for the given timeout limit.
	///    </para>
	///	<para>
	///	One key aspect of this structure is to wrap numerical underflow and overflow in
	///	the Environment.TickCount result.
	/// </para>
	///</summary>
	public struct IPFS_TIMEOUT {

		/// <summary>
		/// Start tick, kept within 0..int.MaxValue. A default-constructed value starts at 0.
		/// </summary>
		internal int timeout_start_ticks;
		public int timeout_ms;
		
		// constructor sets current time as start time of the elapsed time.
		public IPFS_TIMEOUT( int timeout_ms) {
			// The top bit is masked so ticks stay non-negative and the masked differences below
			// are computed mod 2^31.
			timeout_start_ticks = Environment.TickCount & int.MaxValue;
			this.timeout_ms=timeout_ms;
		}
		public IPFS_TIMEOUT(int timeout_ms, int current_tick_count) {
			timeout_start_ticks=current_tick_count;
			this.timeout_ms=timeout_ms;
		}
		
		/// <summary>
		/// Reset the start of the IPFS_TIMEOUT to be current time.
		/// </summary>
		public void reset(int timeout_ms) {
			timeout_start_ticks = Environment.TickCount & int.MaxValue;
			this.timeout_ms = timeout_ms;
		}
		
		/// <summary>
		/// Reset the start of the IPFS_TIMEOUT to be given time.
		/// </summary>
		public void reset(int timeout_ms, int current_tick_count) {
			timeout_start_ticks = current_tick_count;
			this.timeout_ms = timeout_ms;
		}

		/// <summary>
		/// Return true if the current time has passed the given timeout limit from start time.
		/// </summary>
		public bool timeout() {
			// Elapsed time is correct across the TickCount wrap for spans under 2^31 ms (about
			// 24.8 days). For example, start 2147483000 and now 500 give 1148. A timeout_ms of
			// zero or less is always reached.
			return ((Environment.TickCount & int.MaxValue) - timeout_start_ticks & int.MaxValue) >= this.timeout_ms;
		}

		/// <summary>
		/// Return true if the current time has passed the given timeout limit from start time.
		/// </summary>
		public bool timeout(int current_tick_count) {
			// The mask keeps the result mod 2^31 whether or not the passed tick count was masked.
			return (current_tick_count - timeout_start_ticks & int.MaxValue) >= this.timeout_ms;
		}
		
		/// <summary>
		/// Return how much time has passed snce the timeout start.
		/// </summary>
		public int get_elapsed_ticks() {
			return (Environment.TickCount & int.MaxValue) - timeout_start_ticks & int.MaxValue;
		}
	
		/// <summary>
		/// Return how much time has passed snce the timeout start.
		/// </summary>
		public int get_elapsed_ticks( int current_tick_count) {
			return current_tick_count - timeout_start_ticks & int.MaxValue;
		}
		
		/// <summary>
		/// Returns current value from Environment.TickCount with the top most bit masked.
		/// </summary>
		public static int get_current_tick_count() {
			return Environment.TickCount & int.MaxValue;
		}
	}	
}

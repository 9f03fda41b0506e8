/*
 * Holds one received message awaiting processing: its handle, source interface and receive job,
 * plus check-out, routing-error and dequeue state.
 */
namespace TalriVia {
    class UNPROC_RCV_MSG
    {
        public string message_handle;
        public int checked_out_device_index;
        public UNPROC_RCV_QUEUE checked_out_queue;
        public TIMEOUT checked_out_inaction;
        public bool oos_dequeue;
        public string routing_error_str;
        public INTERFACE_CONFIG ic;
        public RECEIVE_JOB rj;
        public UNPROC_RCV_MSG(INTERFACE_CONFIG ic)
        {
            this.ic = ic;
        }
    }
}

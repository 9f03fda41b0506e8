/*
 * Declares two delegate types whose first parameter is a DOTFAX_COMMUNICATOR_PORT: one adds
 * FAX_STATUS_DELTA_BITS, the other a byte buffer and three uint counts.
 */
namespace TalriVia
{
  //////////////////////////////////////////////////////////////////////////////
  // Delegates
  //////////////////////////////////////////////////////////////////////////////
  public delegate void DOTFAX_COMMUNICATOR_STATUS_CHANGED_CALLBACK(
    DOTFAX_COMMUNICATOR_PORT dotfax_communicator_port, 
    FAX_STATUS_DELTA_BITS status_delta_bits);

  /// <summary>
  /// Handlers must take all five arguments in this order, with the three uint counts passed as
  /// separate values beside the byte array.
  /// </summary>
  public delegate void DOTFAX_COMMUNICATOR_WRITE_RECEIVE_PAGE_IMAGE_CALLBACK(
    DOTFAX_COMMUNICATOR_PORT    dotfax_communicator_port, 
    byte[]    buffer, 
    uint      count_to_write, 
    uint      scan_line_count, 
    uint      bad_scan_line_count);
}

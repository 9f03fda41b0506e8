/*
 * Optional regex rewriting of phone numbers and caller IDs for sent and received faxes.
 * DOTFAX_FILTERS builds up to four REGEX_FILTER objects once, from configuration strings. Each
 * init method of a per-session DOTFAX_FILTERS_SESSION reads the shared DOTFAX.filters instance.
 * When the matching filter is present, the method runs it, keeps the filter's out value in the
 * matching pre_filtered_* field and returns the filter's result. When no filter is set, the input
 * comes back unchanged.
 */
namespace TalriVia
{
  public class DOTFAX_FILTERS_SESSION
  {
    /// <summary>
    /// Each field stays null unless its init_filtered_* method runs while the matching filter is
    /// configured.
    /// </summary>
    public string pre_filtered_received_caller_id = null;
    public string pre_filtered_did_received_dial_number = null;
    public string pre_filtered_send_caller_id = null;
    public string pre_filtered_send_dial_number = null;

    public string init_filtered_send_dial_number(string dial_number)
    {
      // DOTFAX.filters is dereferenced without a null check, so it must exist before any session
      // calls these methods.
      if (DOTFAX.filters.send_phone_number_regex_filter != null) 
        return DOTFAX.filters.send_phone_number_regex_filter.run(dial_number, out this.pre_filtered_send_dial_number);

      return dial_number;
    }


    public string init_filtered_send_caller_id(string caller_id)
    {
      if (DOTFAX.filters.send_caller_id_regex_filter != null)
        return DOTFAX.filters.send_caller_id_regex_filter.run(caller_id, out this.pre_filtered_send_caller_id);

      return caller_id;
    }


    public string init_filtered_received_caller_id(string caller_id)
    {
      if (DOTFAX.filters.receive_caller_id_regex_filter != null)
        return DOTFAX.filters.receive_caller_id_regex_filter.run(caller_id, out this.pre_filtered_received_caller_id);

      return caller_id;
    }


    public string init_filtered_did_received_dial_number(string received_dial_number)
    {
      if (DOTFAX.filters.receive_phone_number_regex_filter != null)
        return DOTFAX.filters.receive_phone_number_regex_filter.run(received_dial_number, out this.pre_filtered_did_received_dial_number);
      
      return received_dial_number;
    }
  }


  public class DOTFAX_FILTERS
  {
    public REGEX_FILTER send_phone_number_regex_filter = null;
    public REGEX_FILTER send_caller_id_regex_filter = null;
    public REGEX_FILTER receive_phone_number_regex_filter = null;
    public REGEX_FILTER receive_caller_id_regex_filter = null;

    /// <summary>
    /// A null or empty pattern string leaves that filter null, and the session methods then pass
    /// their input through unchanged.
    /// </summary>
    public DOTFAX_FILTERS(string send_phone_number_filter_str,
                          string send_caller_id_filter_str,
                          string receive_phone_number_filter_str,
                          string receive_caller_id_filter_str)
    {
      if (string.IsNullOrEmpty(send_phone_number_filter_str) == false)
        this.send_phone_number_regex_filter = new REGEX_FILTER(send_phone_number_filter_str);
      if (string.IsNullOrEmpty(send_caller_id_filter_str) == false)
        this.send_caller_id_regex_filter = new REGEX_FILTER(send_caller_id_filter_str);
      if (string.IsNullOrEmpty(receive_phone_number_filter_str) == false)
        this.receive_phone_number_regex_filter = new REGEX_FILTER(receive_phone_number_filter_str);
      if (string.IsNullOrEmpty(receive_caller_id_filter_str) == false)
        this.receive_caller_id_regex_filter = new REGEX_FILTER(receive_caller_id_filter_str);
    }
  }
}

using System;
using System.Collections.Generic;

namespace TalriVia
{
  /// <summary>
  /// What the DotFax layer shares across its ports: the number filters, the fax drivers linked
  /// through the fax comm interface, and the shutdown flag the port threads watch.
  /// </summary>
  public static class DOTFAX
  {
    public static DOTFAX_FILTERS filters = new DOTFAX_FILTERS(null, null, null, null);

    // Every driver DotFax knows, the ones FaxServiceConfig sets up.
    public static List<DOTFAX_DRIVER> drivers = new List<DOTFAX_DRIVER> { new DOTFAX_DRIVER("IcanFax"), new DOTFAX_DRIVER("IP_FAX"), new DOTFAX_DRIVER("DOTFAX_PLUGIN") };

    public static volatile bool doing_uninit;

    public static FB_ERROR get_fb_error_from_exception(Exception e)
    {
      if (e is FB_EXCEPTION)
        return ((FB_EXCEPTION) e).fb_error;

      FB_ERROR fb_error = new FB_ERROR(e.Message);
      fb_error.detailed_error_message = e.ToString();
      return fb_error;
    }

    public static FB_ERROR create_fb_error(uint error_number, uint extended_error_number)
    {
      FB_ERROR fb_error = new FB_ERROR(error_number);
      fb_error.extended_error_number = extended_error_number;
      return fb_error;
    }
  }

  /// <summary>
  /// A fax driver and, once linked, its fax comm interface and list of devices. A class, so that
  /// its fields can be filled as out arguments while it is enumerated.
  /// </summary>
  public class DOTFAX_DRIVER
  {
    public string driver_name;
    public IntPtr fci_ptr;
    public IntPtr fax_device_list;

    public DOTFAX_DRIVER(string driver_name)
    {
      this.driver_name = driver_name;
    }
  }
}

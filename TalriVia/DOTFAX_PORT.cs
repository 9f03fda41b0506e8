using System;

namespace TalriVia
{
  /// <summary>
  /// A fax port as the application sees it: its device, the call (fax_comm) and the call's status.
  /// Public fields and a parameterless constructor, since it travels XML-serialized.
  /// </summary>
  public class DOTFAX_PORT
  {
    public DOTFAX_DEVICE device;
    public FAX_COMM fax_comm;
    public FAX_STATUS fax_status;

    public DOTFAX_PORT()
    {
    }

    public DOTFAX_PORT(string driver_name, FAX_DEVICE fax_device)
    {
      this.device = new DOTFAX_DEVICE(driver_name, fax_device);
    }
  }

  /// <summary>
  /// The device behind a port and the driver it belongs to.
  /// </summary>
  public class DOTFAX_DEVICE
  {
    public string driver_name;
    public FAX_DEVICE fax_device;

    public DOTFAX_DEVICE()
    {
    }

    public DOTFAX_DEVICE(string driver_name, FAX_DEVICE fax_device)
    {
      this.driver_name = driver_name;
      this.fax_device = fax_device;
    }
  }
}

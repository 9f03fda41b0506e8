/*
 * Runs fax sessions for one port on a dedicated worker thread with a 128 KB stack. open creates
 * the wake event and starts the thread. Each pass of thread_func runs whatever session
 * start_session holds, then sleeps on thread_event until woken, and close wakes the thread and
 * joins it.
 */
using System;
using System.Threading;

namespace TalriVia
{
class DOTFAX_PORTA_FAX_PORT
{

  internal int id_number;

  internal DOTFAX_PORTA_FAX_SESSION start_session = null;
  internal Thread thread = null;
  internal AutoResetEvent thread_event = null;
  DOTFAX_PORTA_FAX dotfax_porta_fax;

  public DOTFAX_PORTA_FAX_PORT(int id_number, DOTFAX_PORTA_FAX dotfax_porta_fax)
  {
    this.id_number = id_number;
    this.dotfax_porta_fax = dotfax_porta_fax;
  }

  /// <summary>
  /// Each pass optionally starts a send session, runs process_callback, and closes the session in
  /// finally even on error. Exceptions are swallowed so the loop keeps running. start_session is
  /// not cleared here, so waking the thread again reruns whatever session it still holds.
  /// </summary>
  void thread_func()
  {
    while (true)
    {
      
      DOTFAX_PORTA_FAX_SESSION dotfax_porta_fax_session = null;
      
      if (dotfax_porta_fax.doing_uninit)
        break;
        
      try
      {
        if ((dotfax_porta_fax_session = start_session) != null)
        {
          if (dotfax_porta_fax_session.start_send_session_params != null)
          {
            dotfax_porta_fax_session.start_send_session(dotfax_porta_fax_session.start_send_session_params);
          }
          dotfax_porta_fax_session.process_callback(dotfax_porta_fax_session);
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        if (dotfax_porta_fax_session != null)
        {
          dotfax_porta_fax_session.close();
        }
      }           

      thread_event.WaitOne();

    }

  }

  public void close()
  {
    
    // Join returns only once the woken thread sees doing_uninit set; otherwise the thread runs
    // another pass and waits again.
    if (thread != null)
    {
      thread_event.Set();
      thread.Join();
      thread = null;
    }
    if (thread_event != null)
    {
      thread_event.Close();
      thread_event = null;
    }
  }
  
  public void open()
  {

    thread_event = new AutoResetEvent(false);
    thread = new Thread(new ThreadStart(thread_func), 128 * 1024);
    thread.Start();

  }

}
}

/*
 * Declares a minimal contract for something that can be started and stopped.
 */
namespace TalriVia.SharedUtility
{
  public interface IService
  {
    void Start();
    void Stop();

  }
}

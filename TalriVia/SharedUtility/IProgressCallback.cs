/*
 * Declares a progress reporting contract with a range, text, absolute or relative position, an
 * abort flag, and Begin and End calls.
 */
namespace TalriVia.SharedUtility
{
  public interface IProgressCallback
  {
    void Begin(int minimum, int maximum);

    void Begin();

    void SetRange(int minimum, int maximum);

    void SetText(string text);

    void StepTo(int val);

    void Increment(int val);

    bool IsAborting
    {
      get;
    }

    void End();

  }
}

namespace TalriVia
{
	/// <summary>
	/// The fax driver's messages (class VOICE) that the fax connection test reports itself.
	/// </summary>
	[FB_MSG_CLASS(FB_MSG_CLASSES.VOICE)]
	public enum ICANFAX_MSG_CLASS : uint
	{
		ABORTED = 1,
	}
}

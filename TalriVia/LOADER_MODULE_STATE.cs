namespace TalriVia {

	// state of module (according to kernel)
	public enum LOADER_MODULE_STATE {
		/// <summary>
		/// Explicit values keep the numeric meaning fixed across code that converts from int.
		/// </summary>
		Unknown		= 0,
		Loading		= 1,
		Loaded		= 2,
		Unloading	= 3,
		Unloaded	= 4
	}
}

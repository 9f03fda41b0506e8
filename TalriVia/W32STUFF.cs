using System;

namespace TalriVia {
	// module and server states...
	public enum LOADER_SERVER_STATE {
		/// <summary>
		/// Numbers differ from LOADER_MODULE_STATE, so do not cast between the two enums.
		/// </summary>
		NotLoaded	= 0,
		Loaded		= 1,
		Loading		= 2,
		Unloading	= 3,
		// the server is in memory but its log does not tell (yet) how far it is
		Running		= 4
	};
	internal delegate void ServerOutputDelegate(LOADER_MODULE_INTERFACE lmi,
												uint message_type,
												String message,
												uint param);
	internal delegate void ModuleOutputDelegate(uint message_type,
												String message,
												uint param);
	internal delegate uint DisplayProc(int app_data, uint message_type, 
									   String message, uint param);
}

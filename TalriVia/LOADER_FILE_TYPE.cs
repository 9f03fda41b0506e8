namespace TalriVia {
    using System;	//byte,int

    //
    //============================================================================
    // Loader module file type enum....
    public enum LOADER_FILE_TYPE {
        /// <summary>
        /// Values are fixed integers and may be stored or compared numerically.
        /// </summary>
        UNKNOWN = 0,
        DOTNET = 1,
        WIN32 = 2
    }
}

namespace TalriVia {
    /// <summary>
    /// Names of the setup texts shared by FaxServiceConfig, SelectService and the NetSat fax
    /// service provider. Each name has an entry in the resource FaxServiceConfig_Strings (the
    /// enum's own name, no namespace), read with FB_MSG.read_and_deserialize_msg.
    /// </summary>
    public enum FaxServiceConfig_Strings {
        Application_title,
        Product_name,
        Product_description,
        Plug_In_Service,
        Company_quickfax_url,
        About_title,
        Version,
        History,
        APROP_HELP,
        Check_correct_ini_file,
        The_plug_in_service_cannot_determine_solution_detail,
        Why_did_the_plug_in_service_stop,
        Running_this_could_affect_processed_jobs,
        When_Installed_as_Manufacturer_Gateway,
        NonGuiInstall_log_title,
        Please_Confirm_Removal_of_FaxServiceProvider,
        STOP_FAX_SERVER_PROMPT,
        FAX_SERVER_STOPPED,
        RELOADING_MODEM_PROMPT,
        MODEM_RELOADED,
        I_WIZBODY_TEXT,
        I_LICENSE,
        I_VALIDATED,
        E_PRODUCT_MISMATCH,
        E_SERVER_NEEDED,
        Product_not_supported,
        Server_Key_in_Desktop_error,
        Time_Limited_License_for_x_days,
        License_Key_Applied,
        R_K_ID_VALID_KEY,
        R_O_ID_INVALID_REG_KEY,
    }

    /// <summary>
    /// Names of the setup bitmaps, in the resource FaxServiceConfig_Bitmaps.
    /// </summary>
    public enum FaxServiceConfig_Bitmaps {
        Banner,
    }
}

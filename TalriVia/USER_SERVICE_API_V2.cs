namespace TalriVia
{
    // The second version of the UserService module's API, handed out by its registered
    // "GetUserServiceAPIV2" interface.
    public abstract class USER_SERVICE_API_V2
    {
    }
}

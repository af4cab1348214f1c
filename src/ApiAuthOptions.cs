/// <summary>
/// The "ApiAuth" settings section; HmacSecret keys the hashes of the system users' API keys.
/// </summary>
public class ApiAuthOptions
{
    public string HmacSecret { get; set; } = "";
}

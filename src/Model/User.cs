/*
 * Plain settable data, posted as JSON to the portal and read back.
 */
namespace AlsaVik.Model;

public class User
{
	public string Username { get; set; }
	public string Password { get; set; }
	public string AccessToken { get; set; }
	public string FirebaseToken { get; set; }
}

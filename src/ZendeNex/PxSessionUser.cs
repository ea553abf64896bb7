/*
 * Holds the identity fields of a signed-in session user: id, email, names and title.
 */
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
public abstract class PxSessionUser
{
	public string user_id; // Google ID, almost always.
	public string email;
	public string displayname;
	public string title;
	public string username;
}
}

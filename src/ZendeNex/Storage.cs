/*
 * Wraps the browser's localStorage, sessionStorage and document.cookie in static helpers that
 * store any value as a string and read it back. Writes go through StringPackage, which prefixes
 * object values with a marker and passes them to Strings.FnStringify; other values use ToString.
 * Reads go through StringValue, which reverses this and turns the primitive keywords back into
 * values. Cookie values are also escaped when written and unescaped when read.
 */
using System;
using System.Html;
using System.Html.Data;
using System.Runtime.CompilerServices;
using System.Serialization;

namespace ZendeNex
{
	/// <summary>
	/// Operate client-side browser data storage
	/// localStorage, sessionStorage, cookie
	/// </summary>
	public static class Storage
	{
		/// <summary>
		/// Lets callers leave out path and domain; the full overloads below then fall back to the
		/// defaults.
		/// </summary>
		[AlternateSignature]
		public extern static void SetCookie(string n, object v);
		[AlternateSignature]
		public extern static void RemoveCookie(string cname);

		#region dbs
		public static void SetLocal(string n, object v)
		{
			DbPackage(n, v, Window.LocalStorage);
		}
		public static void DefaultLocal(string n, object v)
		{
			if (GetLocal(n) == null)
				DbPackage(n, v, Window.LocalStorage);
		}
		public static void SetSession(string n, object v)
		{
			DbPackage(n, v, Window.SessionStorage);
		}
		public static object GetLocal(string n)
		{
			return DbUnpackage(n, Window.LocalStorage);
		}
		public static object GetSession(string n)
		{
			return DbUnpackage(n, Window.SessionStorage);
		}
		public static void RemoveLocal(string n)
		{
			try { Window.LocalStorage.RemoveItem(n); }
			catch (Exception) { Window.LocalStorage[n] = ""; } // workaround for some older browsers
		}
		public static void RemoveSession(string n)
		{
			try { Window.SessionStorage.RemoveItem(n); }
			catch (Exception) { Window.SessionStorage[n] = ""; } // workaround for some older browsers
		}
		public static bool CompareLocal(string n, object v)
		{
			return CompareObjects(DbUnpackage(n, Window.LocalStorage), v);
		}
		/// <summary>
		/// Compares two values by their JSON form; false when either is null or undefined
		/// </summary>
		public static bool CompareObjects(object a, object b)
		{
			return Script.IsNullOrUndefined(a) || Script.IsNullOrUndefined(b)
				? false : Json.Stringify(a) == Json.Stringify(b);
		}
		/// <summary>
		/// Convert an object as string form, in "expendable" form
		/// </summary>
		static void DbPackage(string n, object v, System.Html.Data.Storage store)
		{
			store.SetItem(n, StringPackage(v));
		}
		/// <summary>
		/// Convert an "expendable" form back as its original object
		/// </summary>
		static object DbUnpackage(string n, System.Html.Data.Storage store)
		{
			string s = store.GetItem(n);
			// the key is not there, return undefined; not null!!!
			if (Script.IsNull(s)) return Script.Literal("undefined");
			return StringValue(s);
		}
		#endregion

		#region stringful
		public static string StringPackage(object v)
		{
			switch (Type.GetScriptType(v))
			{
				case "object": return "@@object@@" + Strings.FnStringify(v);
				default: return v.ToString();
			}
		}
		/// <summary>
		/// Convert strings back as their primitives.
		/// </summary>
		public static object StringValue(string v)
		{
			object r; int n;
			// Matches strings that start with the marker and any string wrapped in braces, so a
			// plain stored string such as "{x}" is also parsed as JSON.
			if (((RegularExpression)Script.Literal("/^@@object@@|^\\{.*\\}$/")).Test(v))
			{
				// The marker "@@object@@" is 10 characters long, so offset 10 strips it; a bare
				// "{...}" string is parsed whole from offset 0.
				n = v.Substr(0, 1) == "{" ? 0 : 10;
				try { r = Json.Parse(v.Substr(n)); }
				catch (Exception e)
				{
					// A parse failure is reported and yields undefined instead of throwing to the
					// caller.
					Inform.Error("Syntax error parsing stored object: " + e);
					r = Script.Literal("undefined");
				}
			}
			else switch (v)
				{
					case "true": r = true; break;
					case "false": r = false; break;
					case "null": r = null; break;
					case "undefined": r = Script.Literal("undefined"); break;
					// Any other text, numbers included, stays a string, so a stored 42 comes back
					// as "42".
					default: r = v; break;
				}
			return r;
		}
		public static object UnescapedValue(string v)
		{
			return StringValue(v.Unescape());
		}
		public static string EscapedValue(object v)
		{
			return StringPackage(v).Escape();
		}
		#endregion

		#region cookies
		public static void SetCookie(string n, object v, string path, string domain)
		{
			var exdate = new Date();
			// Adding 12 months rolls the date into the next year, so the cookie expires one year
			// from now.
			exdate.SetMonth(exdate.GetMonth()+12);

			// Values are necessary for overriding dynamic settings
			path = path ?? "/"; // default path
			// If the configured domain is also null, no domain attribute is written.
			domain = domain ?? Project.Config.CookieDomain;
			Document.Cookie = n + "=" + EscapedValue(v) + ";expires=" + exdate
				+ (domain != null ? ";domain=" + domain : "") + ";path=" + path;
		}
		public static object GetCookie(string cName)
		{
			string c = Document.Cookie;
			// Searching for "; name=" first avoids matching a cookie whose name merely ends with
			// cName. The fallback below accepts only a match at position 0, which is the first
			// cookie.
			int i = c.IndexOf("; " + cName + "=");
			if (i == -1)
			{
				i = c.IndexOf(cName + "=") == 0 ? 0 : -1;
			}
			if (i != -1)
			{
				i = c.IndexOf("=", i) + 1;
				var cookieEnd = c.IndexOf(";", i);
				if (cookieEnd == -1)
				{
					cookieEnd = c.Length;
				}

				// Takes start and end indices. For example, with c = "a=1; b=2" and cName "b": i
				// starts at 3, moves to 6 after the '=', cookieEnd is 8, and the result is "2".
				return UnescapedValue(c.Substring(i, cookieEnd));
			}

			return null;
		}
		public static void RemoveCookie(string cName, string path, string domain)
		{
			path = path ?? "/";
			domain = domain ?? Project.Config.CookieDomain;
			// An expiry date in the past makes the browser drop the cookie, but only when the path
			// and domain match those used to set it.
			Document.Cookie = cName + "=;path=" + path + (domain != null ? ";domain=" + domain : "") +";expires=Thu, 01 Jan 1970 00:00:01 GMT";
		}
		#endregion
	}
}

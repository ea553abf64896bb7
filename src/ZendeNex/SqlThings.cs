/*
 * Stores, retrieves, searches and removes SqlThingData records by posting keys and encoded content
 * to a server script, then turns result lists back into typed objects. The public Store, Retrieve,
 * Search and Remove methods build a key dictionary and pass it to RawTransactAw. RawTransactAw
 * waits on the browser user's session lock unless IgnoreSessionLock is set, posts to ThingUrl, and
 * leaves the outcome on the Await as AjaxResult, Result and the SqlReturnKey slot. The retrieve
 * and search methods share the static _isLoading flag, so a call made while another is busy is
 * deferred and retried. Login failures raise a document event whose handler gets a redo action;
 * RawLocalTransactEw fits that handler signature and answers insert and selectByTopic from session
 * storage.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;

namespace ZendeNex
{
/// <summary>
/// Imported as a plain script Object, so the constructor's name/value pairs become its fields; this
/// is the options form accepted by StoreThing and StoreThingAw.
/// </summary>
[Imported]
[IgnoreNamespace]
[ScriptName( "Object" )]
public sealed class ThingStore
{
	public ThingStore ( params object[] nameValuePairs )
	{
	}
}


/// <summary>
/// Payload sent with LoginErrEw: awp is the Await to complete, db the server reply, keys the
/// transaction keys, td the content, and redo repeats the transaction on a given Await.
/// </summary>
[Imported]
[IgnoreNamespace]
[ScriptName( "Object" )]
public sealed class SqlThingsEvObject
{
	public Await awp;
	public SqlThingResult db;
	public Dictionary keys;
	public Action<Await> redo;
	public SqlThingData td;

	public SqlThingsEvObject ( params object[] nameValuePairs )
	{
	}
}


/// <summary>
/// Shape of the server's JSON reply: when result is true, content holds the records; when
/// loginError is set on a failed reply, RawTransactAw takes the login event path.
/// </summary>
public abstract class SqlThingResult
{
	public bool loginUnknown;
	public bool loginDifferentUser;
	public bool loginError;
	public List<SqlThingData> content;
	public string msg;
	public bool result;
}


[IgnoreNamespace]
public static class SqlThings
{
	/// <summary>
	/// Fallback reply used when the server sends no body, the request fails or the app is offline:
	/// result false with an empty content list, so callers still receive a list.
	/// </summary>
	private static readonly Dictionary DefaultResult = new Dictionary(
		"result", false,
		"content", new List<object>()
	);

	public const string LoginErrEw = "LoginErr.SqlThings";
	public const string ThingKey = "TheThing";
	public const string SqlReturnKey = "SqlReturn";
	public const string DataResultKey = "DataResult";

	/// <summary>
	/// When true, only StoreThingAw and RawTransactAw skip BrowserUser.WaitSessionLockAw; the
	/// retrieve, search and remove methods wait on it regardless.
	/// </summary>
	public static bool IgnoreSessionLock;

	//-------------
	// Public APIs
	//-------------

	// Returns keys for all ids in dictWithId.
	[AlternateSignature]
	public static extern List<string> AlsoIdList ( Dictionary dictWithIdKeys );

	// Overload:
	public static void StoreIdTopic ( string topic, object thing, bool secret, string id ) //uses Await.AsyncAw
	{
		SqlThingData td = new SqlThingData();
		td.topic = topic;
		td.thing = thing;
		td.secret = secret;
		if ( id != null )
			td.id = id;
		StoreThingAw( Await.AsyncAw, td );
	}

	[AlternateSignature]
	public static extern void StoreIdTopic ( string topic, object thing );

	[AlternateSignature]
	public static extern void StoreIdTopic ( string topic, object thing, bool secret );

	// Overload:
	public static void StoreIdTopicAw ( Await awp, string topic, object thing, bool secret, string id )
	{
		SqlThingData td = new SqlThingData();
		td.topic = topic;
		td.thing = thing;
		td.secret = secret;
		if ( id != null )
			td.id = id;
		StoreThingAw( awp, td );
	}

	[AlternateSignature]
	public static extern void StoreIdTopicAw ( Await awp, string topic, object thing, bool secret );

	public static void StoreThing ( SqlThingData td ) //uses Await.AsyncAw
	{
		StoreThingAw( Await.AsyncAw, td );
	}

	[AlternateSignature]
	public static extern void StoreThing ( ThingStore thingOpt );

	[AlternateSignature]
	public static extern void StoreThingAw ( Await awp, ThingStore thingOpt );

	public static void StoreThingAw ( Await awp, SqlThingData td )
	{
		if ( td == null )
			td = (SqlThingData)jQuery.Extend( new SqlThingData(), td );
		// Stamps the modification time in epoch milliseconds and records the full runtime type
		// name of thing in isa, so thing must be non-null here.
		td.utc_modified = Date.Now.GetTime();
		td.isa = td.thing.GetType().FullName;
		// An unset also field is deleted outright, so it does not appear in the serialized record.
		if ( td.also == null )
			Type.DeleteField( td, SqlThingData.AlsoField );
		// The record is also exposed to the caller's Await under ThingKey.
		awp[ThingKey] = td;

		Await outerAw = new Await();
		if ( !IgnoreSessionLock )
			outerAw.AddAw( BrowserUser.WaitSessionLockAw );

		// Declared outside both delegates so the second step can put back what the first one
		// removed.
		List<SqlThingData> more = null;
		outerAw
		.AddDl( delegate ( Await aw )
		{
			// The more list is taken off before the insert and put back once it is done, so it is
			// neither serialized nor lost to the caller.
			more = td.more;
			Type.DeleteField( td, SqlThingData.MoreField );
			// userId is always Snsb.MasterId here, not a caller value; because the transaction is
			// insert, RawTransactAw posts it even for secret records instead of raising the login
			// event.
			RawTransactAw( aw, new Dictionary(
				"userId", Snsb.MasterId,
				"secret", td.secret,
				"id", td.id,
				"topic", td.topic
			), "insert", td );
		} )
		.AddDx( delegate ( Await aw )
		{
			if ( more != null )
				td.more = more;
			// The step's result is the boolean success flag, not the content list.
			aw.Result = aw.AjaxResult;
		} )
		.Commit( awp );
	}

	[AlternateSignature]
	public static extern void RetrieveTopicsAw ( Await awp, string topic );

	[AlternateSignature]
	public static extern void RetrieveTopicsAw ( Await awp, string topic, string userId );

	/// <summary>
	/// Shared busy flag for RetrieveTopicsAw, RetrieveThingsAw and SearchThingsAw; a call made
	/// while it is set re-invokes itself through Snsb.Defer with the same arguments instead of
	/// running alongside.
	/// </summary>
	private static bool _isLoading;

	public static void RetrieveTopicsAw ( Await awp, string topic, string userId, bool secret )
	{
		if ( _isLoading )
		{
			Action retry = delegate()
				{
					RetrieveTopicsAw( awp, topic, userId, secret );
				};
			Snsb.Defer( retry, 13 );
		}
		else
		{
			_isLoading = true;
			new Await().AddAw( BrowserUser.WaitSessionLockAw )
			.AddDl( delegate( Await aw )
			{
				Dictionary keys = new Dictionary( "topic", topic, "userId", userId, "secret", secret );
				RawTransactAw( aw, keys, "selectByTopic" );
			} )
			.AddDx( delegate( Await aw )
			{
				if ( aw.Result != null )
				{
					int ii = 0;
					List<SqlThingData> tdsResult = (List<SqlThingData>)aw.Result;
					foreach ( SqlThingData td in tdsResult )
					{
						// Each raw JSON record is copied into a fresh SqlThingData and written
						// back at the same index, so the list items carry the SqlThingData type.
						tdsResult[ii++] = (SqlThingData)jQuery.Extend( new SqlThingData(), td );
					}
					aw.Result = tdsResult;
				}
				_isLoading = false;
			} )
			.Always( delegate { _isLoading = false; } )
			.Commit( awp );
		}
	}

	[AlternateSignature]
	public static extern void RetrieveThingsAw ( Await awp, string id );

	public static void RetrieveThingsAw ( Await awp, string id, string userId )
	{
		Action retry = delegate()
			{
				RetrieveThingsAw( awp, id, userId );
			};
		if ( _isLoading ) {
			Snsb.Defer( retry, 13 );
		} else {
			_isLoading = true;

			new Await().AddAw( BrowserUser.WaitSessionLockAw )
			.AddDl( delegate( Await aw )
			{
				Dictionary keys = new Dictionary( "id", id, "userId", userId, "is", 0 );
				// id takes precedence over userId; when both are null, this step issues no
				// transaction.
				if ( id != null ) {
					RawTransactAw( aw, keys, "selectById" );
				} else if ( userId != null ) {
					RawTransactAw( aw, keys, "selectByUser" );
				}
			} )
			.AddDx( delegate( Await aw )
			{
				if ( aw.Result != null )
				{
					int ii = 0;
					List<SqlThingData> tdsResult = (List<SqlThingData>)aw.Result;
					foreach ( SqlThingData td in tdsResult )
					{
						tdsResult[ii++] = (SqlThingData)jQuery.Extend( new SqlThingData(), td );
					}
					aw.Result = tdsResult;
				}
			} ).Always( delegate { _isLoading = false; } ).Commit( awp );
		}
	}

	public static void SearchThingsAw ( Await awp, string search )
	{
		Action retry = delegate()
			{
				SearchThingsAw( awp, search );
			};
		if ( _isLoading ) {
			Snsb.Defer( retry, 13 );
		} else {
			_isLoading = true;

			new Await().AddAw( BrowserUser.WaitSessionLockAw )
			.AddDl( delegate( Await aw )
			{
				// No conversion step follows, so the result stays as RawTransactAw left it.
				RawTransactAw( aw, new Dictionary( "search", search, "userId", Snsb.MasterId ), "selectBySearch" );
			} ).Always( delegate { _isLoading = false; } ).Commit( awp );
		}
	}

	[AlternateSignature]
	public static extern void RemoveThing ( SqlThingData td );

	public static void RemoveThing ( object idOrThing ) //uses Await.AsyncAw
	{
		RemoveThingAw( Await.AsyncAw, idOrThing );
	}

	[AlternateSignature]
	public static extern void RemoveThingAw ( Await awp, SqlThingData td );

	public static void RemoveThingAw ( Await awp, object idOrThing )
	{
		// idOrThing may be an id string or a SqlThingData; the topic below is still read from it as a
		// SqlThingData.
		string id = Type.GetScriptType( idOrThing ) == "string" ? (string)idOrThing : ( (SqlThingData)idOrThing ).id;

		new Await().AddAw( BrowserUser.WaitSessionLockAw )
		.AddDl( delegate( Await aw )
		{
			RawTransactAw( aw, new Dictionary( "id", id, "topic", ( (SqlThingData)idOrThing ).topic, "userId", Snsb.MasterId ), "deleteById" );
		} )
		.AddDx( delegate( Await aw )
		{
			// The result is the server's boolean result flag from the stored reply, not the
			// content.
			aw.Result = ( (System.Collections.Dictionary)aw[SqlReturnKey] )["result"];
		} )
		.Commit( awp );
	}

	private static bool _loginErrEvReg;

	public static void RegisterLoginErrEvent ( Action<jQueryEvent, SqlThingsEvObject> fn )
	{
		// Once this flag is set, failed replies flagged loginError go to the handler with a redo
		// action instead of completing with empty content; jQuery On adds handlers, so repeated
		// calls stack them.
		_loginErrEvReg = true;
		jQuery.Document.On( LoginErrEw, (jQueryEventHandler)(object)fn );
	}

	//------------
	// Local APIs
	//------------

	public static void RawLocalTransactEw ( jQueryEvent e, SqlThingsEvObject eo )
	{
		// A topic in keys takes precedence over the record's own topic.
		string topic = (string)eo.keys["topic"] ?? eo.td.topic;
		if ( (string)eo.keys["transact"] == "insert" ) {
			Storage.SetSession( topic, eo.td, true );
			eo.awp.AjaxResult = eo.db.result = true;
		} else if ( (string)eo.keys["transact"] == "selectByTopic" ) {
			List<SqlThingData> content = new List<SqlThingData> { (SqlThingData)Storage.GetSession( topic, true ) };
			eo.awp.Result = eo.db.content = content;
			// Success needs both the list and its first entry to be non-empty; a found record is
			// then marked fromLocal.
			eo.awp.AjaxResult = eo.db.result = !Snsb.IsEmpty( content ) && !Snsb.IsEmpty( content[0] );
			if ( eo.db.result )
				content[0].fromLocal = true;
		} else {
			System.Script.Literal( "debugger" );
		}
		// Done is reached in every branch, including unknown transacts, so the waiting Await
		// completes.
		eo.awp.Done();
	}

	//------------------
	// Protected/public
	//------------------

	[AlternateSignature]
	public static extern void RawTransactAw ( Await awp, Dictionary keys, string transact );

	public static void RawTransactAw ( Await awp, Dictionary keys, string transact, object content )
	{
		// transact is written into the caller's keys dictionary itself and is sent to the server
		// along with the other keys.
		keys["transact"] = transact;
		if ( (bool)keys["secret"] && ( keys["userId"] == null || (string)keys["userId"] == "null" || string.IsNullOrEmpty( (string)keys["userId"] ) ) )
			System.Script.Literal( "debugger" );
		// Login error if need be:  logged out, logged into a different account,
		//  I know not who, etc.
		if ( transact != "insert" && (bool)keys["secret"] && !Snsb.IsDalviRa ) {
			object[] args = { new SqlThingsEvObject( "awp", awp, "db", new Dictionary(), "keys", keys, "td", content ) };
			jQuery.Document.Trigger( LoginErrEw, args );
		}
		else
		{
			Await outerAw = new Await();
			if ( !IgnoreSessionLock )
				outerAw.AddAw( BrowserUser.WaitSessionLockAw );
			outerAw.AddDl( delegate( Await aw )
			{
				jQueryAjaxOptions options = new jQueryAjaxOptions();
				options.Url = ThingUrl;
				options.Type = "POST";
				options.DataType = "json";
				// content is serialized, base64-encoded and sent as content64; an empty string
				// stands for no content.
				options.Data = Files.Data( new Dictionary(
					"keys", keys,
					"debug", Project.Config.Debug,
					"content64", content != null ? Encoder.Encode64( Serialize( content ) ) : ""
				) );

				options.Success = delegate( object data2, string textStatus, jQueryXmlHttpRequest request )
				{
					// A null reply body falls back to DefaultResult, which reads as result false.
					SqlThingResult db = (SqlThingResult)( data2 ?? DefaultResult );
					aw[SqlReturnKey] = db;
					aw.AjaxResult = db.result;
					// On success the step completes with content; on loginError with a registered
					// handler, completion passes to the handler; otherwise it completes with an
					// empty list.
					if ( db.result )
						aw.Done( db.content );
					else if ( db.loginError && _loginErrEvReg ) {
						// redo replays the same keys, transact and content on whatever Await the
						// handler supplies.
						Action<Await> redo = delegate( Await aw2 )
						{
							RawTransactAw( aw2, keys, transact, content );
						};
						object[] args = { new SqlThingsEvObject( "redo", redo, "awp", aw, "db", db, "keys", keys, "td", content ) };
						jQuery.Document.Trigger( LoginErrEw, args );
					} else
						aw.Done( DefaultResult["content"] );
				};

				// Request failures store DefaultResult and complete with an empty list, so callers
				// see AjaxResult false rather than an exception.
				options.Error = delegate( jQueryXmlHttpRequest request, string textStatus, Exception error )
				{
					aw[SqlReturnKey] = DefaultResult;
					Inform.Error( "SqlThings.RawTransactAw {0}, {1}", textStatus, error.Message );
					aw.AjaxResult = false;
					aw.Done( DefaultResult["content"] );
				};

				// In offline mode the step completes at once with an empty list and leaves
				// SqlReturnKey and AjaxResult unset.
				if ( ! Project.Config.Offline )
					jQuery.Ajax( options );
				else
				{
					aw.Done( DefaultResult["content"] );
				}
			} ).Commit( awp );
		}
	}

	public static string Serialize ( object content )
	{
		return Rx.PublicStringify( content );
	}

	public static object Deserialize ( string content )
	{
		// Empty input yields null; a string is JSON-parsed, any other value is passed as is, both
		// go through Rx.ReClass, and a failure is reported and yields null.
		if ( Snsb.IsEmpty( content ) )
			return null;
		object value;
		try
		{
			value = Type.GetScriptType( content ) == "string" ? Json.Parse( content ) : content;
			return Rx.ReClass( value );
		}
		catch ( Exception e )
		{
			System.Script.Literal( "debugger" );
			Inform.Error( "SqlThings.Deserialize {0}", e );
		}
		return null;
	}

	//
	//
	// Data extraction and conversion helpers
	//  

	public static string ThingUrl
	{
		get
		{
			return Uri.Join( Project.Config.AppPath, "sql.things.php" );
		}
	}

	public static Object FromType ( SqlThingData td )
	{
		// Let's note that we aren't doing any checking here to see that td.thing is extant and of proper type.
		return Rx.ReClass( td.thing ) ?? new Dictionary();
	}

	public static object FromResult ( Object list, Type tp )
	{
		// Only the first record is converted; if the list, its first entry or that entry's thing
		// is missing, a new instance of tp is built by evaluating its full type name.
		var tx = (List<SqlThingData>)list;
		if ( tx != null && tx[0] != null && tx[0].thing != null )
			return FromType( tx[0] );
		else
			return Script.Eval( "new " + tp.FullName );
	}

	public static Object FromResultOrNull ( Object list, Type tp )
	{
		var tx = (List<SqlThingData>)list;
		// Returns the first record's object only when its runtime type name equals tp's full name;
		// any other case gives null.
		if ( tx != null && tx[0] != null && tx[0].thing != null ) {
			var notType = FromType( tx[0] );
			if ( notType.GetType().FullName == tp.FullName )
				return notType;
		}
		return null;
	}

	public static object ListFromResult ( Object list, Type tp )
	{
		var tx = (List<SqlThingData>)list;
		// Every record is converted, but the guard checks only the first one; if it fails, the
		// result is a one-item list holding a new tp instance.
		if ( tx != null && tx[0] != null && tx[0].thing != null ) 	{
			var result = new List<object>();
			foreach ( SqlThingData sqltd in tx )
			{
				result.Add( FromType( sqltd ) );
			}
			return result;
		}
		else
			return  new List<object> { Script.Eval( "new " + tp.FullName ) };
	}

	public static SqlThingData ResultWrapper( Object list )
	{
		var tx = (List<SqlThingData>)list;
		// Falls back to an empty SqlThingData when the list or its first entry is missing.
		return tx != null && tx[0] != null ? tx[0] : new SqlThingData();
	}

	public static Object ThingAt ( List<SqlThingData> list, int idx )
	{
		return FromType( list[idx] );
	}

	// Returns keys for all ids in dictWithId.
	public static List<string> AlsoIdList( List<string> ids)
	{
		var idx = new List<string>();
		// An array contributes its values and anything else is read as a dictionary contributing
		// its keys, each wrapped in parentheses: ["a","b"] gives ["(a)","(b)"].
		if ( jQueryApi.jQuery.IsArray( ids ) )
		{
			foreach ( string id in ids )
				idx.Add( "(" + id + ")" );
			return idx;
		}
		Dictionary idDict = (Dictionary)(object)ids;
		foreach ( var kvp in idDict )
			idx.Add( "(" + kvp.Key + ")" );
		return idx;
	}
}

#region class SqlThingsClipboard

public class SqlThingsClipboard
{
}

#endregion class SqlThingsClipboard
}

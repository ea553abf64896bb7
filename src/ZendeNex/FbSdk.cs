using System;
using System.Runtime.CompilerServices;

namespace ZendeNex
{
    /// <summary>
    /// The Facebook JS SDK's global FB, as FbApi calls it.
    /// </summary>
    [Imported]
    public sealed class FbSdk
    {
        [PreserveCase]
        public FbEvent Event;

        [AlternateSignature]
        public extern void getLoginStatus(Action<FbResponse> fn);
        public void getLoginStatus(Action<FbResponse> fn, bool force)
        {
        }

        public void login(Action<FbResponse> fn, Dictionary options)
        {
        }

        public void api(string path, Action<FbDataResult> fn)
        {
        }

        public FbAuthResponse getAuthResponse()
        {
            return null;
        }
    }

    /// <summary>
    /// FB.Event.
    /// </summary>
    [Imported]
    public sealed class FbEvent
    {
        public void subscribe(string eventName, Action<FbResponse> fn)
        {
        }
    }

    [Imported, ScriptName("Object")]
    public sealed class FbResponse
    {
        public string status;
        public FbAuthResponse authResponse;
    }

    /// <summary>
    /// The SDK's auth response; connected, expiresAt, masterId, name and email are FbApi's own.
    /// </summary>
    [Imported, ScriptName("Object")]
    public sealed class FbAuthResponse
    {
        public string userID;
        public string accessToken;
        public int expiresIn;
        public bool connected;
        public int expiresAt;
        public string masterId;
        public string name;
        public string email;
    }

    /// <summary>
    /// A Graph API answer: a user's record, or data (permissions), or an error.
    /// </summary>
    [Imported, ScriptName("Object")]
    public sealed class FbDataResult
    {
        public string name;
        public string email;
        public object error;
        public object[] data;
    }

    [Imported, ScriptName("Object")]
    public sealed class FbScope
    {
    }
}

/*
 * Record for a stored item: a topic path of up to three levels, a payload object with its type
 * name in isa, an id, owner, timestamps and flags. The constructor gives each new record a fresh
 * guid, empty topic parts, an empty dictionary as payload, and Snsb.MasterId as owner. The
 * PreserveCase setters assign their field and return this, so a record can be built in one chained
 * expression.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Html;
using System.Html.Data.Files;
using System.Json;
using System.Runtime.CompilerServices;
using System.Script.Utils;
using System.Serialization;
using Torrador;
using jQueryApi;

namespace ZendeNex
{
    // model
    public class SqlThingData
    {
        public const string AlsoField = "also";
        public const string MoreField = "more";

        public string topic;
        public string second;
        public string third;
        public string isa;
        public object thing;
        public string id;
        public bool fromLocal;
        public bool unsaved;

        public bool secret;

        public double utc_created;
        public double utc_modified;

        public string userId;

        public List<string> also;
        public List<SqlThingData> more;

        public SqlThingData()
        {
            this.id = Snsb.NewGuid;
            this.second = this.third = this.topic = "";
            this.thing = new Dictionary<string, object>();
            
            this.userId = Snsb.MasterId;
        }

        /// <summary>
        /// Empty second or third levels are left out. Example: topic "notes", second "", third "x"
        /// gives "/notes/x".
        /// </summary>
        public string TopicPath
        {
            get
            {
                return "/" + this.topic + ((!string.IsNullOrEmpty(this.second))?"/"+this.second:"") + ((!string.IsNullOrEmpty(this.third))?"/"+this.third:"");
            }
        }

        [PreserveCase]
        [AlternateSignature]
        extern public SqlThingData Topic(string _topic);
        [PreserveCase]
        [AlternateSignature]
        extern public SqlThingData Topic(string _topic, string _more);
        /// <summary>
        /// The shorter overloads compile to this body. Missing levels are stored as empty strings,
        /// not null.
        /// </summary>
        [PreserveCase]
        public SqlThingData Topic(string _topic, string _more, string _other)
        {
            this.topic = _topic;
            this.second = _more ?? "";
            this.third = _other ?? "";
            return this;
        }

        [PreserveCase]
        public SqlThingData Secret(bool _secret)
        {
            this.secret = _secret;
            return this;
        }

        /// <summary>
        /// isa receives the FullName of the payload's runtime type, or an empty string for a null
        /// payload. Rx.TypeClass is called in either case.
        /// </summary>
        [PreserveCase]
        public SqlThingData Thing(object _thing)
        {
            this.thing = _thing;
            if (this.thing != null) this.isa = this.thing.GetType().FullName;
            else this.isa = "";        // isa is required for SqlThings
            Rx.TypeClass(this.thing);     // muck with the class, because we want its properties to show as fields ofter JSON.parse
            
            return this;
        }

        [PreserveCase]
	    public SqlThingData Id(string _id)
	    {
		    // A null id keeps the current id.
		    this.id = _id ?? this.id;
		    return this;
	    }

        [PreserveCase]
        public SqlThingData OnScreen(OnScreen os)
	    {
		    // Stores the position as an onScreen field on the payload object. A null payload first
		    // triggers the script debugger statement.
		    if (this.thing == null) Script.Literal("debugger");
		    Type.SetField(this.thing, "onScreen", os);
		    return this;
	    }

        [PreserveCase]
        [AlternateSignature]
        extern public SqlThingData Isa(string _isa);

        [PreserveCase]
	    public SqlThingData Isa(Type _type)
	    {
		    // Accepts either a Type or, through the overload above, a string. The script type
		    // check tells them apart. A string is asserted to start with / or | and is stored as
		    // given.
		    if (Type.GetScriptType(_type) != "string") this.isa = _type.FullName;
		    else
		    {
			    Debug.Assert(((string)(object)_type).CharAt(0) == '/' || ((string)(object)_type).CharAt(0) == '|', "isa non-type must start with / or |");
			    this.isa = (string)(object)_type;
		    }
		    return this;
	    }
    }
}

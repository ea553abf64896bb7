/*
 * Keeps one profile per user id. LoadUserAw retrieves clipboard data and, when the stored name is
 * missing, merges in the social-login profile. It always takes the browser's geo info when
 * present, caches the result, and saves it back if anything was merged. SaveUserAw updates the
 * cache before running the clipboard store.
 */
using ZendeNex;
using jQueryApi;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;

namespace DrateVan {
    public sealed class BelriniaUserData {
        public string id;
        public string username;
        public string email;
        public string first_name;
        public string last_name;
        public string name;
        public string icon;
        public string updated_time;
        public string locale;
        public string description;
        public string gender;
        public string privacy;
        public string link;
        public GeoInfo geoInfo;
        public string street;
        public string mobile_phone;
        public string home_phone;
    }

    [IgnoreNamespace]
    public class BelriniaUser {
        public BelriniaUserData User;
        private const string ClipboardUserKey = "BelriniaUser";
        /// <summary>
        /// Cache keyed by user id. Once an id has an entry, LoadUserAw does nothing more for it.
        /// </summary>
        public static readonly Dictionary<string, BelriniaUser> Users = new Dictionary<string, BelriniaUser>();

        public BelriniaUser(BelriniaUserData usrData) {
            User = usrData;
        }

        [AlternateSignature]
        public static extern void LoadUserAw(Await awp);

        public static void LoadUserAw(Await awp, string id) {
            new Await()
                .AddAw(BelriniaClipboard.RetrieveClipboardAw, id)
                .AddDx(delegate {
                    id = id ?? Snsb.MasterId;
                    if (Users[id] != null) return;
                    bool haveNewData = false;
                    var ud = BelriniaClipboard.UserData ?? new BelriniaUserData();
                    // Profile fields are copied in only when there is no stored name.
                    // jQuery.Extend overwrites any keys present in FbData.
                    if (ud.name == null
                            && FbApi.FbData != null
                            && FbApi.FbData.name != null) {
                        ud = (BelriniaUserData) jQuery.Extend(ud, FbApi.FbData);
                        haveNewData = true;
                    }
                    // The geo info replaces the stored value whenever the browser has one, so a
                    // first load with known geo info always triggers a save.
                    if (BrowserUser.Data.geoInfo != null) {
                        ud.geoInfo = BrowserUser.Data.geoInfo;
                        haveNewData = true;
                    }
                    Users[id] = new BelriniaUser(ud);
                    if (haveNewData)
                        SaveUserAw(Await.AsyncAw, id, ud);
                })
                .Commit(awp);
        }

        public static void SaveUserAw(Await awp, string id, BelriniaUserData ud) {
            // The cache is updated before the clipboard store step runs.
            if (Users[id] == null) Users[id] = new BelriniaUser(ud);
            else Users[id].User = ud;
            new Await()
                .AddAw(BelriniaClipboard.StoreClipboardAw)
                .Commit(awp);
        }
    }
}

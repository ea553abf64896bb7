/*
 * Hosts a BelriniaList in a TinyMCE editor and keeps it saved in the BrowserUser store and the
 * shared clipboard while it is open. InitAw builds a view and registers it in ListViews by id.
 * Once the host has laid out, it creates the editor, loads the list from the clipboard, adds the
 * optional gear, closer and stars, and starts the autosave timer. On each tick StoreDataAsyncAw
 * reads the list back from the editor DOM and writes it when it differs from the BrowserUser copy.
 * Close saves one last time and only then sets _closing, which every later restore, save, star or
 * gear step checks. Static helpers copy lists to and from clipboard keys and toggle a single
 * pop-up list fixed to the bottom right of the window.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Serialization;
using jQueryApi;
using ZendeNex;

namespace DrateVan
{
    [IgnoreNamespace]
    public class BelriniaListView : BelriniaListControl
    {
        private const string Css = @"
div.BelriniaListView {
    display: inline-block;
    position: relative;
    border: 1px solid rgba(0,0,0,.15);
    border-radius: 7px;
    padding: 6px;
    margin: 2px;
}
#PopListAnchor div.BelriniaListView {
    background: rgba(236,236,236,.65);
}
div.BelriniaListView textarea {
    position: relative;
    border: none;
    padding: 0;
    margin: 0;
    width: 100%;
    height: 500px;
    font-family: lucida, arial;
    font-size: 12pt;
}
img.BelriniaListViewCloser {
    position: absolute;
    top: -8px;
    right: -8px;
    width: 20px;
    height: 20px;
    cursor: pointer;
    z-index: 1;
}
div.xListPopBtn {
    height: 24px;
}
div.ListPopBtn img {
    width: 24px;
    height: 24px;
}
#PopListAnchor {
    position: absolute;
    top: 0;
    left: -10000px;
    width: 283px;
    height: 290px;
    margin: 0;
    padding: 0;
    z-index: 100;
}
#PopListFixer {
    position: fixed;
    right: 20px;
    bottom: 0;
    width: 283px;
    height: 290px;
    z-index: 100;
}
";

        /// <summary>
        /// Closer, Gear, Stars, Width, Height and EdOptions are read after optFn runs, so setting
        /// them there takes effect.
        /// </summary>
        public bool Closer;
        public jQueryEventHandler CloserFn;
        public string CloseBtnFace = Uri.Join(Project.Config.ImgPath2, "closebtn34.png");
        /// <summary>
        /// "#" plus ListId, the id of the textarea that TinyMCE is created on.
        /// </summary>
        private readonly string ListIdSelector;
        public Dictionary<string, object> EdOptions;
        public bool Gear;
        public int Height;
        public bool Stars;
        public int Width;
        private readonly jQueryObject _div;
        private readonly jQueryObject _hostEl;
        private readonly TinyMce _mce = new TinyMce();
        private readonly jQueryObject _textarea;
        /// <summary>
        /// Set in Close after the final save; the asynchronous steps check it before touching the
        /// editor.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Replaced by RestoreDataAsyncAw with the clipboard copy before any gear is created, so
        /// the gear gets the restored object.
        /// </summary>
        public BelriniaListViewData ViewData = new BelriniaListViewData();

        /// <summary>
        /// Lets Close be called without an event, as PopUsrList does.
        /// </summary>
        [AlternateSignature]
        extern public void Close();

        /// <summary>
        /// Id of the single pop-up list; Close hides the anchor only for this id.
        /// </summary>
        public const string PopListId = "PopList";
        public const string WriteListBtnTitle1 = "rampage list";
        const string WriteListBtnTitle2 = "close rampage list";
        /// <summary>
        /// Open views keyed by ListId: the constructor adds a view, Close removes it, and
        /// GetListById and StopAll read from it.
        /// </summary>
        public static readonly Dictionary<string, BelriniaListView> ListViews = new Dictionary<string, BelriniaListView>();
        /// <summary>
        /// Becomes true as soon as opening starts, before the editor is ready.
        /// </summary>
        private static bool _popListIsUp;
        private static BelriniaListView _popList;

        /// <summary>
        /// Manage a BelriniaList via TinyMCE.
        /// </summary>
        private BelriniaListView(string listId, jQueryObject hostEl, Action<BelriniaListView> optFn)
        {
            _hostEl = hostEl;
            // A null id is replaced by Snsb.NewId, and the view data carries the same id.
            ListId = ViewData.listId = listId ?? Snsb.NewId;
            // A second view with the same id replaces the first one in the registry.
            ListViews[ListId] = this;
            ListIdSelector = "#" + ListId;
            CloserFn = Close;

            _div = jQuery.FromHtml("<div class='BelriniaListView'/>").AppendTo(_hostEl);
            _textarea = jQuery.FromHtml("<textarea id='" + ListId + "'/>").AppendTo(_div);

            // Merges TinyMce.ListEdit and the extra options into a new dictionary, so the shared
            // defaults stay untouched. The setup hook moves the cursor to the end whenever the
            // editor gains focus.
            EdOptions = (Dictionary<string, object>)jQuery.Extend(new Dictionary(), TinyMce.ListEdit, new Dictionary(
                "content_css", "/files/belrinia/css/placemat.tinymce.css",
                "setup", (Action<object>) (ed =>
                {
                    // move cursor to end of list on focus
                    Script.Literal("{0}.on('focus', {1})", ed, (Action)(() => TinyMce.CursorToEnd(ed)));
                })
                )
            );

            // optionally allow user to alter configuration
            if (optFn != null) optFn(this);

            // set editor dimensions
            if (Width > 0)
            {
                // The textarea is 14 pixels narrower than the box, matching the 6px padding and
                // 1px border on each side in the stylesheet. For example, the pop list's Width of
                // 265 gives a 251px textarea.
                _div.Width(Width);
                _textarea.Width(Width - 14);
            }
            // Height applies only to the textarea, less the same 14 pixels; the pop list's 250
            // gives 236.
            if (Height > 0) _textarea.Height(Height - 14);
        }

        public static void Load()
        {
            // Adds the stylesheet, the hidden anchor the pop list appears in, and the false
            // default for "@PreventGearLink", which BelriniaGear reads before leaving the page.
            Snsb.Defer(() =>
            {
                MyCss.AddStyleOnce(typeof (BelriniaListView).FullName, Css);

                AddListPopToPage();
                PreCacheEditor();
                Storage.DefaultLocal("@PreventGearLink", false);
            });
        }

        public static void InitAw(Await awp, string listId, jQueryObject hostEl, Action<BelriniaListView> optFn)
        {
            // The view registers itself and appends its elements right away; awp finishes only
            // when InitAw2's chain does, with the view as its result.
            var plv = new BelriniaListView(listId, hostEl, optFn);
            plv.InitAw2(awp);
        }

        private void InitAw2(Await awp)
        {
            // The editor is created only once the host box is taller than 100 pixels and the
            // session lock is held, and the list is restored only after the editor exists.
            new Await()
                .WaitDx(() => _div.GetHeight() > 100)
                .AddDx(a => Inform.Trace("BelriniaListView.Init() BEG id = {0}", ListId))
                .AddAw(BrowserUser.WaitSessionLockAw)
                .AddAw(TinyMce.InitAw, ListIdSelector, EdOptions)
                .AddAw(RestoreDataAsyncAw)
                .AddDx(a =>
                   {
                       // add gear if wanted
                       if (Gear)
                           Snsb.Defer(
                               () =>
                               {
                                   // The gear is added 100 ms later into this editor's toolbar and
                                   // is skipped if the view has started closing in the meantime.
                                   if (!_closing)
                                       new BelriniaGear(ViewData,
                                                   jQuery.Select("div.mce-toolbar", TinyMce.MceContainer(ListId)));
                               }, 100);

                       // The closer image goes into the host element beside the view's box and
                       // runs CloserFn, which is Close unless optFn changed it.
                       if (Closer)
                       {
                           // add closer to list
                           jQuery.FromHtml("<img class='BelriniaListViewCloser' title='close' src='" +
                                           CloseBtnFace + "'>")
                               .Click(CloserFn)
                               .AppendTo(_hostEl);
                       }

                       // add edit stars if wanted
                       if (Stars) ReStars();

                       // Autosaving starts only after the first restore has filled the editor.
                       Start();
                   })
                .AddDx(aw => aw.Result = this)
                .AddDx(a => Inform.Trace(" BelriniaListView.Init() END id = {0}", ListId))
                .Commit(awp);
        }

        /// <summary>
        /// Restore (or populate) the "data" of this list from the clipboard, and display in list editor.
        /// </summary>
        protected void RestoreDataAsyncAw(Await awp)
        {
            new Await()
                .AddDx(a => Inform.Trace("BelriniaListView.RestoreDataAsyncAw() BEG id = {0}", ListId))
                .AddAw(BelriniaClipboard.RetrieveClipboardAw)
                .AddDl(aw =>
                       {
                           // If the view closed while the clipboard was loading, the chain is
                           // aborted before anything is written into the removed editor.
                           if (_closing)
                           {
                               aw.Abort();
                               return;
                           }
                           // With no clipboard entry for this id, the view starts from empty data.
                           ViewData = (BelriniaListViewData)BelriniaClipboard.Get(ListId) ?? new BelriniaListViewData();
                           Data = ViewData.list;
                           ViewData.listId = ListId;

                           var li = ConvertToHtml(Data);
                           _textarea.Html(li);
                           if (Stars) ReStars();
                           aw.Done();
                       })
                .Always(a => Inform.Trace("BelriniaListView.RestoreDataAsyncAw() END id = {0}", ListId))
                .Commit(awp);
        }

        /// <summary>
        /// Asynchronous version of StoreData()
        /// </summary>
        protected override void StoreDataAsyncAw(Await awp)
        {
            new Await()
                .AddAw(BelriniaClipboard.RetrieveClipboardAw)
                .AddDx(a =>
                       {
                           // Once closing, no save runs; Close sets _closing only after its own
                           // save, so that final save is not stopped here.
                           if (_closing)
                           {
                               awp.Abort();
                               return;
                           }

                           // Compares the last stored JSON with the list just read from the
                           // editor. ViewData and Data take the editor's list on every call, but
                           // storage, clipboard and stars change only when the two differ.
                           var wast = Json.Stringify(BrowserUser.Retrieve(ListId));
                           Data = ViewData.list = ListFromDom(TinyMce.MceElements("li", ListId));
                           ViewData.listId = ListId;
                           ViewData.utc_modified = Date.Now.GetTime();
                           var isnow = Json.Stringify(Data);

                           if (wast != isnow)
                           {
                               // Writes happen only when the counter is 0: every third tick, or at
                               // once after Close or unload zero it. A change seen on another tick
                               // is still different when the counter next reaches 0, so it gets
                               // written then.
                               if (TickInterval == 0)
                               {
                                   BrowserUser.Store(ListId, isnow);
                                   BelriniaClipboard.Set(ListId, ViewData);
                                   BelriniaClipboard.StoreClipboardAw(Await.AsyncAw);
                               }
                               if (Stars) ReStars();
                           }
                       })
                .Commit(awp);
        }

        public override bool IsDirty()
        {
            // Same comparison as StoreDataAsyncAw but without writing; the unload handler uses it.
            var wast = Json.Stringify(BrowserUser.Retrieve(ListId));
            var list = ListFromDom(TinyMce.MceElements("li", ListId));
            var isnow = Json.Stringify(list);
            return wast != isnow;
        }

        /// <summary>
        /// Replace the contents of the input list.
        /// </summary>
        public void ReplaceData(BelriniaListViewData data)
        {
            if (_closing) return;
            // Both stores get the new data before RestoreDataAsyncAw re-reads the clipboard entry
            // and shows it in the editor.
            BelriniaClipboard.Set(ListId, data);
            BrowserUser.Store(ListId, Json.Stringify(data.list));
            BelriniaClipboard.StoreClipboardAw(Await.AsyncAw);
            RestoreDataAsyncAw(Await.AsyncAw);
        }

        private void ReStars()
        {
            if (_closing) return;
            // Stars are rebuilt from scratch on each call, after the existing ones are cleared.
            BelriniaStar.ClearAll();

            var i = 0;
            var lis = TinyMce.MceElements("li", ListId);
            // Entries are paired with editor items by position, so Data's order must match the
            // DOM's; one star is made for each entry in Data.
            foreach (var kv in Data)
            {
                var s = new BelriniaStar(ListId, i, lis[i], kv.Value.Stars);
                s.ui.AppendTo(TinyMce.MceEditArea(ListId));
                i++;
            }
        }

        public static void StopAll()
        {
            foreach (var lv in ListViews)
                lv.Value.Stop();
        }


        public void Close(jQueryEvent e)
        {
            Inform.Trace("BelriniaListView.Close() BEG id = {0}", ListId);
            // The timer stops first so no tick runs during the final save, and zeroing the counter
            // makes that save write any change.
            Stop();
            TickInterval = 0;
            new Await()
                .AddAw(StoreDataAsyncAw)
                .AddDx(a =>
                       {
                           // Set only after the save above, so that save is not aborted by its own
                           // check.
                           _closing = true;
                           TinyMce.Close(ListId);
                           // Emptying the host removes the box, the textarea and any closer image
                           // together.
                           _hostEl.Empty();
                           // remove from list
                           ListViews.Remove(ListId);
                           // remove popped up list, if this is it
                           if (ListId == PopListId) jQuery.Select("#PopListAnchor").Hide();
                       })
                .AddDx(a => Inform.Trace("BelriniaListView.Close() END id = {0}", ListId))
                .Commit();
        }

        public static void ClipListAw(Await awp, string fromListId, string clipboardKey)
        {
            new Await()
                .AddDx(a =>
                       {
                           var plv = GetListById(fromListId);
                           // The JSON round trip stores a separate copy, so later edits to the
                           // view leave the clipboard entry unchanged.
                           BelriniaClipboard.Set(clipboardKey, Json.Parse(Json.Stringify(plv.ViewData)));
                       })
                .AddAw(BelriniaClipboard.StoreClipboardAw)
                .Commit(awp);
        }

        public static void RetrieveListAw(Await awp, string clipKey, string listIdTo)
        {
            new Await()
                .AddAw(BrowserUser.WaitSessionLockAw)
                .AddAw(BelriniaClipboard.RetrieveClipboardAw)
                .AddDx(a =>
                       {
                           var data = (BelriniaListViewData)BelriniaClipboard.Get(clipKey);
                           // The entry is used once: it is removed from the clipboard, then the
                           // target list is replaced. If there is no entry, the target stays as it
                           // is.
                           if (data != null)
                           {
                               BelriniaClipboard.Remove(clipKey);
                               GetListById(listIdTo).ReplaceData(data);
                           }
                       })
                .Commit(awp);
        }

        private static void AddListPopToPage()
        {
            // The anchor sits hidden and far off to the left, while its fixed-position child is
            // placed 20px from the right edge at the bottom of the window.
            jQuery.FromHtml("<div id='PopListAnchor'><div id='PopListFixer'></div></div>")
                .AppendTo(Document.Body)
                .Hide();
        }

        public static void PopUsrList(jQueryEvent e)
        {
            // The same handler closes an open pop list and opens a closed one, swapping the tool
            // button's title to match.
            if (_popListIsUp)
            {
                // _popList is assigned only after the editor has been created.
                if (_popList != null) _popList.Close();
                _popListIsUp = false;
                jQuery.Select("div.BelriniaToolFace a[title='" + WriteListBtnTitle2 + "']")
                     .Attribute("title", WriteListBtnTitle1);
            }
            else
                new Await()
                    .AddDl(aw =>
                    {
                        _popListIsUp = true;
                        jQuery.Select("#PopListAnchor").Show();
                        jQuery.Select("div.BelriniaToolFace a[title='" + WriteListBtnTitle1 + "']")
                            .Attribute("title", WriteListBtnTitle2);
                        // The closer runs PopUsrList, so clicking it goes through this toggle and
                        // resets the flag and the button title.
                        InitAw(aw, PopListId, jQuery.Select("#PopListFixer"), vw =>
                        {
                            vw.Width = 265;
                            vw.Height = 250;
                            vw.Gear = true;
                            vw.Stars = false;
                            vw.Closer = true;
                            vw.CloserFn = PopUsrList;
                            // Overrides the content_css set in the constructor, which runs optFn
                            // after building EdOptions.
                            vw.EdOptions["content_css"] = "/files/belrinia/css/poplist.tinymce.css";
                        });
                    })
                .AddDx(aw=>_popList = (BelriniaListView)aw.Result)
                    .AddDx(a =>
                           {
                               // Focus and cursor placement wait until the pop list's editor
                               // exists.
                               TinyMce.Focus(PopListId);
                               TinyMce.CursorToEnd(PopListId);
                           })
                    .Commit();
            return;
        }

        public static string GetListHtml(string listId)
        {
            var plv = GetListById(listId);
            if (plv == null) return null;
            // Reads the list live from the editor DOM rather than from Data, so unsaved edits are
            // included.
            var list = ListFromDom(TinyMce.MceElements("li", plv.ListId));
            var li = ConvertToHtml(list);
            return li;
        }

        public static BelriniaListView GetListById(string listId)
        {
            return ListViews[listId];
        }

        private static void PreCacheEditor()
        {
        }
    }

    public sealed class BelriniaListViewData
    {
        public double utc_modified;
        public Dictionary<string, BelriniaListItem> list = new Dictionary<string, BelriniaListItem>();
        public string listId;
    }
}

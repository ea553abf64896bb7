using System;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
    /// <summary>
    /// A popup above the page, centred in the window: div.BelriniaPop.SytenexPopInfo holding an
    /// optional img.Closer, div.SytenexPopMsg and the buttons.
    /// </summary>
    public class Pop : Await
    {
        const string Css = @"
div.BelriniaPop.SytenexPopInfo {
    position: absolute;
    min-width: 250px;
    max-width: 600px;
    padding: 12px 20px;
    background: white;
    color: black;
    border: 1px solid rgba(0,0,0,.3);
    border-radius: 7px;
    box-shadow: 0 4px 16px rgba(0,0,0,.3);
    font-family: 'lucida grande', tahoma, verdana, arial, sans-serif;
    font-size: 12pt;
}
div.BelriniaPop.SytenexPopInfo img.Closer {
    position: absolute;
    top: -17px;
    right: -17px;
    cursor: pointer;
}
div.BelriniaPop.SytenexPopInfo div.SytenexPopBtns {
    margin-top: 12px;
    text-align: center;
}
";

        public jQueryObject Element;
        PopOptions _po;
        Await _aw;
        bool _closed;

        [AlternateSignature]
        extern public static void Ok(string html);
        public static void Ok(Action<PopOptions> fn) { Open(fn, true, false, null); }

        /// <summary>
        /// Like Ok, without the OK button unless the options ask for it.
        /// </summary>
        public static void Info(Action<PopOptions> fn) { Open(fn, false, false, null); }

        public static void OkAw(Await aw, string html) { Open(html, true, false, aw); }

        /// <summary>
        /// OK runs OkFn and closes; Cancel closes. aw is done when the popup closes.
        /// </summary>
        public static void OkCancelAw(Await aw, Action<PopOptions> fn) { Open(fn, true, true, aw); }

        public static void CloseAll()
        {
            jQuery.Select("div.BelriniaPop").Each(delegate(int i, Element domEl) { ((Pop)jQuery.FromElement(domEl).GetDataValue("Pop")).Close(null); });
        }

        /// <summary>
        /// fnOrHtml is the options function, or the message html.
        /// </summary>
        static void Open(object fnOrHtml, bool ok, bool cancel, Await aw)
        {
            MyCss.AddStyleOnce(Surface.AboveStyles);
            MyCss.AddStyleOnce(typeof(Pop).FullName, Css);
            var pop = new Pop();
            var po = pop._po = new PopOptions();
            po.Pop = pop;
            po.Ok = ok;
            pop._aw = aw;
            if (Type.GetScriptType(fnOrHtml) == "string") po.Msg = (string)fnOrHtml;
            else ((Action<PopOptions>)fnOrHtml)(po);

            var el = pop.Element = jQuery.FromHtml("<div class='BelriniaPop SytenexPopInfo AboveGlass'/>")
                                         .AddClass(po.Classes).Data("Pop", pop).AppendTo(Document.Body);
            if (po.Closer) jQuery.FromHtml("<img class='Closer' title='close'/>").Attribute("src", po.CloseBtnFace).Click(pop.Close).AppendTo(el);
            jQuery.FromHtml("<div class='SytenexPopMsg'/>").Html(po.Msg).AppendTo(el);
            if (po.Ok || cancel)
            {
                var btns = jQuery.FromHtml("<div class='SytenexPopBtns'/>").AppendTo(el);
                if (po.Ok) jQuery.FromHtml("<button>OK</button>").Click(pop.OkClick).AppendTo(btns);
                if (cancel) jQuery.FromHtml("<button>Cancel</button>").Click(pop.Close).AppendTo(btns);
            }
            if (po.ModifyFn != null) po.ModifyFn(el);

            var win = jQuery.Window;
            el.CSS(new Dictionary("top", Math.Max(win.GetScrollTop() + (win.GetHeight() - el.GetOuterHeight()) / 2, 0),
                                  "left", Math.Max((win.GetWidth() - el.GetOuterWidth()) / 2, 0)));
            if (po.FocusTo != null) jQuery.Select(po.FocusTo).Focus();
        }

        void OkClick(jQueryEvent e)
        {
            if (_po.OkFn != null) _po.OkFn(e);
            Close(e);
        }

        /// <summary>
        /// CloseFn runs while the popup is still in the page, so it can read its inputs.
        /// </summary>
        void Close(jQueryEvent e)
        {
            if (_closed) return;
            _closed = true;
            if (_po.CloseFn != null) _po.CloseFn(e);
            Element.Remove();
            if (_aw != null) _aw.Done();
        }
    }

    /// <summary>
    /// What a popup shows and does; Ok is true for Ok and the Aw forms, false for Info.
    /// </summary>
    public class PopOptions
    {
        public Pop Pop;
        public string Msg = "";
        public string Classes;
        public bool Closer;
        public string CloseBtnFace = Uri.Join(Project.Config.ImgPath2, "closebtn34.png");
        public bool Ok;
        public jQueryEventHandler OkFn;
        public jQueryEventHandler CloseFn;
        public Action<jQueryObject> ModifyFn;
        public string FocusTo;
    }
}

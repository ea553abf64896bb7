/*
 * Shows a "blast this list" popup for one list's view data. The popup opens either from a small
 * button placed in a host element or at once, and offers to email the list as HTML or to hand it
 * to a placemat page. BlastUp builds the popup through Pop.Info, then waits for the clipboard to
 * be retrieved before FillData puts the remembered recipient into the address box. StoreData
 * writes that address back to the clipboard when the popup closes, and SendMail records it before
 * sending. _pop is set by the popup callback, and EmailOnly waits on it, so EmailOnly can be
 * called right after construction.
 */
using System;
using System.Collections.Generic;
using System.Html;
using jQueryApi;
using ZendeNex;

namespace DrateVan
{
    [IgnoreNamespace]
    public class BelriniaGear
    {
        /// <summary>
        /// Image shown inside the gear button, with a path relative to the configured image folder.
        /// </summary>
        static readonly string GearUrl = Uri.Join(Project.Config.ImgPath2, "UpWhooshCurveArrow34.png");

        const string Css = @"
div.BelriniaGear {
    position: absolute;
    top: 2px;
    right: 3px;
    width: 28px;
    height: 28px;
    border: 1px solid rgba(0,0,0,.15);
    text-align: center;
    line-height: 28px;
    border-radius: 3px;
    cursor: pointer;
}
div.BelriniaGear:hover {
    background: rgba(0,0,0,.05);
}
div.BelriniaGear img {
    width: 25px;
    height: 40px;
    vertical-align: middle;
    position: absolute;
    top: -20px;
    left: 3px;
}

div.BelriniaPop.SytenexPopInfo.BelriniaGearPop {
    position: absolute;
    border: none;
    padding: 0;
    background: #DDD;
    width: 450px;
    min-height: 200px;
	-webkit-border-radius: 7px;
	-moz-border-radius: 7px;
	border-radius: 7px;
    -moz-box-sizing: border-box;
    -webkit-box-sizing: border-box;
    box-sizing: border-box;
    font-family: 'lucida grande', tahoma, verdana, arial, sans-serif;
    font-size: 12pt;
    color: black;
    border: 8px solid rgb(156,156,156);
}
div.BelriniaPop.SytenexPopInfo.BelriniaGearPop div.SytenexPopMsg {
    margin: 34px 50px;
}
div.BelriniaPop.SytenexPopInfo.BelriniaGearPop img.Closer {
    top: -21px;
    right: -21px;
}
.mce-btn button {
    padding: 4px 10px;
    font-size: 14px;
    line-height: 20px;
    cursor: pointer;
    color: rgb(51, 51, 51);
    text-align: center;
    overflow: visible;
    -webkit-appearance: none;
}

#BelriniaBlast div.ComingSoon {
    background: url(/files/belrinia/img2/ComingSoon400.png);
}
#BelriniaBlast div.ComingSoon button {
    opacity: .75;
}
#BelriniaBlast img.Pow {
    width: 64px;
    vertical-align: middle;
    float: right;
}
";

        /// <summary>
        /// Popup body: ModifyFn binds button.email and button.placemat and fills #blastEmail, and
        /// EmailOnly hides everything inside div.HideNotEmail.
        /// </summary>
        const string Html = @"
<div id='BelriniaBlast'>
    <h2><i>Blast this list ...</i>&nbsp;<img class='Pow' src='/files/belrinia/img2/pow64.png'></h2>
    <input id='blastEmail' type='text'> 
    <button class='email'>in an email</button><br>
    <div class='HideNotEmail'>
        <hr>
        <button class='placemat'>to a placemat</button><br>
        <hr>
        <div class='ComingSoon'>
            <button class='facebook'>to Facebook</button><br>
            <button class='gladheart'>to a glad heart</button><br>
            <button class='rampage'>to a public rampage</button><br>
        </div>
    </div>
</div>
";
        /// <summary>
        /// Clipboard key under which the dictionary holding the last recipient is kept.
        /// </summary>
        private const string StorageKey = "BelriniaGear";
        private string _listId;
        /// <summary>
        /// Its list is converted to HTML for the email, and the whole object is put on the
        /// clipboard for the placemat.
        /// </summary>
        private readonly BelriniaListViewData _list;
        /// <summary>
        /// Stays null until the Pop.Info callback in BlastUp has run.
        /// </summary>
        private Pop _pop;
        /// <summary>
        /// Holds "to", the last recipient address; FillData replaces the whole dictionary with the
        /// clipboard copy.
        /// </summary>
        private Dictionary<string, object> _savedData = new Dictionary<string, object>();
        private bool _notEmail;

        [AlternateSignature]
        extern public BelriniaGear(BelriniaListViewData list);

        public BelriniaGear(BelriniaListViewData list, jQueryObject hostEl)
        {
            // add css to head
            MyCss.AddStyleOnce(typeof(BelriniaGear).FullName, Css);

            _list = list;
            // Without a jQuery host element the popup opens straight away and no button is added.
            if (Snsb.IsjQueryObject(hostEl))
            {
                // place new gear on screen
                jQuery.FromHtml("<div class='BelriniaGear' title='blast this list!'/>")
                    .Append(jQuery.FromHtml("<img/>").Attribute("src", GearUrl))
                    .AppendTo(hostEl)
                    .Click(BlastUp);
            }
            else
            {
                BlastUp();
            }
        }

        // called while Blast menu is up
        public BelriniaGear EmailOnly()
        {
            // _pop is only assigned inside the Pop.Info callback, so the hide waits until that has
            // run; returning this allows chaining onto the constructor.
            Snsb.WaitOn(() => _pop.Element.Find("div.HideNotEmail").Hide(), ()=>_pop != null);
            return this;
        }

        /// <summary>
        /// Lets BlastUp be called with no event, as the constructor does when there is no host.
        /// </summary>
        [AlternateSignature]
        extern public void BlastUp();
        public void BlastUp(jQueryEvent e)
        {
            // open popup information window
            Pop.Info(po =>
            {
                // Kept so EmailOnly can find the popup's element.
                _pop = po.Pop;
                po.Closer = true;
                po.Classes = "BelriniaGearPop";
                po.Msg = Html;
                po.CloseBtnFace = Uri.Join(Project.Config.ImgPath2, "closebtn34.png");
                // Runs once the popup element exists, so the buttons and the address box can be
                // found inside it.
                po.ModifyFn = o =>
                {
                    po.Pop.Element.Find("button.email").Click(SendMail);
                    po.Pop.Element.Find("button.placemat").Click(SendToPlacemat);
                    po.Pop.Element.Find("#blastEmail").Value((string)_savedData["to"]);
                    // Closing the popup saves the typed address through StoreData.
                    po.CloseFn = StoreData;
                };
            });
            // wait for clipboard and fill inputs
            new Await()
            .AddAw(BelriniaClipboard.RetrieveClipboardAw)
            .AddFn(FillData)
            .Commit();
        }

        private void FillData()
        {
            // A missing clipboard entry gives a fresh empty dictionary, so later writes of "to"
            // have a target.
            _savedData = (Dictionary<string, object>)BelriniaClipboard.Get(StorageKey)
                ?? new Dictionary<string, object>();

            var ip = jQuery.Select("#blastEmail");
            // Takes the first value present among the box's current text, the saved recipient, the
            // configured email and the empty string, then trims it. An address typed before the
            // clipboard arrived is therefore kept.
            ip.Value(Script.Value(ip.GetValue(), (string) _savedData["to"], Project.Config.Email, "").Trim());
        }

        private void StoreData(jQueryEvent e)
        {
            // Trimmed before saving; the clipboard is then persisted asynchronously, with no
            // caller waiting on it.
            _savedData["to"] = jQuery.Select("#blastEmail").GetValue().Trim();
            BelriniaClipboard.Set(StorageKey, _savedData);
            BelriniaClipboard.StoreClipboardAw(Await.AsyncAw);
        }

        private void SendMail(jQueryEvent e)
        {
            var li = BelriniaList.ConvertToHtml(_list.list);
            // Read before the popups are closed, because the box is part of the popup.
            _savedData["to"] = jQuery.Select("#blastEmail").GetValue();
            Pop.CloseAll();
            // The spinner stays up during the send, and Always hides it whether the send succeeds
            // or fails.
            Surface.Spinner(true);
            new Await()
                .AddAw(CloudMail.SendMailAw, new Dictionary(
                    "from", "list.sender@example.com",
                    "to", _savedData["to"],
                    "subject", "play nexus list blast",
                    "content", li))
                .Always(a => Surface.Spinner(false))
                .Commit();
        }

        private void SendToPlacemat(jQueryEvent e)
        {
            // The steps run in order: put the list under the placemat key, wait for the clipboard
            // to be stored, then close up and leave the page. Navigation starts only after the
            // store step has finished.
            new Await()
                .AddDx(a => BelriniaClipboard.Set(Project.Config.PlacematClipboardKey, _list))
                .AddAw(BelriniaClipboard.StoreClipboardAw)
                .AddAw(a =>
                       {
                           Pop.CloseAll();
                           // Stops every list view's autosave timer, so no tick runs while the
                           // page is being left.
                           BelriniaListView.StopAll();
                           // "@PreventGearLink" is a local flag that BelriniaListView.Load
                           // defaults to false; when it is true the list is still stored but the
                           // page stays.
                           if (!(bool) Storage.GetLocal("@PreventGearLink"))
                               Window.Location.Href = "http://placemat.example";
                       })
                .Commit();
        }
    }
}

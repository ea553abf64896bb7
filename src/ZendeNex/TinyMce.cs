/*
 * Drives TinyMCE editors loaded from a CDN through inline script calls. Preload must run first: it
 * loads both scripts, waits for the global tinymce object, registers the forcelist plugin and only
 * then sets _loaded. InitAw waits on that flag, attaches an editor to the selected element and
 * waits until the editor reports it is initialized. Each wait is followed by BailoutAw, which
 * aborts the chain with a message if the wait did not succeed. The other helpers look up an editor
 * by id and call one of its methods.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
   public class TinyMce
   {
      const string TinyMceUrl = "http://tinymce.cachefly.net/4.0/tinymce.min.js";
      const string TinyMcejQueryUrl = "http://tinymce.cachefly.net/4.0/jquery.tinymce.min.js";
      /// <summary>
      /// Shared between Preload, which sets it last, and InitAw, which will not attach editors
      /// until it is true.
      /// </summary>
      static bool _loaded;

      public static void Preload()
      {
         new Await()
            .LoadScript(TinyMceUrl, nocache:true)
            .LoadScript(TinyMcejQueryUrl, nocache:true)
            .WaitDx(delegate()
            {
               return (bool)Script.Literal("window.tinymce");
            })
            .AddDx(delegate (Await _awp)
            {
               // The plugin is registered before _loaded is set, so any editor created with
               // ListEdit can find forcelist.
               ListPlugin();
            })
            .AddDx(delegate(Await _awp)
            {
               _loaded = true;
            })
            .Commit();
      }

      [AlternateSignature]
      public extern static void InitAw(Await awp, string selector);
      [AlternateSignature]
      public extern static void InitAw(Await awp, string selector, object options);
      public static void InitAw(Await awp, string selector, Dictionary<string, object> options)
      {
         // A null options argument falls back to FullEdit, which is empty, so TinyMCE's own
         // defaults apply.
         options = options ?? FullEdit;
         // The options are copied into a new dictionary so the shared preset dictionaries are not
         // changed by the editor.
         var opts = (Dictionary)jQuery.Extend(new Dictionary<string, object>(), options);
         // The editor id is the selector minus a leading "#", so "#notes" gives "notes"; a
         // selector without "#" is used unchanged as the id.
         string id = selector.Substr(0, 1) == "#" ? selector.Substr(1) : selector;

         new Await().WaitDx(delegate ()
         {
            return _loaded;
         })
         .AddAw(BailoutAw, "1")
         .AddDx(delegate (Await a)
         {
            jQuery.Select(selector).Plugin<TinyMCEPlugin>().tinymce(opts);
         })
         .WaitDx(delegate ()
         {
            // GetEditor is checked first, so Intialized is only called once an editor with this id
            // exists.
            return GetEditor(id) != null && Intialized(id);
         })
         .AddAw(BailoutAw, "2")
         .Commit(awp);
      }

      static void BailoutAw(Await awp, string msg)
      {
         // A null or false result from the previous step counts as failure; Abort then stops the
         // chain, while Done lets it continue.
         if (awp.Result == null || (bool) awp.Result == false)
         {
            Pop.Ok("not able to load TinyMCE console<br>from 3rd party site<br><i>try reloading the page</i>");
            Inform.Error("TinyMce.BailoutAw [{0}]", msg);
            awp.Abort();
         }
         else
            awp.Done();
      }

      [AlternateSignature]
      public extern static jQueryObject MceElements(string selector);

      public static jQueryObject MceElements(string selector, string editorId)
      {
         // select requested elements in editor document
         try {
            // With no editor id, the selector is searched within the body of the active editor;
            // otherwise it is searched within the body of the named editor.
            return editorId != null
            ? jQuery.Select(selector, (jQueryObject)Script.Literal("tinymce.get({0}).getBody()", editorId))
            : jQuery.Select(selector, (jQueryObject)Script.Literal("tinymce.activeEditor.getBody()"));
         }
         catch (Exception ex)
         {
            Script.Literal("debugger");
            throw ex;
         }
      }

      public static jQueryObject MceContainer(string editorId)
      {
         return jQuery.FromElement((Element)Script.Literal("tinymce.get({0}).getContainer()", editorId));
      }

      public static jQueryObject MceEditArea(string editorId)
      {
         return jQuery.FromElement((Element)Script.Literal("tinymce.get({0}).getContainer()", editorId))
            .Find("div.mce-edit-area");
      }

      public static void Remove(string selector)
      {
         Script.Literal("tinymce.remove({0})", selector);
      }

      public static bool Intialized(string editorId)
      {
         return (bool) Script.Literal("tinymce.get({0}).initialized", editorId);
      }

      public static bool Clear(string editorId)
      {
         // Setting empty content clears the editor; with ListEdit, the forcelist plugin turns that
         // into an empty list.
         return (bool) Script.Literal("tinymce.get({0}).setContent({1})", editorId, "");
      }

      public static bool Insert(string html, string editorId)
      {
         return (bool) Script.Literal("tinymce.get({0}).insertContent({1})", editorId, html);
      }

      public static object GetEditor(string editorId)
      {
         try
         {
            return Script.Literal("tinymce.get({0})", editorId);
         }
         catch (Exception ex)
         {
            Inform.Error("failed to get TinyMCE editor {0}", editorId);
            throw ex;
         }
      }

      public static object Close(string editorId)
      {
         return Script.Literal("tinymce.get({0}).remove()", editorId);
      }

      public static bool IsDirty(string editorId)
      {
         return (bool) Script.Literal("tinymce.get({0}).isDirty()", editorId);
      }

      public static void ClearDirty(string editorId)
      {
         object ed = Script.Literal("tinymce.get({0})", editorId);
         // The doubled braces produce literal braces after the format arguments are filled in. The
         // raw content becomes the new baseline, so IsDirty stays false until the next edit.
         Script.Literal("{0}.startContent = tinymce.trim({0}.getContent({{format : 'raw', no_events : 1}})); {0}.isNotDirty = true", ed);
      }

      public static object Focus(string editorId)
      {
         return Script.Literal("tinymce.get({0}).focus()", editorId);
      }

      public static void CursorToEnd(object ed)
      {
         // Accepts either an editor object or an id string, which is looked up first.
         if (Type.GetScriptType(ed) == "string")
            ed = GetEditor((string)ed);

         // Selecting the whole body and then collapsing the selection toward its end puts the
         // caret after the last content.
         Script.Literal(@"
{0}.selection.select({0}.getBody(), true); // ed is the editor instance
{0}.selection.collapse(false);", ed);
      }

      public static readonly Dictionary<string, object> SimpleEdit = new Dictionary<string, object>
      {
         {"mode", "textareas" },
         {"menubar", false },
         {"statusbar", false },
         {"toolbar", "undo redo | bold italic | bullist numlist | link image" },
         { "plugins", new List<string>("autolink lists link image contextmenu".Split(" ") ) }
      };
      /// <summary>
      /// This preset needs the forcelist plugin, which only exists after Preload has run; new lists
      /// are ordered lists and only list, link, image and inline text tags are kept.
      /// </summary>
      public static readonly Dictionary<string, object> ListEdit = new Dictionary<string, object>
      {
         {"mode", "textareas" },
         {"menubar", false },
         {"statusbar", false },
         {"forcelist_container", "ol"},
         {"valid_elements", "ol[*],ul[*],li[*],-a[*],img[*],span[*],em[*],strong[*],b[*],italic[*]" },
         {"toolbar", "undo redo bold italic link"},
         { "plugins", new List<string>("autolink lists link forcelist noneditable".Split(" ") ) }
      };
      /// <summary>
      /// Empty on purpose, so InitAw passes no settings and the editor uses its defaults.
      /// </summary>
      public static readonly Dictionary<string, object> FullEdit = new Dictionary<string, object>();

      // Registers the 'forcelist' plugin that keeps editor content inside a list
      public static void ListPlugin()
      {
         // While the content holds an empty list item, Enter is blocked. Content being set is
         // trimmed, and anything not starting with a list tag is wrapped in one item; for example,
         // "hello" gives ":hell:", which is not in ":<ol>:<ul>:", so the content becomes
         // "<ol>\r\n<li>hello</li>\r\n</ol>". Initial or empty content becomes one empty item.
         // Content that is read has empty items and empty lists removed.
         Script.Literal(@"
tinymce.PluginManager.add('forcelist', function(editor, url) {
    editor.on('keydown', function(e) {
        if (e.keyCode != 13) return;
        var content = editor.getContent({format: 'raw'});
        if (content.indexOf('<li><br data-mce-bogus') != -1 || content.indexOf('<li></li>') != -1)
            e.preventDefault();
        //console.log(editor.getContent({format: 'raw'}));
    });
    editor.on('BeforeSetContent', function(e) {
        //console.log(editor.settings.valid_elements);
        // use setting forcelist_container or default to ordered list for unwrapped list
        //console.log('1:' + e.content);
        var lt = editor.settings.forcelist_container || 'ol';
        var content = e.content.replace(/^\s+|\s+$/g, '') || '<'+lt+'>\r\n<li></li>\r\n</'+lt+'>';
        content = e.initial ? '<'+lt+'>\r\n<li></li>\r\n</'+lt+'>' : content;
        var ft = ':'+(content.substr(0,4) || 'not')+':';
        // if not wrapped in a list then wrap it in a list
        if (':<ol>:<ul>:'.indexOf(ft) == -1 && !editor.settings.forcelist_nowrap)
            e.content = '<'+lt+'>\r\n<li>'+ content+'</li>\r\n</'+lt+'>';
        else
            e.content = content;
        //console.log('2:' + e.content);
        delete e.initial;
    });
    editor.on('GetContent', function(e) {
        // trim off any empty list items
        e.content = e.content.replace(/<li>\s*<\/li>\s*/ig, '');
        // wipe out an empty list
        e.content = e.content.replace(/(<ol>|<ul>)\s*(<\/ol>|<\/ul>)/ig, '');
    });
})");
      }
   }

   [Imported]
   public abstract class TinyMCEPlugin : jQueryObject
   {
      /// <summary>
      /// The empty body stands for the jQuery method loaded by the second script; InitAw calls it
      /// on the selected elements with the copied options.
      /// </summary>
      [PreserveCase, PreserveName]
      public void tinymce(Dictionary options)
      {
      }
   }
}

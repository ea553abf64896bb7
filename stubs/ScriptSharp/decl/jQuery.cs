// Stand-in declarations for Script#'s jQueryApi and jQueryApi.UI (never emitted): the jQuery
// members src/ calls, each marked with how it maps to JavaScript.
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;

namespace jQueryApi {
    public delegate void jQueryEventHandler(jQueryEvent e);
    public delegate void AjaxRequestCallback(object data, string textStatus, jQueryXmlHttpRequest request);
    public delegate void AjaxErrorCallback(jQueryXmlHttpRequest request, string textStatus, Exception error);

    [ScriptName("$")]
    public static class jQuery {
        [ScriptAlias("$(this)")] public extern static jQueryObject This { get; }
        [ScriptAlias("$(document)")] public extern static jQueryObject Document { get; }
        [ScriptAlias("$(window)")] public extern static jQueryObject Window { get; }
        [ScriptAlias("$")] public extern static jQueryObject Select(string selector);
        [ScriptAlias("$")] public extern static jQueryObject Select(string selector, object context);
        [ScriptAlias("$")] public extern static jQueryObject FromHtml(string html);
        [ScriptAlias("$")] public extern static jQueryObject FromElement(Element element);
        [ScriptAlias("$")] public extern static jQueryObject FromObject(object o);
        [ScriptAlias("$")] public extern static void OnDocumentReady(Action fn);
        public extern static jQueryXmlHttpRequest Ajax(jQueryAjaxOptions options);
        public extern static jQueryXmlHttpRequest Get(string url, Action<object> callback);
        [ScriptName("getJSON")] public extern static jQueryXmlHttpRequest GetJson(string url, Action<object> callback);
        public extern static jQueryXmlHttpRequest Post(string url, object data, Action<object> callback, string dataType);
        public extern static jQueryXmlHttpRequest GetScript(string url);
        public extern static object Extend(params object[] objects);
        public extern static bool IsArray(object o);
    }

    [ScriptName("jQuery")]
    public class jQueryObject {
        public extern Element this[int index] { get; }
        public extern int Length { get; }
        [ScriptTemplate("{this}")] public extern T Plugin<T>() where T : jQueryObject;
        [ScriptName("toArray")] public extern Element[] ToList();
        public extern jQueryObject Find(string selector);
        public extern jQueryObject Children(string selector);
        public extern jQueryObject Closest(string selector);
        public extern jQueryObject First();
        public extern jQueryObject Parent();
        public extern jQueryObject OffsetParent();
        public extern jQueryObject Each(Func<int, Element, bool> fn);
        public extern jQueryObject Each(Action<int, Element> fn);
        public extern jQueryObject Empty();
        public extern jQueryObject Remove();
        public extern jQueryObject Hide();
        public extern jQueryObject Show();
        public extern jQueryObject FadeIn(int duration);
        public extern jQueryObject Animate(Dictionary<string, object> properties, int duration, string easing, Action complete);
        public extern jQueryObject Append(object content);
        public extern jQueryObject Prepend(object content);
        public extern jQueryObject AppendTo(object target);
        public extern jQueryObject PrependTo(object target);
        [ScriptName("text")] public extern string GetText();
        public extern jQueryObject Text(string text);
        [ScriptName("html")] public extern string GetHtml();
        public extern jQueryObject Html(string html);
        [ScriptName("val")] public extern string GetValue();
        [ScriptName("val")] public extern jQueryObject Value(string value);
        [ScriptName("attr")] public extern string GetAttribute(string name);
        [ScriptName("attr")] public extern jQueryObject Attribute(string name, string value);
        public extern jQueryObject RemoveAttr(string name);
        public extern jQueryObject AddClass(string classNames);
        public extern jQueryObject RemoveClass(string classNames);
        [ScriptName("css")] public extern string GetCSS(string name);
        public extern jQueryObject CSS(object properties);
        public extern jQueryObject CSS(string name, string value);
        [ScriptName("data")] public extern object GetDataValue(string key);
        public extern jQueryObject Data(string key, object value);
        public extern jQueryObject RemoveData(string key);
        [ScriptName("width")] public extern int GetWidth();
        public extern jQueryObject Width(int value);
        [ScriptName("height")] public extern int GetHeight();
        public extern jQueryObject Height(int value);
        [ScriptName("outerWidth")] public extern int GetOuterWidth();
        [ScriptName("outerHeight")] public extern int GetOuterHeight();
        [ScriptName("offset")] public extern jQueryPosition GetOffset();
        [ScriptName("scrollTop")] public extern int GetScrollTop();
        public extern jQueryObject ScrollTop(int value);
        public extern jQueryObject Bind(string eventName, jQueryEventHandler handler);
        public extern jQueryObject Unbind(string eventName);
        public extern jQueryObject On(string eventName, jQueryEventHandler handler);
        public extern jQueryObject Off(string eventName);
        public extern jQueryObject Trigger(string eventName);
        public extern jQueryObject Click();
        public extern jQueryObject Click(jQueryEventHandler handler);
        public extern jQueryObject Focus();
        [ScriptName("mousedown")] public extern jQueryObject MouseDown(jQueryEventHandler handler);
    }

    public sealed class jQueryPosition {
        public extern int Top { get; }
        public extern int Left { get; }
    }

    [ScriptName("jQuery.Event")]
    public sealed class jQueryEvent {
        public extern Element Target { get; }
        public extern int PageX { get; }
        public extern int PageY { get; }
        public extern void PreventDefault();
        public extern void StopPropagation();
        public extern void StopImmediatePropagation();
    }

    /// <summary>
    /// Only Status and StatusText are declared; the jqXHR that jQuery returns also has readyState,
    /// responseText, abort and the done, fail and always promise methods.
    /// </summary>
    public sealed class jQueryXmlHttpRequest {
        public extern int Status { get; }
        public extern string StatusText { get; }
    }

    [ScriptName("Object")]
    public sealed class jQueryAjaxOptions {
        public extern jQueryAjaxOptions();
        [ScriptTemplate("ss.dict({*})")] public extern jQueryAjaxOptions(params object[] nameValuePairs);
        public extern string Url { get; set; }
        public extern object Data { get; set; }
        public extern string DataType { get; set; }
        public extern bool Cache { get; set; }
        public extern string Type { get; set; }
        public extern AjaxRequestCallback Success { get; set; }
        public extern AjaxErrorCallback Error { get; set; }
    }

    /// <summary>
    /// Only swing is declared here, though jQuery also has linear built in.
    /// </summary>
    public static class EffectEasing {
        public const string Swing = "swing";
    }
}

namespace jQueryApi.UI {
    [ScriptName("jQuery")]
    public abstract class PositionObject : jQueryObject {
        public extern jQueryObject Position(PositionOptions options);
    }

    [ScriptName("Object")]
    public sealed class PositionOptions {
        [ScriptTemplate("ss.dict({*})")] public extern PositionOptions(params object[] nameValuePairs);
    }
}

namespace jQueryApi.UI.Widgets {
    // src/ imports this namespace but uses nothing from it.
}

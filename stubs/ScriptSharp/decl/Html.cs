// Stand-in declarations for Script#'s System.Html (never emitted): the DOM members src/ calls,
// each marked with how it maps to JavaScript.
using System.Runtime.CompilerServices;

namespace System.Html {
    [ScriptName("window")]
    public static class Window {
        public extern static WindowInstance Self { get; }
        public extern static WindowInstance Top { get; }
        public extern static Location Location { get; }
        public extern static Navigator Navigator { get; }
        public extern static Element FrameElement { get; }
        public extern static System.Html.Data.Storage LocalStorage { get; }
        public extern static System.Html.Data.Storage SessionStorage { get; }
        public extern static int SetTimeout(Action fn, int ms);
        public extern static int SetInterval(Action fn, int ms);
        public extern static void ClearTimeout(int id);
        public extern static void ClearInterval(int id);
        public extern static WindowInstance Open(string url, string name, string features);
    }

    [ScriptName("Window")]
    public sealed class WindowInstance {
        public extern DocumentInstance Document { get; }
        public extern Element FrameElement { get; }
        public extern int InnerHeight { get; }
        public extern int PageYOffset { get; }
    }

    [ScriptName("document")]
    public static class Document {
        public extern static Element Body { get; }
        public extern static Element DocumentElement { get; }
        public extern static string Cookie { get; set; }
    }

    [ScriptName("Document")]
    public sealed class DocumentInstance {
        public extern Element Body { get; }
    }

    [ScriptName("HTMLElement")]
    public class Element {
        public extern string TagName { get; }
        public extern Style Style { get; }
        public extern int ClientHeight { get; }
        public extern int ScrollTop { get; }
    }

    /// <summary>
    /// Declares no members, while the browser's CSSStyleDeclaration exposes every CSS property and
    /// getPropertyValue.
    /// </summary>
    [ScriptName("CSSStyleDeclaration")]
    public sealed class Style { }

    [ScriptName("Location")]
    public sealed class Location {
        public extern string Href { get; set; }
        public extern string Hostname { get; }
        [ScriptName("host")] public extern string HostnameAndPort { get; }
        public extern string Pathname { get; }
        public extern string Protocol { get; }
        public extern string Search { get; }
        public extern void Reload(bool forceGet);
    }

    [ScriptName("Navigator")]
    public sealed class Navigator {
        public extern string UserAgent { get; }
        public extern System.Html.Services.GeolocationService Geolocation { get; }
    }
}

namespace System.Html.Data {
    [ScriptName("Storage")]
    public sealed class Storage {
        public extern string this[string key] { get; set; }
        public extern string GetItem(string key);
        public extern void SetItem(string key, string value);
        public extern void RemoveItem(string key);
    }
}

namespace System.Html.Services {
    [ScriptName("Geolocation")]
    public sealed class GeolocationService {
        public extern void GetCurrentPosition(Action<Geolocation> success, Action<GeolocationError> error);
    }

    [ScriptName("GeolocationPosition")]
    public sealed class Geolocation {
        [ScriptName("coords")] public extern GeolocationCoordinates Coordinates { get; }
    }

    [ScriptName("GeolocationCoordinates")]
    public sealed class GeolocationCoordinates {
        public extern double Latitude { get; }
        public extern double Longitude { get; }
    }

    /// <summary>
    /// Declares no members, while the browser's GeolocationPositionError carries code and message.
    /// </summary>
    [ScriptName("GeolocationPositionError")]
    public sealed class GeolocationError { }
}

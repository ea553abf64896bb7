/*
 * Loads page configuration by parsing the value of the #config element as JSON into Data. With no
 * such element Data keeps its default; on a parse failure an error is shown and the previous Data
 * stays.
 */
using System;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;
using ZendeNex;

namespace DrateVan {
    public sealed class ConfigData {
        public string partitionKey;
    }

    [IgnoreNamespace]
    public static class ConfigCommon {
        [PreserveName, PreserveCase]
        public static ConfigData Data = new ConfigData();
        static jQueryObject _cfg;
        public static void Load() {
            try {
                _cfg = jQuery.Select("#config");
                if (_cfg.Length > 0) Data = (ConfigData)Json.Parse(_cfg.GetValue().Trim());
            }
            catch {
                Inform.Error("not able to load page config data");
            }
        }
    }
}

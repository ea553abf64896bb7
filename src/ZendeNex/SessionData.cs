/*
 * Field-only data shapes with no logic: session flags, keys and a version; a record with two
 * integer date fields, location details and an id; and location details for an address.
 */
namespace ZendeNex
{
   public sealed class SessionData
   {
      public string REMOTE_ADDR;
      public bool admin;
      public string key;
      public string passkey;
      public bool reload;
      public bool result;
      public int version;
   }

   public sealed class BuData
   {
      public int dateCreated;
      public int dateSaved;
      public GeoInfo geoInfo;
      public string id;
   }

   public sealed class GeoInfo
   {
      public string @areacode;
      public string @city;
      public string @country_code;
      public string @country_name;
      public string @ip;
      public double @latitude;
      public double @longitude;
      public string @metro_code;
      public string @region_code;
      public string @region_name;
      public string @zipcode;
   }
}

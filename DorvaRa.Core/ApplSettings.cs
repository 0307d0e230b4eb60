/*
 * Holds the fixed name of the application's database file as a compile-time constant.
 */
namespace DorvaRa.Core
{ 
    public static class ApplSettings
    {
        public const string DbFilename = "Dorvara.db";
    }
}

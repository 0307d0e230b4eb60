/*
 * Integer values named after payment statuses. PayStat_Ok is a compile-time constant, while the
 * others are static fields that can be reassigned at run time.
 */
namespace DorvaRa.Core.PersistenceModel
{
    public class PayStatusColor
    {
        public const int PayStat_Ok = -13369853;
        public static int PayStat_Postponed = -11484;
        public static int PayStat_PostCnfrmStrt = -147161341;
        public static int PayStat_PostCnfrmFin = -16711681;
        public static int PayStat_BlackListResOk = -277820;
        public static int PayStat_BlackListResErr = -22614;
        public static int PayStat_Undef = -3036;
        public static int PayStat_ExtAppNone = -1;
        public static int PayStat_ExtAppDorvaRaClient = -2133008;
    }
}

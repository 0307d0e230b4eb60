/*
 * Persists one print layout per VoucherType and can read or replace it. Each call opens its own
 * connection from the IDbSession and disposes it afterwards.
 */
using System.Linq;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.Services;
using SQLite;
using DorvaRa.Core.Services.Printing;

namespace DorvaRa.Core.PersistenceModel
{
    public class VoucherTemplate : DataEntity
    {
        [PrimaryKey, Unique]
        public VoucherType VoucherType { get; set; }
        public byte[] Layout { get; set; }
        
        public static byte[] Read(IDbSession dbSession, VoucherType voucherType)
        {
            using (IDataConnection dataStorage = dbSession.CreateConnection())
            {
                var voucherTemplate = dataStorage.Table<VoucherTemplate>().Where(x => x.VoucherType == voucherType).FirstOrDefault();
                // If no template is stored for the type, the result is null rather than an empty
                // array.
                if (voucherTemplate == null)
                    return null;

                return voucherTemplate.Layout;
            }
        }

        public static void Write(IDbSession dbSession, byte[] layout, VoucherType voucherType)
        {
            using (IDataConnection dataStorage = dbSession.CreateConnection())
            {
                // The old row is removed first because VoucherType is the primary key, so
                // inserting a second row for the same type would conflict.
                dataStorage.Delete<VoucherTemplate>(voucherType);

                var vt = new VoucherTemplate();
                vt.Layout = layout;
                vt.VoucherType = voucherType;

                dataStorage.Insert(vt);

                dataStorage.CommitChanges();
            }
        }
    }
}

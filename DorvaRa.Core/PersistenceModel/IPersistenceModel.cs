/*
 * Lets stored models expose their primary key as an untyped object.
 */
namespace DorvaRa.Core.PersistenceModel
{
    public interface IPersistenceModel { 

        object Key { get; }
    }
}

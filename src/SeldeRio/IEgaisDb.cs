/*
 * Contract for an excise-code store: connect with a Config, then insert, delete, find and purge
 * old records.
 */
namespace SeldeRio
{
    interface IEgaisDb
    {
        EgaisResponse Connect(Config cfg);
        void Disconnect();

        EgaisResponse Insert(EgaisRequest req);
        EgaisResponse Delete(EgaisRequest req);
        EgaisResponse Find(EgaisRequest req);

        void DeleteOldTrans();
    }
}

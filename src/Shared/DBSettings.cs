namespace Bralerio.Shared.VMGold
{
    public static class DBSettings
    {
        public const string DBObjectOwner = "dbo";

        // The name of the database in use, as queries qualify it: Database.Owner.Object.
        public static string AppDBName(string dbInUse)
        {
            return dbInUse;
        }
    }
}

namespace Bralerio.Shared.VMGold.Common
{
}

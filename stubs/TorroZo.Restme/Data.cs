// Stand-in for the maker's data library (TorroZo.Data, TorroZo.Restme.MongoDb), which can't be
// had: the database types that the hosting library names, with no database behind them.
namespace TorroZo.Common.Infrastructure
{
    /// <summary>A database centre of an application.</summary>
    public interface IDbCentre
    {
    }
}

namespace TorroZo.Data
{
    /// <summary>Base of an application's database centre; derived ones take the IAppConfig.</summary>
    public abstract class DbCentre : TorroZo.Common.Infrastructure.IDbCentre
    {
    }

    /// <summary>A repository of T, picked up by the automatic DI registration.</summary>
    public interface IDataRepository<T>
    {
    }
}

namespace TorroZo.Restme.MongoDb
{
    /// <summary>Base of a MongoDB database centre.</summary>
    public abstract class MongoDbCentre : TorroZo.Data.DbCentre
    {
    }
}

namespace TorroZo.Restme.MongoDb.Management
{
    /// <summary>Database bootstrap for a MongoDB centre; null when the app has none.</summary>
    public class DbBootstrapService(TorroZo.Restme.MongoDb.MongoDbCentre? dbCentre)
    {
    }
}

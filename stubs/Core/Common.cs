// Stand-in for the maker's small Core libraries: exceptions, locking, extensions, JSON
// serialization, EF Core soft-delete filtering, the Redis provider and the RPC client's exception.
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace Core.Exceptions
{
    public class NotFoundException : Exception;
}

namespace Core.Locking.Abstractions
{
    public class LockNotAcquiredException : Exception;
}

namespace Core.Extensions
{
    public static class EnumerableExtensions
    {
        public static bool Empty<T>([NotNullWhen(false)] this IEnumerable<T>? source) => source is null || !source.Any();

        public static bool NotEmpty<T>([NotNullWhen(true)] this IEnumerable<T>? source) => !source.Empty();
    }

    public static class ObjectExtensions
    {
        public static T As<T>(this object value) => (T)value;
    }
}

namespace Core.Serialization
{
    public interface IJsonObjectConverter<T>
    {
        string Serialize(T value);
        T Deserialize(string json);
    }

    public sealed class NewtonsoftJsonObjectConverter<T> : IJsonObjectConverter<T>
    {
        public string Serialize(T value) => JsonConvert.SerializeObject(value);

        public T Deserialize(string json) =>
            JsonConvert.DeserializeObject<T>(json) ?? throw new JsonSerializationException($"Empty JSON for {typeof(T).Name}.");
    }
}

namespace Core.Storage.EntityFrameworkCore
{
    public interface ISoftDeletable
    {
        DateTime? DeletedAt { get; }
    }

    public static class QueryableExtensions
    {
        public static IQueryable<T> NotDeleted<T>(this IQueryable<T> query) where T : ISoftDeletable
        {
            var entity = Expression.Parameter(typeof(T), "x");
            var deletedAt = Expression.Property(entity, nameof(ISoftDeletable.DeletedAt));
            return query.Where(Expression.Lambda<Func<T, bool>>(
                Expression.Equal(deletedAt, Expression.Constant(null, typeof(DateTime?))), entity));
        }
    }
}

namespace Core.RedisStorage
{
    public interface IRedisDatabaseProvider
    {
        IDatabase GetDatabase();
    }

    public sealed class RedisDatabaseProvider(string connectionString) : IRedisDatabaseProvider
    {
        private readonly Lazy<ConnectionMultiplexer> _connection = new(() => ConnectionMultiplexer.Connect(connectionString));

        public IDatabase GetDatabase() => _connection.Value.GetDatabase();
    }
}

namespace Khaos.MediatR.Rpc.Client
{
    public class RpcClientException(HttpResponseMessage responseMessage, string message) : Exception(message)
    {
        public HttpResponseMessage ResponseMessage { get; } = responseMessage;
    }
}

// Stand-in for the account store of XboxAuthNet.Game, which no registry here serves.
// Written from the launcher's calls: accounts are session storages kept in JSON objects.
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using XboxAuthNet.Game.SessionStorages;

namespace XboxAuthNet.Game.SessionStorages
{
    public interface ISessionStorage
    {
        T? Get<T>(string key);

        void Set<T>(string key, T? value);
    }

    public sealed class JsonSessionStorage : ISessionStorage
    {
        private readonly JsonObject _json;
        private readonly JsonSerializerOptions _options;

        public JsonSessionStorage(JsonObject json, JsonSerializerOptions options)
        {
            _json = json;
            _options = options;
        }

        public static JsonSessionStorage CreateEmpty(JsonSerializerOptions options) => new(new JsonObject(), options);

        public T? Get<T>(string key) => _json[key] is { } node ? node.Deserialize<T>(_options) : default;

        public void Set<T>(string key, T? value) => _json[key] = JsonSerializer.SerializeToNode(value, _options);

        // A detached copy, so that the caller can put it into another root object.
        public JsonObject ToJsonObjectForStoring() => (JsonObject)_json.DeepClone();
    }
}

namespace XboxAuthNet.Game.Accounts
{
    public interface IXboxGameAccount
    {
        string Identifier { get; }

        ISessionStorage SessionStorage { get; }
    }

    public interface IXboxGameAccountManager
    {
        XboxGameAccountCollection GetAccounts();

        IXboxGameAccount GetDefaultAccount();

        IXboxGameAccount NewAccount();

        void ClearAccounts();

        void SaveAccounts();
    }

    public sealed class XboxGameAccountCollection : IEnumerable<IXboxGameAccount>
    {
        private readonly List<IXboxGameAccount> _accounts;

        private XboxGameAccountCollection(IEnumerable<IXboxGameAccount> accounts) => _accounts = accounts.ToList();

        public static XboxGameAccountCollection FromAccounts(IEnumerable<IXboxGameAccount> accounts) => new(accounts);

        public bool TryGetAccount(string identifier, [NotNullWhen(true)] out IXboxGameAccount? account)
        {
            account = _accounts.FirstOrDefault(item => string.Equals(item.Identifier, identifier, StringComparison.Ordinal));
            return account is not null;
        }

        public IEnumerator<IXboxGameAccount> GetEnumerator() => _accounts.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace XboxAuthNet.Game.Accounts.JsonStorage
{
    public interface IJsonStorage
    {
        JsonNode? ReadAsJsonNode();

        void Write(JsonNode node, JsonSerializerOptions serializerOptions);
    }

    public static class JsonXboxGameAccountManager
    {
        public static JsonSerializerOptions DefaultSerializerOption { get; } = new();
    }
}

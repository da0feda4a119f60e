/*
 * Keeps an in-memory list of game accounts backed by an IJsonStorage. It loads the list lazily on
 * first use and rewrites the whole store on every save. The stored JSON is an object whose values
 * are per-account session storages, and the converter turns each one into an account object.
 * Accounts without an identifier are dropped on load and skipped on save, so an account from
 * NewAccount persists only once it has an identifier. The selected account id lives only in memory
 * and steers GetDefaultAccount.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using XboxAuthNet.Game.Accounts;
using XboxAuthNet.Game.Accounts.JsonStorage;
using XboxAuthNet.Game.SessionStorages;

namespace QuareNo;

internal sealed class SecureXboxGameAccountManager : IXboxGameAccountManager
{
    private readonly IJsonStorage _storage;
    private readonly Func<ISessionStorage, IXboxGameAccount> _converter;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly List<IXboxGameAccount> _accounts = new();
    /// <summary>
    /// Set only after a read succeeds. A read that throws leaves it false, so the next call tries
    /// again.
    /// </summary>
    private bool _loaded;

    internal SecureXboxGameAccountManager(IJsonStorage storage, Func<ISessionStorage, IXboxGameAccount> converter)
    {
        _storage = storage;
        _converter = converter;
        _jsonOptions = JsonXboxGameAccountManager.DefaultSerializerOption;
    }

    internal string? SelectedAccountId { get; private set; }

    public XboxGameAccountCollection GetAccounts()
    {
        EnsureLoaded();
        return XboxGameAccountCollection.FromAccounts(_accounts);
    }

    public IXboxGameAccount GetDefaultAccount()
    {
        XboxGameAccountCollection accounts = GetAccounts();
        // Picks the selected account if it still exists, otherwise the first loaded account.
        // Failing both, it returns a new empty account that is added to the list but not saved.
        return !string.IsNullOrWhiteSpace(SelectedAccountId) &&
            accounts.TryGetAccount(SelectedAccountId, out IXboxGameAccount? selected)
            ? selected
            : accounts.FirstOrDefault() ?? NewAccount();
    }

    public IXboxGameAccount NewAccount()
    {
        EnsureLoaded();
        var account = _converter(JsonSessionStorage.CreateEmpty(_jsonOptions));
        _accounts.Add(account);
        return account;
    }

    public void ClearAccounts()
    {
        EnsureLoaded();
        _accounts.Clear();
        SelectedAccountId = null;
        SaveAccounts();
    }

    public void SaveAccounts()
    {
        EnsureLoaded();
        var root = new JsonObject();
        foreach (IXboxGameAccount account in _accounts)
        {
            if (string.IsNullOrWhiteSpace(account.Identifier))
            {
                continue;
            }

            if (account.SessionStorage is JsonSessionStorage { } jsonStorage)
            {
                // If two accounts share an identifier, the later one overwrites the earlier entry.
                root[account.Identifier] = jsonStorage.ToJsonObjectForStoring();
            }
        }

        _storage.Write(root, _jsonOptions);
        // Reloads from what was just written. Accounts that were not stored disappear, and every
        // remaining account becomes a new object from the converter, so references callers held
        // are no longer in the list.
        LoadFromJson(root);
    }

    internal bool SelectAccount(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier) || !GetAccounts().TryGetAccount(identifier, out _))
        {
            return false;
        }

        SelectedAccountId = identifier;
        return true;
    }

    internal bool RemoveAccount(string identifier)
    {
        EnsureLoaded();
        // Removes every account with that identifier, compared case-sensitively.
        if (_accounts.RemoveAll(account => string.Equals(account.Identifier, identifier, StringComparison.Ordinal)) == 0)
        {
            return false;
        }

        if (string.Equals(SelectedAccountId, identifier, StringComparison.Ordinal))
        {
            SelectedAccountId = null;
        }

        SaveAccounts();
        return true;
    }

    internal void DiscardTransientAccount(IXboxGameAccount account)
    {
        // Forgets only the in-memory object. It writes nothing and does not trigger loading.
        _accounts.Remove(account);
    }

    private void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        LoadFromJson(_storage.ReadAsJsonNode());
        _loaded = true;
    }

    private void LoadFromJson(JsonNode? node)
    {
        _accounts.Clear();
        if (node is null)
        {
            return;
        }

        // A top-level value other than null or an object is rejected instead of being read as an
        // empty store.
        if (node is not JsonObject gameAccounts)
        {
            throw new AccountStorageException("The encrypted account store has an unsupported format.", null);
        }

        // Keys are ignored, since the identifier comes from the converted account; values that are
        // not objects are skipped.
        foreach ((_, JsonNode? value) in gameAccounts)
        {
            if (value is not JsonObject accountNode)
            {
                continue;
            }

            var accountStorage = new JsonSessionStorage(accountNode, _jsonOptions);
            IXboxGameAccount account = _converter(accountStorage);
            if (!string.IsNullOrWhiteSpace(account.Identifier))
            {
                _accounts.Add(account);
            }
        }
    }
}

// Stands in for the accounts service and sign-in: no real sign-in happens. The signed-in accounts
// are the ones listed in accounts.json in the data folder; the start program adds (signs in) and
// removes (signs out) accounts by email.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Google.Hpe.Scoping;

namespace Google.Hpe.Service.Accounts
{
    public interface IAccountController
    {
        string Email { get; }

        /// <summary>The account while it is authenticated.</summary>
        Scoped<IAuthenticatedAccountController> GetAuthenticatedScope();

        /// <summary>The one scoped instance of this account.</summary>
        Scoped<IAccountController> GetEnclosingAccountScope();
    }

    public interface IAuthenticatedAccountController
    {
        Task<string> AccountId { get; }
    }

    public interface IAccountsModule
    {
        /// <summary>The account's scope, or an invalidated scope when no such account is signed in.</summary>
        Scoped<IAccountController> GetAccountScope(string email);
    }

    /// <summary>The account was removed from the device (signed out).</summary>
    public sealed class AccountRemovedReason : IScopeInvalidationReason
    {
        public override string ToString() => nameof(AccountRemovedReason);
    }

    /// <summary>
    /// Keeps one Scoped&lt;IAccountController&gt; per signed-in account, so scopes of the same
    /// account compare equal with ==. accounts.json is a JSON array of {"email", "accountId"};
    /// an account without an id gets one computed from its email.
    /// </summary>
    public sealed class AccountsModule : IAccountsModule
    {
        public const string FileName = "accounts.json";
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
        private readonly string _file;
        private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);

        public AccountsModule(string dataFolder)
        {
            _file = Path.Combine(dataFolder, FileName);
            if (File.Exists(_file))
            {
                foreach (var entry in JsonSerializer.Deserialize<AccountEntry[]>(File.ReadAllText(_file), JsonOptions) ?? [])
                {
                    _accounts[entry.Email] = new Account(entry.Email, string.IsNullOrEmpty(entry.AccountId) ? IdFor(entry.Email) : entry.AccountId);
                }
            }
        }

        public IReadOnlyCollection<string> Emails
        {
            get
            {
                lock (_accounts)
                {
                    return _accounts.Keys.ToArray();
                }
            }
        }

        public Scoped<IAccountController> GetAccountScope(string email)
        {
            lock (_accounts)
            {
                return _accounts.TryGetValue(email, out var account) ? account.Scope : Scoped<IAccountController>.Invalidated;
            }
        }

        /// <summary>Signs the account in (stand-in: no credentials) unless it already is; returns its scope.</summary>
        public Scoped<IAccountController> GetOrAddAccount(string email)
        {
            if (!email.Contains('@'))
            {
                throw new ArgumentException($"not an email address: {email}");
            }

            lock (_accounts)
            {
                if (!_accounts.TryGetValue(email, out var account))
                {
                    _accounts[email] = account = new Account(email, IdFor(email));
                    Save();
                }
                return account.Scope;
            }
        }

        /// <summary>Signs the account out: its scopes are invalidated with AccountRemovedReason.</summary>
        public bool RemoveAccount(string email)
        {
            Account? account;
            lock (_accounts)
            {
                if (!_accounts.Remove(email, out account))
                {
                    return false;
                }
                Save();
            }

            var reason = new AccountRemovedReason();
            account.Authenticated.Invalidate(reason);
            account.Scope.Invalidate(reason);
            return true;
        }

        private void Save() =>
            File.WriteAllText(_file, JsonSerializer.Serialize(_accounts.Values.Select(a => new AccountEntry(a.Email, a.Id)), JsonOptions));

        /// <summary>A stable numeric id: the first 8 bytes of SHA-256 of the lower-case email.</summary>
        private static string IdFor(string email) =>
            BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())), 0).ToString();

        private sealed record AccountEntry(string Email, string? AccountId);

        private sealed class Account : IAccountController, IAuthenticatedAccountController
        {
            public Account(string email, string id)
            {
                Email = email;
                Id = id;
                Scope = new ScopedEntitySource<IAccountController>($"Account[{email}]");
                Authenticated = new ScopedEntitySource<IAuthenticatedAccountController>($"AuthenticatedAccount[{email}]");
                Scope.Provide(this);
                Authenticated.Provide(this);
            }

            public string Email { get; }

            public string Id { get; }

            public ScopedEntitySource<IAccountController> Scope { get; }

            public ScopedEntitySource<IAuthenticatedAccountController> Authenticated { get; }

            public Task<string> AccountId => Task.FromResult(Id);

            public Scoped<IAuthenticatedAccountController> GetAuthenticatedScope() => Authenticated;

            public Scoped<IAccountController> GetEnclosingAccountScope() => Scope;
        }
    }
}

// Replacement for the AvaTax client and service: the client, its security, and the transaction and address calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>
    /// Client of the in-process tax service. Every service call needs credentials (WithSecurity)
    /// except Ping, and raises AvaTaxError when it fails.
    /// </summary>
    public partial class AvaTaxClient
    {
        string user, password;
        int? accountId;
        string licenseKey;

        /// <summary>The caller's name, version and machine and the environment are accepted; both environments are the same in-process service.</summary>
        public AvaTaxClient(string appName, string appVersion, string machineName, AvaTaxEnvironment environment)
        {
        }

        /// <summary>Authenticates by user name and password.</summary>
        public AvaTaxClient WithSecurity(string username, string password)
        {
            user = username;
            this.password = password;
            accountId = null;
            licenseKey = null;
            return this;
        }

        /// <summary>Authenticates by account id and license key.</summary>
        public AvaTaxClient WithSecurity(int accountId, string licenseKey)
        {
            this.accountId = accountId;
            this.licenseKey = licenseKey;
            user = password = null;
            return this;
        }

        bool Authenticated =>
            (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(password)) || (accountId.HasValue && !string.IsNullOrEmpty(licenseKey));

        void Authorize()
        {
            if (!Authenticated)
                throw new AvaTaxError("AuthenticationException", "Authentication failed: the client has no credentials.");
        }

        /// <summary>Tells whether the credentials set on this client are accepted.</summary>
        public PingResultModel Ping() => new PingResultModel { authenticated = Authenticated };

        /// <summary>Computes a transaction; records it (replacing an earlier one with the same code) unless its type is an order.</summary>
        public TransactionModel CreateTransaction(string include, CreateTransactionModel model)
        {
            Authorize();
            if (model == null) throw new AvaTaxError("InvalidInput", "The transaction is required.");
            var company = ServiceState.Company(model.companyCode);
            string code = string.IsNullOrWhiteSpace(model.code) ? Guid.NewGuid().ToString() : model.code.Trim();
            var result = TaxService.Compute(model, company, code);
            if (model.type.ToString().EndsWith("Order"))
            {
                result.id = 0;
                result.version = 1;
                result.status = "Temporary";
                return result;
            }
            lock (ServiceState.Lock)
            {
                ServiceState.Transactions.TryGetValue(Key(company.companyCode, code, model.type), out var earlier);
                return Record(model, result, earlier);
            }
        }

        /// <summary>Replaces a recorded transaction by one computed from newTransaction.</summary>
        public TransactionModel AdjustTransaction(string companyCode, string transactionCode, DocumentType documentType, string include, AdjustTransactionModel model)
        {
            Authorize();
            if (model?.newTransaction == null) throw new AvaTaxError("InvalidInput", "The adjustment has no new transaction.");
            lock (ServiceState.Lock)
            {
                var earlier = Find(companyCode, transactionCode, documentType);
                var result = TaxService.Compute(model.newTransaction, ServiceState.Company(earlier.Result.companyCode), earlier.Result.code);
                return Record(model.newTransaction, result, earlier);
            }
        }

        /// <summary>Commits (or uncommits) a recorded transaction.</summary>
        public TransactionModel CommitTransaction(string companyCode, string transactionCode, DocumentType documentType, string include, CommitTransactionModel model)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                var stored = Find(companyCode, transactionCode, documentType);
                stored.Result.status = model?.commit == true ? "Committed" : "Saved";
                return stored.Result;
            }
        }

        /// <summary>The last request received for a recorded transaction.</summary>
        public AuditTransactionModel AuditTransactionWithType(string companyCode, string transactionCode, DocumentType documentType)
        {
            Authorize();
            lock (ServiceState.Lock)
            {
                var stored = Find(companyCode, transactionCode, documentType);
                return new AuditTransactionModel { transactionId = stored.Result.id, serverTimestamp = stored.Time, original = Clone(stored.Request) };
            }
        }

        /// <summary>Checks an address against the postal-code data; an address it cannot resolve gives an "Error" message.</summary>
        public AddressResolutionModel ResolveAddress(string line1, string line2, string line3, string city, string region,
            string postalCode, string country, TextCase textCase)
        {
            Authorize();
            return AddressService.Resolve(line1, line2, line3, city, region, postalCode, country, textCase);
        }

        /// <summary>The companies of the account.</summary>
        public FetchResult<CompanyModel> QueryCompanies(string include, string filter, int? top, int? skip, string orderBy)
        {
            Authorize();
            return Query.Apply(ServiceState.Companies.Select(c => new CompanyModel { id = c.id, companyCode = c.companyCode, name = c.name, isDefault = c.isDefault }),
                filter, top, skip, orderBy);
        }

        static TransactionModel Record(CreateTransactionModel request, TransactionModel result, StoredTransaction earlier)
        {
            result.id = ServiceState.NextTransactionId++;
            result.version = (earlier?.Result.version ?? 0) + 1;
            result.status = request.commit == true ? "Committed" : "Saved";
            ServiceState.Transactions[Key(result.companyCode, result.code, result.type)] =
                new StoredTransaction { Request = Clone(request), Result = result, Time = DateTime.UtcNow };
            return result;
        }

        static StoredTransaction Find(string companyCode, string code, DocumentType type)
        {
            var company = ServiceState.Company(companyCode);
            if (!ServiceState.Transactions.TryGetValue(Key(company.companyCode, (code ?? "").Trim(), type), out var stored))
                throw new AvaTaxError("EntityNotFoundError", $"Transaction '{code}' of type {type} was not found in company {company.companyCode}.");
            return stored;
        }

        static string Key(string companyCode, string code, DocumentType? type) => companyCode.ToUpperInvariant() + "\n" + code + "\n" + type;

        static T Clone<T>(T o) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(o));
    }
}

// Stand-in for the MelveDex point-of-sale engine, the host program that loads this plug-in. No
// registry serves the engine, so this file holds only the types and members that the plug-in uses,
// in the engine's namespaces.
using System;
using System.Collections.Generic;

namespace MelveDex.Engine.Domain.EFT
{
    /// <summary>
    /// What the plug-in hands back to the engine for one transaction.
    /// </summary>
    public class TransactionResponse
    {
        public ResultCode ResultCode { get; set; }
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public TransactionType TransactionType { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public TenderType TenderType { get; set; }
        public string MaskedCardNumber { get; set; }
        public string CardIssuer { get; set; }
        public Receipt MerchantReceipt { get; set; }
        public Receipt CustomerReceipt { get; set; }
        public string EftMessage { get; set; }
    }

    /// <summary>
    /// The amounts of a transaction and their currency.
    /// </summary>
    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }
        public decimal TipAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public CurrencyCode CurrencyCode { get; set; }
    }

    /// <summary>
    /// A receipt as the engine prints it, one line at a time.
    /// </summary>
    public class Receipt
    {
        public enum ReceiptType
        {
            Customer, Merchant
        }

        public Receipt(ReceiptType type)
        {
            Type = type;
        }

        public ReceiptType Type { get; }
        public List<ReceiptLine> Lines { get; } = new List<ReceiptLine>();
    }

    public class ReceiptLine
    {
        public string Line { get; set; }
    }

    public enum ResultCode
    {
        Success, Failure
    }

    public enum AuthorizationStatus
    {
        Undefined, Authorised, Declined, CardNotValid, TechnicalError
    }

    public enum TransactionType
    {
        UNDEFINED, Purchase, Refund, Abort
    }

    public enum EFTVerificationMethod
    {
        Undefined, Sign, PIN, OfflinePin, PinOfflineAndSignature, PinOnlineAndSignature, NoCvm
    }

    public enum TenderType
    {
        Card, Debit, Credit, GiftCard
    }

    public enum CurrencyCode
    {
        LOCAL, SEK, NOK, DKK, EUR
    }
}

namespace MelveDex.Engine.Domain.Services
{
    using MelveDex.Engine.Domain.EFT;
    using MelveDex.Engine.Domain.ExternalAccessoryManagement;

    public enum LoggingLevel
    {
        Verbose, Debug, Information, Warning, Error
    }

    /// <summary>
    /// Writes the level and the message to standard error.
    /// </summary>
    public static class Logger
    {
        public static void Log(LoggingLevel level, string message)
        {
            Console.Error.WriteLine(level + ": " + message);
        }
    }

    /// <summary>
    /// Turns an ISO currency code into the engine's CurrencyCode.
    /// </summary>
    public class CurrencyCodeService
    {
        public static CurrencyCodeService Instance { get; } = new CurrencyCodeService();

        /// <summary>
        /// Throws ArgumentException on a code it doesn't know, an empty one included.
        /// </summary>
        public CurrencyCode GetCurrencyCode(string code)
        {
            if (!Enum.IsDefined(typeof(CurrencyCode), code))
                throw new ArgumentException($"Unknown currency code '{code}'.");
            return Enum.Parse<CurrencyCode>(code);
        }
    }

    /// <summary>
    /// The engine's register of a plug-in's settings.
    /// </summary>
    public interface ISettingsService
    {
        void AddSetting(Setting setting);
    }

    /// <summary>
    /// The engine's side of the settings: it keeps them in the order added, and the values that a
    /// user enters for them.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        public List<Setting> Settings { get; } = new List<Setting>();

        public void AddSetting(Setting setting)
        {
            Settings.Add(setting);
        }

        /// <summary>
        /// Runs the setting's validator on the value and keeps the value only when it answers true.
        /// </summary>
        public bool SetValue(SettingType type, object value)
        {
            var setting = Settings.Find(s => s.Type == type);
            if (!setting.Validator(value))
                return false;
            setting.Value = value;
            return true;
        }
    }
}

namespace MelveDex.Engine.Domain.ExternalAccessoryManagement
{
    public enum SettingType
    {
        PluginDescription, MerchantID, EcrVersion, EcrName, EcrManufacturer, EcrGlobalUniqueID, Password
    }

    public enum DataType
    {
        String
    }

    /// <summary>
    /// One setting of a plug-in: its default value and the validator of the values a user enters.
    /// </summary>
    public class Setting
    {
        public Setting(SettingType type, string name, object defaultValue, DataType dataType, Func<object, bool> validator, bool isVisible, bool isRequired, bool isReadOnly)
        {
            Type = type;
            Name = name;
            DefaultValue = defaultValue;
            DataType = dataType;
            Validator = validator;
            IsVisible = isVisible;
            IsRequired = isRequired;
            IsReadOnly = isReadOnly;
            Value = defaultValue;
        }

        public SettingType Type { get; }
        public string Name { get; }
        public object DefaultValue { get; }
        public DataType DataType { get; }
        public Func<object, bool> Validator { get; }
        public bool IsVisible { get; }
        public bool IsRequired { get; }
        public bool IsReadOnly { get; }

        /// <summary>
        /// The default value until the engine keeps a value that a user entered.
        /// </summary>
        public object Value { get; set; }
    }
}

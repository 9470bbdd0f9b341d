using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.Verifone.Nordic;
using System.Linq;
using Verifone.Vim.Api;
using Xunit;
using Vim = Verifone.Vim.Api.Common;

namespace VerifoneNordic.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with a fresh terminal that
    /// holds no card and no recorded transactions.
    /// </summary>
    public class VerifoneNordicPluginTests
    {
        private readonly Terminal terminal = new Terminal();
        private readonly VerifoneNordicPlugin plugin;

        public VerifoneNordicPluginTests()
        {
            plugin = new VerifoneNordicPlugin(terminal);
        }

        /// <summary>
        /// The bank refuses this card with DECLINED_BY_HOST, and the terminal still records the
        /// transaction as a failed one.
        /// </summary>
        private void PresentDeclinedCard()
        {
            terminal.PresentCard("MASTERCARD", "************5678", Vim.AuthenticationMethod.NO_CVM, bankError: Vim.FailureErrorType.DECLINED_BY_HOST, bankReason: "Insufficient funds");
        }

        [Fact]
        public void SettingsAreRegisteredAndEnteredValuesChecked()
        {
            var settingsService = new SettingsService();
            // CreateSettings must return the same register it was given, filled with seven
            // settings in a fixed order.
            Assert.Same(settingsService, plugin.CreateSettings(settingsService));
            Assert.Equal(
                new[] { SettingType.PluginDescription, SettingType.MerchantID, SettingType.EcrVersion, SettingType.EcrName, SettingType.EcrManufacturer, SettingType.EcrGlobalUniqueID, SettingType.Password },
                settingsService.Settings.Select(s => s.Type));
            Assert.Equal("123ABC", settingsService.Settings[1].DefaultValue);
            Assert.Equal("1234", settingsService.Settings[6].DefaultValue);

            // The description's validator rejects "Mine" and leaves the default in place, while
            // the merchant ID's validator accepts "SHOP-42".
            Assert.False(settingsService.SetValue(SettingType.PluginDescription, "Mine"));
            Assert.Equal(settingsService.Settings[0].DefaultValue, settingsService.Settings[0].Value);
            Assert.True(settingsService.SetValue(SettingType.MerchantID, "SHOP-42"));
            Assert.Equal("SHOP-42", settingsService.Settings[1].Value);
        }

        [Fact]
        public void ApprovedPurchaseIsHandedBackAsAResponse()
        {
            // The currency is set on the terminal before the purchase. It reaches the response
            // only through the receipt's total line, which shows that the code is read back from
            // the receipt.
            terminal.Currency = "NOK";
            terminal.PresentCard("VISA", "************1234", Vim.AuthenticationMethod.ONLINEPIN, tipAmount: 5m);
            var response = plugin.Purchase("1", 116m);

            Assert.Equal((ResultCode.Success, AuthorizationStatus.Authorised, TransactionType.Purchase), (response.ResultCode, response.AuthorizationStatus, response.TransactionType));
            Assert.Equal((116m, 5m, CurrencyCode.NOK), (response.AmountBreakdown.TotalAmount, response.AmountBreakdown.TipAmount, response.AmountBreakdown.CurrencyCode));
            Assert.Equal("1", response.TransactionId);
            // The terminal makes a new GUID service id for each transaction; the test checks only
            // that some id comes back.
            Assert.False(string.IsNullOrEmpty(response.EFTTransactionId));
            Assert.Equal((TenderType.Credit, "************1234", "VISA", EFTVerificationMethod.PIN), (response.TenderType, response.MaskedCardNumber, response.CardIssuer, response.VerificationMethod));
            // The total is formatted with a comma and right-aligned in 12 characters, so "116,00"
            // follows "TOTALT" after seven spaces.
            Assert.Contains(response.MerchantReceipt.Lines, l => l.Line == "TOTALT       116,00 NOK");
            Assert.Contains(response.CustomerReceipt.Lines, l => l.Line == "TOTALT       116,00 NOK");

            // The card from the purchase is still presented, so both of these are approved and
            // only their mapped types are checked.
            Assert.Equal(TransactionType.Refund, plugin.Refund("2", 10m).TransactionType);
            Assert.Equal(TransactionType.Abort, plugin.Reversal("3", 10m).TransactionType);
        }

        [Fact]
        public void DeclinedPurchaseIsHandedBackAsAResponse()
        {
            PresentDeclinedCard();
            var response = plugin.Purchase("1", 50m);

            // A declined card is still a Success, with Declined as its status; the terminal's
            // default currency is SEK, and receipts exist because a card was present.
            Assert.Equal((ResultCode.Success, AuthorizationStatus.Declined, TransactionType.Purchase), (response.ResultCode, response.AuthorizationStatus, response.TransactionType));
            Assert.Equal("DECLINED_BY_HOST: Insufficient funds", response.EftMessage);
            Assert.Equal(("1", "MASTERCARD", CurrencyCode.SEK), (response.TransactionId, response.CardIssuer, response.AmountBreakdown.CurrencyCode));
            Assert.NotNull(response.MerchantReceipt);
        }

        [Fact]
        public void StatusOfAnApprovedAndAFailedTransaction()
        {
            terminal.PresentCard("VISA", "************1234", Vim.AuthenticationMethod.ONLINEPIN);
            var approved = plugin.Purchase("1", 116m);
            // Presenting the declined card replaces the approved one for the second purchase only.
            PresentDeclinedCard();
            plugin.Purchase("2", 50m);

            // The terminal returns the result it recorded, so the ids match the original purchase
            // rather than a new service id.
            var status = plugin.GetTransactionStatus("1");
            Assert.Equal((ResultCode.Success, AuthorizationStatus.Authorised, 116m), (status.ResultCode, status.AuthorizationStatus, status.AmountBreakdown.TotalAmount));
            Assert.Equal((approved.TransactionId, approved.EFTTransactionId, CurrencyCode.SEK), (status.TransactionId, status.EFTTransactionId, status.AmountBreakdown.CurrencyCode));

            var failed = plugin.GetTransactionStatus("2");
            // A recorded decline comes back as Success with Declined, because the status query
            // itself worked.
            Assert.Equal((ResultCode.Success, AuthorizationStatus.Declined, "2"), (failed.ResultCode, failed.AuthorizationStatus, failed.TransactionId));
            Assert.Equal("DECLINED_BY_HOST: Insufficient funds", failed.EftMessage);
        }

        [Fact]
        public void StatusOfAnUnknownTransactionFails()
        {
            // No transaction was started, so the terminal fails the query with INVALID_INPUT and a
            // reason naming the id, and no transaction id is set.
            var response = plugin.GetTransactionStatus("99");

            Assert.Equal(ResultCode.Failure, response.ResultCode);
            Assert.Contains("99", response.EftMessage);
            Assert.Null(response.TransactionId);
        }
    }
}

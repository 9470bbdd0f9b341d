// The engine's part of running the plug-in, with the stand-ins of the engine and the terminal
// library: settings, purchases, a refund, a reversal and status queries.
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using MelveDex.Engine.Domain.Services;
using MelveDex.Engine.Plugin.Verifone.Nordic;
using System;
using Verifone.Vim.Api;
using Verifone.Vim.Api.Common;

var settingsService = new SettingsService();
var terminal = new Terminal();
var plugin = new VerifoneNordicPlugin(terminal);

// CreateSettings fills the engine's register, which keeps settings in the order they were added;
// the loop prints each one's default as its current value.
plugin.CreateSettings(settingsService);
Console.WriteLine("Settings:");
foreach (var setting in settingsService.Settings)
{
    Console.WriteLine($"  {setting.Type} ({setting.Name}): {setting.Value}");
}
// SetValue keeps a value only when that setting's validator returns true, so each printed boolean
// shows whether the value was accepted.
Console.WriteLine("Merchant ID 'SHOP-42' kept: " + settingsService.SetValue(SettingType.MerchantID, "SHOP-42"));
Console.WriteLine("Plugin description 'Mine' kept: " + settingsService.SetValue(SettingType.PluginDescription, "Mine"));

// The terminal keeps the presented card, and its tip, cashback and bank answer, until the next
// PresentCard or RemoveCard call.
terminal.PresentCard("VISA", "************1234", AuthenticationMethod.ONLINEPIN, tipAmount: 5m);
Print("Purchase 1 with a card", plugin.Purchase("1", 116m));
// A bank error sends the answer through the failure callback, with receipts, because a card is
// present.
terminal.PresentCard("MASTERCARD", "************5678", AuthenticationMethod.NO_CVM, bankError: FailureErrorType.DECLINED_BY_HOST, bankReason: "Insufficient funds");
Print("Purchase 2 with a card that its bank declines", plugin.Purchase("2", 50m));
// Only the card is cleared; with no card the terminal reports PERIPHERAL_TIMEOUT and no receipts,
// whatever bank error is still held.
terminal.RemoveCard();
Print("Purchase 3 with no card", plugin.Purchase("3", 50m));
// PresentCard resets the bank error to its default of null, so the refund and the reversal are
// approved on this card.
terminal.PresentCard("Maestro", "************9012", AuthenticationMethod.SIGNATURECAPTURE, cashbackAmount: 20m);
Print("Refund 4", plugin.Refund("4", 30m));
Print("Reversal 5", plugin.Reversal("5", 116m));
// The terminal keeps each transaction by its id, so "1" comes back as recorded; "99" was never
// started and fails.
Print("Status of purchase 1", plugin.GetTransactionStatus("1"));
Print("Status of unknown transaction 99", plugin.GetTransactionStatus("99"));

/// <summary>
/// Prints the response's fields that are set, receipt lines included.
/// </summary>
static void Print(string title, TransactionResponse response)
{
    Console.WriteLine(title + ":");
    // Properties are read in declaration order and the null ones are skipped; enum properties are
    // never null, so they always print.
    foreach (var property in typeof(TransactionResponse).GetProperties())
    {
        var value = property.GetValue(response);
        // These two types would print only their type names, so they are written out field by
        // field.
        if (value is AmountBreakdown amounts)
        {
            Console.WriteLine($"  {property.Name}: total {amounts.TotalAmount}, tip {amounts.TipAmount}, cashback {amounts.CashbackAmount}, {amounts.CurrencyCode}");
        }
        else if (value is Receipt receipt)
        {
            Console.WriteLine($"  {property.Name}:");
            receipt.Lines.ForEach(line => Console.WriteLine("    | " + line.Line));
        }
        else if (value != null)
        {
            Console.WriteLine($"  {property.Name}: {value}");
        }
    }
}

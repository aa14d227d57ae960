/*
 * Order-side helpers for the payment manager. One runs an action under another customer's work
 * context, switching the working language and currency when they differ, and restores the previous
 * customer afterwards. Another writes the paid method name into the order's custom values only
 * once, and a third adds a multi-line payment note to the order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    public partial class PayNLPaymentManager : IPayNLPaymentManager
    {
        /// <summary>
        /// The customer is swapped only when the current customer's id differs. Language and
        /// currency are switched only when the target customer is now current and the id is
        /// positive. The entity must also exist, be published and differ from the customer's stored
        /// setting. The previous customer is restored in finally, even if the action throws, as
        /// long as there was one.
        /// </summary>
        private async Task<T> RunAsCustomerAsync<T>(Customer customer, int languageId, int currencyId, Func<Task<T>> action)
        {
            var currentCustomer = await _workContext.GetCurrentCustomerAsync();
            var swapped = currentCustomer?.Id != customer.Id;

            try
            {
                if (swapped)
                    await _workContext.SetCurrentCustomerAsync(customer);

                var workingCustomer = await _workContext.GetCurrentCustomerAsync();
                if (workingCustomer?.Id == customer.Id)
                {
                    if (languageId > 0)
                    {
                        var language = await _languageService.GetLanguageByIdAsync(languageId);
                        if (language is not null && language.Published && workingCustomer.LanguageId != language.Id)
                            await _workContext.SetWorkingLanguageAsync(language);
                    }

                    if (currencyId > 0)
                    {
                        var currency = await _currencyService.GetCurrencyByIdAsync(currencyId);
                        if (currency is not null && currency.Published && workingCustomer.CurrencyId != currency.Id)
                            await _workContext.SetWorkingCurrencyAsync(currency);
                    }
                }

                return await action();
            }
            finally
            {
                if (swapped && currentCustomer is not null)
                    await _workContext.SetCurrentCustomerAsync(currentCustomer);
            }
        }

        /// <summary>
        /// Does nothing for a blank method name. Otherwise it reloads the order and parses its
        /// custom values XML.
        /// </summary>
        private async Task UpdateOrderMethodAsync(Order order, string? methodName)
        {
            if (string.IsNullOrWhiteSpace(methodName))
                return;

            order = await _orderService.GetOrderByIdAsync(order.Id);
            var customValues = new CustomValues();
            customValues.FillByXml(order.CustomValuesXml);

            // The localized custom-value name is used, or the fixed fallback when the resource
            // text is blank.
            var name = await GetResourceAsync(PayNLDefaults.MethodResource.CustomName);
            if (string.IsNullOrWhiteSpace(name))
                name = PayNLDefaults.MethodResource.CustomNameFallback;

            // An existing value under that name is left untouched, so the first method name
            // written is kept.
            if (customValues.Any(value => value.Name == name))
                return;

            // The name is set and the XML is written back to the order before saving.
            customValues[name] = methodName;
            order.CustomValuesXml = customValues.SerializeToXml();
            await _orderService.UpdateOrderAsync(order);
        }

        private async Task NotifyOrderPaymentAsync(Order order, PayNLTransaction transaction, PayNLPaymentData data, string? methodName, string source)
        {
            var text = new System.Text.StringBuilder();
            text.AppendLine(PayNLText.NoteHeader);
            text.AppendLine($"{PayNLText.NoteModeLabel}: {transaction.Mode}");
            text.AppendLine($"{PayNLText.NoteStampLabel}: {transaction.Stamp}");
            text.AppendLine($"Transaction: {transaction.TguOrderId}");
            text.AppendLine($"Order: {transaction.PayOrderId}");
            text.AppendLine($"{PayNLText.NoteReferenceLabel}: {transaction.Reference}");
            text.AppendLine($"{PayNLText.NoteAmountLabel}: {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)}");
            text.AppendLine($"{PayNLText.NoteStatusLabel}: {GetStatusLog(data)}");
            // The method name is appended inside the suffix markers only when it is not blank;
            // otherwise only the PaidMethodId is shown.
            text.AppendLine($"Method ID: {transaction.PaidMethodId}{(string.IsNullOrWhiteSpace(methodName) ? string.Empty : $"{PayNLText.NoteMethodNameSuffixOpen}{methodName}{PayNLText.NoteMethodNameSuffixClose}")}");
            if (!string.IsNullOrWhiteSpace(data.MethodText))
                text.AppendLine($"{PayNLText.NoteMethodLabel}: {data.MethodText}");
            text.AppendLine($"Order type: {transaction.ProductsMode}");
            text.AppendLine($"Source: {source}");
            // The test line is added when either the local transaction or the PayNL data is
            // flagged as a test.
            if (transaction.IsTest || data.IsTest)
                text.AppendLine(PayNLText.NoteTestMode);

            await SaveOrderNoteAsync(order, text.ToString(), false, false);
        }
    }
}

/*
 * Builds the PayNL order-create request from the plugin settings, addresses, customer and
 * language. The amount, reference and stamp are read from the persisted transaction, so those
 * fields must already be set when this runs. The stamp is sent as stats Extra1, which is what
 * GetRemoteOrderAsync compares when a transaction has no stored PayNL ids. The test integration
 * flag, the company block and the exchange URL are each added only when their condition holds.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

/// <summary>
/// PAY.NL Payment manager implementation.
/// </summary>
public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    #region Utilities

    /// <summary>
    /// Creates a new order at PAY.NL.
    /// </summary>
    /// <param name="settings">Configured plugin settings.</param>
    /// <param name="orderNumber">Current order number.</param>
    /// <param name="transaction">Persisted PAY.NL transaction.</param>
    /// <param name="returnUrl">URL PAY.NL redirects the customer to after payment.</param>
    /// <param name="paymentMethod">Selected PAY.NL payment method.</param>
    /// <param name="billingAddress">Billing address.</param>
    /// <param name="shippingAddress">Shipping address, or null.</param>
    /// <param name="customer">Current customer, or null.</param>
    /// <param name="language">Working language.</param>
    /// <param name="ipAddress">Current client IP address.</param>
    /// <returns>Order creation request.</returns>
    public virtual async Task<PayNLOrderCreateRequest> CreateOrderRequestAsync(
        PayNLPaymentSettings settings,
        string orderNumber,
        PayNLTransaction transaction,
        string returnUrl,
        PayNLPaymentMethodInput paymentMethod,
        Address billingAddress,
        Address shippingAddress,
        Customer customer,
        Language language,
        string ipAddress)
    {
        // If neither the billing address nor the customer supplies an e-mail, a NopException with
        // a localized message is thrown and no request is built.
        var email = PayNLTextHelper.PickEmail(billingAddress?.Email, customer?.Email)
            ?? throw new NopException(await GetResourceAsync(PayNLLocaleStringResources.Error.EmailRequired));

        var phone = PayNLTextHelper.Phone(billingAddress?.PhoneNumber);
        var countryCode = await GetRequestCountryCodeAsync(billingAddress);

        var request = new PayNLOrderCreateRequest
        {
            ServiceId = GetCredentials(settings).ServiceId,
            Description = PayNLTextHelper.Description(settings.Description, orderNumber),
            Reference = transaction.Reference,
            ReturnUrl = returnUrl,
            Amount = new PayNLAmount { Value = transaction.Amount, Currency = transaction.CurrencyCode },
            PaymentMethod = paymentMethod,
            Integration = settings.TestMode ? new PayNLIntegration { Test = true } : null,
            Customer = new PayNLCustomer
            {
                Email = email,
                FirstName = PayNLTextHelper.Truncate(billingAddress?.FirstName, PayNLDefaults.NameMaxLength),
                LastName = PayNLTextHelper.Truncate(billingAddress?.LastName, PayNLDefaults.NameMaxLength),
                Phone = phone,
                BirthDate = customer?.DateOfBirth?.ToString(PayNLDefaults.DateFormat, CultureInfo.InvariantCulture),
                Locale = PayNLLocaleHelper.ToLocale(language?.LanguageCulture),
                IpAddress = PayNLTextHelper.Truncate(ipAddress, 64),
                Reference = customer?.Id.ToString(CultureInfo.InvariantCulture)
            },
            Stats = new PayNLStats
            {
                Object = PayNLDefaults.StatsObject,
                Extra1 = transaction.Stamp,
                Extra2 = PayNLTextHelper.Truncate(orderNumber, 64)
            }
        };

        var company = PayNLTextHelper.Truncate(billingAddress?.Company, PayNLDefaults.CompanyNameMaxLength);

        // A company block is added only when the truncated billing company is not null. It also
        // carries the truncated VAT number and the billing country code.
        if (company is not null)
        {
            request.Customer.Company = new PayNLCompany
            {
                Name = company,
                VatNumber = PayNLTextHelper.Truncate(customer?.VatNumber, PayNLDefaults.VatNumberMaxLength),
                Country = countryCode
            };
        }

        request.Order = new PayNLOrderDetails
        {
            CountryCode = countryCode,
            InvoiceAddress = await BuildAddressAsync(billingAddress),
            DeliveryAddress = await BuildAddressAsync(shippingAddress)
        };

        var exchangeUrl = GetExchangeUrl();

        // The exchange URL is only sent when IsPublicUrl accepts it. Otherwise the request carries
        // no exchange URL, which CreateOrderForOrderAsync logs as "exchange False".
        if (IsPublicUrl(exchangeUrl))
            request.ExchangeUrl = exchangeUrl;

        return request;
    }

    #endregion
}

// Part of the nopCommerce stand-in: customer, address, currency, language, store, shipping, catalog and task entities.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public bool Deleted { get; set; }
        public int LanguageId { get; set; }
        public int CurrencyId { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string VatNumber { get; set; }
    }

    public class RewardPointsHistory : BaseEntity
    {
        public decimal UsedAmount { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public const string CheckoutAttributes = "CheckoutAttributes";
        public const string SelectedPickupPointAttribute = "SelectedPickupPoint";
        public const string SelectedShippingOptionAttribute = "SelectedShippingOption";
        public const string SelectedPaymentMethodAttribute = "SelectedPaymentMethod";
        public const string DiscountCouponCodeAttribute = "DiscountCouponCode";
        public const string GiftCardCouponCodesAttribute = "GiftCardCouponCodes";
        public const string UseRewardPointsDuringCheckoutAttribute = "UseRewardPointsDuringCheckout";
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class CommonSettings : ISettings
    {
        public bool PopupForTermsOfServiceLinks { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        public bool Published { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public int CountryId { get; set; }
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingOption
    {
        public string Name { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
    }

    public class PickupPoint
    {
        public string Id { get; set; }
        public string ProviderSystemName { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public bool AllowPickupInStore { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public decimal Price { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
    }
}

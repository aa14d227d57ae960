/*
 * Licence states as integers: Expired is fixed at 3 and later members count on from it, so
 * TrialExpired is 8.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Payments.PayNLPayment
{
    public enum LicenseStatus
    {
        Unregistered,
        Registered,
        Expired = 3,
        BadProof,
        BadSerialNumber,
        Development,
        ContactToSupport,
        TrialExpired
    }
}

/*
 * Holds a PayNL API error's HTTP status, error code, violations and detail, and turns the status
 * into classification flags. HasViolation and IsCode search the violations and code so callers can
 * react to specific fields or codes, and HasViolation falls back to the detail text. The
 * connection-error constructor sets Status to 0 and an empty violation list and leaves Code, RawBody
 * and Detail null; the other takes them from the response.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    /// <summary>
    /// Error raised by the PayNL API client. Status is 0 when there is no HTTP status.
    /// </summary>
    public class PayNLException : System.Exception
    {
        public PayNLException(string message, System.Exception inner, bool isConnectError)
            : base(message, inner)
        {
            Status = 0;
            // An empty list rather than null lets HasViolation and IsCode enumerate it without a
            // null check.
            Violations = new List<PayNLViolation>();
            IsConnectError = isConnectError;
        }

        public PayNLException(int status, string message, string code, IList<PayNLViolation> violations, string rawBody, string detail)
            : base(message)
        {
            Status = status;
            Code = code;
            Violations = violations ?? new List<PayNLViolation>();
            RawBody = rawBody;
            Detail = detail;
            IsConnectError = false;
        }

        public int Status { get; }
        public string Code { get; }
        public IList<PayNLViolation> Violations { get; }
        public string RawBody { get; }
        public string Detail { get; }
        public bool IsConnectError { get; }
        public bool IsUnauthorized => Status == 401 || Status == 403;
        public bool IsNotFound => Status == 404;
        public bool IsValidation => Status == 400 || Status == 422;
        public bool IsRateLimited => Status == 429;
        /// <summary>
        /// Status 0 means no HTTP response, so a connection error also counts as transport; a 503
        /// does too.
        /// </summary>
        public bool IsTransport => Status == 0 || Status >= 500;

        /// <summary>
        /// Splits a violation propertyPath into segments, normalizing array brackets
        /// (e.g. "ideal[0].bic" becomes "ideal", "bic").
        /// </summary>
        private static string[] ToPropertyPathSegments(string path)
        {
            // Example: "ideal[0].bic" splits into "ideal[0]" and "bic", then loses the bracket
            // part to give "ideal", "bic"; a segment like "[0]" becomes empty and is dropped.
            return (path ?? "")
                .Split(new[] { '.' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Select(s => { int i = s.IndexOf('['); return i < 0 ? s : s.Substring(0, i); })
                .Where(s => s.Length > 0)
                .ToArray();
        }

        /// <summary>
        /// True when the first propertyPath segment of any violation starts with the given word (case-insensitive).
        /// When topLevelOnly is false, a full-segment match anywhere in the path also counts.
        /// Without a matching violation, falls back to a case-insensitive match against the detail.
        /// </summary>
        public bool HasViolation(string word, bool topLevelOnly = false)
        {
            if (string.IsNullOrWhiteSpace(word)) return false;
            word = word.Trim();

            foreach (var v in Violations.Where(v => !string.IsNullOrWhiteSpace(v?.PropertyPath)))
            {
                var segments = ToPropertyPathSegments(v.PropertyPath);
                if (segments.Length == 0) continue;

                // A prefix test on the first segment, so the word "ideal" also matches a path
                // starting "idealIssuer".
                if (segments[0].StartsWith(word, System.StringComparison.OrdinalIgnoreCase))
                    return true;

                // Deeper segments must match whole: "bic" matches "ideal[0].bic" only when
                // topLevelOnly is false.
                if (!topLevelOnly && segments.Any(s => s.Equals(word, System.StringComparison.OrdinalIgnoreCase)))
                    return true;
            }

            // Reached only when no violation matched, and it is a plain substring test on the
            // detail text.
            return !string.IsNullOrWhiteSpace(Detail) && Detail.Contains(word, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the parsed error code or any parsed violation code equals one of the
        /// given values (case-insensitive). Null and empty entries are ignored.
        /// </summary>
        public bool IsCode(params string[] codes)
        {
            if (codes == null || codes.Length == 0) return false;

            // Only the stored value is trimmed before comparing, and null entries in codes never
            // equal a non-empty value.
            bool Match(string value) => !string.IsNullOrWhiteSpace(value) &&
                codes.Any(c => string.Equals(c, value.Trim(), System.StringComparison.OrdinalIgnoreCase));

            // The top-level code is checked first, and null violations are skipped through
            // v?.Code.
            return Match(Code) || Violations.Any(v => Match(v?.Code));
        }
    }
}

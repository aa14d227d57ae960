/*
 * Fixed English labels for the order note written after a PAY. result. The open and close suffix
 * pieces wrap a method name in parentheses.
 */
namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// Labels of the order notes written after a PAY. result
/// </summary>
public static class PayNLText
{
    public const string NoteHeader = "PAY. payment result";
    public const string NoteModeLabel = "Mode";
    public const string NoteStampLabel = "Stamp";
    public const string NoteReferenceLabel = "Reference";
    public const string NoteAmountLabel = "Amount";
    public const string NoteStatusLabel = "Status";
    public const string NoteMethodNameSuffixOpen = " (";
    public const string NoteMethodNameSuffixClose = ")";
    public const string NoteMethodLabel = "Method";
    public const string NoteTestMode = "TEST MODE: no real payment";
}

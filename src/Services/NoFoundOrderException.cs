namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    /// <summary>
    /// The shop order of a transaction is not found (yet)
    /// </summary>
    public class NoFoundOrderException : System.Exception
    {
        public NoFoundOrderException(string message)
            : base(message)
        {
        }
    }
}

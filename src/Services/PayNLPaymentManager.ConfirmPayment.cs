/*
 * Processes one PayNL status report for a stored transaction and returns a PayNLConfirmResult;
 * source labels the caller in the logs. Transactions that are already final return early, based on
 * their stored status. Next come the TguOrderId check and the filling of blank identifiers. The
 * PayNL data is then classified as open, cancelled, amount mismatch, after-paid or not started.
 * Any other report leads to finding or creating the nopCommerce order, guarding against a foreign
 * or already paid order, and then handling it as pending, authorized or paid. Each branch that
 * changes state calls ApplyStatus and UpdateTransactionAsync, adds order notes or log entries, and
 * compares shop and PayNL amounts in minor units with a tolerance of one unit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager {
	public async Task<PayNLConfirmResult?> ConfirmPaymentAsync(int transactionId, string source, PayNLPaymentData data) {
		var transaction = await _transactionService.GetTransactionByIdAsync(transactionId);
		// An unknown transaction id gives a Final result with no order.
		if (transaction == null) {
			return PayNLConfirmResult.Final("Транзакция не найдена", null);
		}

		// Settings are loaded for the transaction's store; AutoRefundUnusedPayments decides later
		// whether unused payments are refunded.
		var settings = await LoadSettingsAsync(transaction.StoreId);

		if (_showDebugInfo) {
			await LogAsync(
				$"[{source}] Транзакция {transaction.Stamp} статус={transaction.Status} режим={transaction.Mode} " +
				$"данные={GetStatusLog(data)} origin={data.Origin} tgu={data.TguOrderId} pay={data.PayOrderId} " +
				$"сум={PayNLMoney.Format(data.AmountMinor, data.Currency)} методId={data.PaidMethodId} тест={data.IsTest}");
		}

		// Stored final states return at once. OrderFailed with attempts left, Failed without a
		// cancel report, and every other status continue to the checks below.
		switch (transaction.Status) {
			case PayNLTransactionStatus.Paid:
				Order? paidOrder = await GetOrderForTransactionAsync(transaction);

				// For a Paid transaction only an after-paid report with a new status code is
				// stored. A chargeback also adds a note to the order, or logs an error when there
				// is no order, and the result stays Paid.
				if (data.IsAfterPaid && transaction.PayStatusCode != data.StatusCode) {
					if (data.StatusCode is PayNLStatus.Chargeback or PayNLStatus.ChargebackOther) {
						string retryNote = $"Ретрасил PayNL {GetOrderIdentity(transaction)}, полученная сумма {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)}. {GetStatusLog(data)}";
						if (paidOrder != null) {
							await SaveOrderNoteAsync(paidOrder, retryNote, true, false);
						} else {
							await _logger.ErrorAsync($"[PayNL.ЭквайрингPayNL] {retryNote}");
						}
					}

					transaction.PayStatusCode = data.StatusCode;
					transaction.PayStatusAction = data.StatusAction;
					await _transactionService.UpdateTransactionAsync(transaction);
				}

				return PayNLConfirmResult.Paid(paidOrder);

			case PayNLTransactionStatus.Duplicate:
			case PayNLTransactionStatus.Refunded:
				return PayNLConfirmResult.Final(transaction.Note, await GetOrderForTransactionAsync(transaction));

			case PayNLTransactionStatus.Voided:
				return PayNLConfirmResult.NotPaid(await GetOrderForTransactionAsync(transaction));

			case PayNLTransactionStatus.OrderFailed:
				// Once OrderAttempts reaches MaxOrderAttempts, no further order creation is tried;
				// the stored note is returned with false as the second flag.
				if (transaction.OrderAttempts >= PayNLDefaults.MaxOrderAttempts) {
					return PayNLConfirmResult.Failed([transaction.Note], false);
				}
				break;

			// The when guard lets a Failed transaction with a report that is not a cancel continue
			// below.
			case PayNLTransactionStatus.Failed when data.IsCancelled:
				return PayNLConfirmResult.NotPaid(await GetOrderForTransactionAsync(transaction));
		}

		// The ids are compared only when both are non-blank, ignoring case; a mismatch returns
		// Final without changing the transaction.
		if (!string.IsNullOrWhiteSpace(data.TguOrderId) && !string.IsNullOrWhiteSpace(transaction.TguOrderId) &&
			!string.Equals(data.TguOrderId, transaction.TguOrderId, StringComparison.OrdinalIgnoreCase)) {

			string note = $"PayNL TguOrderId={data.TguOrderId} не совпал с транзакцией {transaction.Stamp} (TguOrderId={transaction.TguOrderId}). Проверьте метод оплаты.";

			await _logger.WarningAsync($"[PayNL] {note}");
			return PayNLConfirmResult.Final(note, await GetOrderForTransactionAsync(transaction));
		}

		bool doUpdate = false;

		// Identifiers are filled in only while still blank and are never overwritten; the status
		// URL is taken only when IsAllowedApiUrl accepts it, and is trimmed.
		if (string.IsNullOrWhiteSpace(transaction.TguOrderId) && !string.IsNullOrWhiteSpace(data.TguOrderId)) {
			transaction.TguOrderId = data.TguOrderId;
			doUpdate = true;
		}

		if (string.IsNullOrWhiteSpace(transaction.PayOrderId) && !string.IsNullOrWhiteSpace(data.PayOrderId)) {
			transaction.PayOrderId = data.PayOrderId;
			doUpdate = true;
		}

		if (string.IsNullOrWhiteSpace(transaction.StatusUrl) && PayNLTextHelper.IsAllowedApiUrl(data.StatusUrl)) {
			transaction.StatusUrl = data.StatusUrl.Trim();
			doUpdate = true;
		}

		// One database write covers all three fills.
		if (doUpdate) {
			await _transactionService.UpdateTransactionAsync(transaction);
		}

		// An open report leaves the transaction status unchanged.
		if (data.IsOpen) {
			return PayNLConfirmResult.NotPaid(await GetOrderForTransactionAsync(transaction));
		}

		if (data.IsCancelled) {
			var order = await GetOrderForTransactionAsync(transaction);
			var previousStatus = transaction.Status;

			// Pre-payment states and OrderFailed become Failed, Authorized becomes Voided, and any
			// other state, such as Failed, keeps its status.
			if (previousStatus is PayNLTransactionStatus.Created or PayNLTransactionStatus.Pending or PayNLTransactionStatus.Expired
				or PayNLTransactionStatus.Error or PayNLTransactionStatus.OrderFailed) {
				transaction.Status = PayNLTransactionStatus.Failed;
			} else if (previousStatus == PayNLTransactionStatus.Authorized) {
				transaction.Status = PayNLTransactionStatus.Voided;
			}

			// A note is written only when the status or the stored PayNL code differs from this
			// report, so a repeated cancel adds no second note.
			bool statusChanged = transaction.Status != previousStatus || transaction.PayStatusCode != data.StatusCode;
			ApplyStatus(transaction, data);
			await _transactionService.UpdateTransactionAsync(transaction);

			if (order != null && statusChanged) {
				switch (previousStatus) {
					case PayNLTransactionStatus.Authorized:
						// The order is reloaded and voided offline only while it is still
						// Authorized and voiding is allowed; the note is written either way.
						order = await _orderService.GetOrderByIdAsync(order.Id);
						if (order.PaymentStatus == PaymentStatus.Authorized && _orderProcessingService.CanVoidOffline(order)) {
							await _orderProcessingService.VoidOfflineAsync(order);
						}

						await SaveOrderNoteAsync(order, $"[PayNL.ЭквайрингPayNL] Расхолдирование суммы {GetOrderIdentity(transaction)}. {GetStatusLog(data)}", false, false);
						break;

					case PayNLTransactionStatus.Pending:
						await SaveOrderNoteAsync(order, $"[PayNL.ЭквайрингPayNL] Заказ ожидает подтверждение суммы {GetOrderIdentity(transaction)}. {data.StatusAction} ({data.StatusCode})", true, false);
						break;

					default:
						await SaveOrderNoteAsync(order, $"[PayNL.ЭквайрингPayNL] Неудачная оплата {GetOrderIdentity(transaction)}. {data.StatusAction} ({data.StatusCode})", false, false);
						break;
				}
			} else if (order == null && previousStatus == PayNLTransactionStatus.OrderFailed) {
				await _logger.WarningAsync($"[PayNL.ЭквайрингPayNL] Оплата отменена для транзакции {GetOrderIdentity(transaction)}, заказ не был создан. {GetStatusLog(data)}");
			}

			return PayNLConfirmResult.NotPaid(order);
		}

		// An explicit amount check, or a started payment whose amount or currency differs from the
		// transaction, sets Error with a note comparing both amounts and ends as Final.
		if (data.IsCheckAmount || (data.IsStarted && !data.AmountMatches(transaction.Amount, transaction.CurrencyCode))) {
			transaction.Status = PayNLTransactionStatus.Error;
			ApplyStatus(transaction, data);
			transaction.Note = $"PayNL подтверждает {PayNLMoney.Format(data.AmountMinor, data.Currency)} для транзакции {GetStatusLog(data)}, а ожидается {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)}.";
			await _transactionService.UpdateTransactionAsync(transaction);

			string errorNote = $"[PayNL.ЭквайрингPayNL] Транзакция {GetOrderIdentity(transaction)}. {transaction.Note}";

			await _logger.ErrorAsync(errorNote);

			await LogAsync(errorNote);

			var order = await GetOrderForTransactionAsync(transaction);
			if (order != null) {
				await SaveOrderNoteAsync(order, errorNote, false, false);
			}
			return PayNLConfirmResult.Final(transaction.Note, order);
		}

		// After-paid changes and reports that never started always log a warning, but add an order
		// note only when the status code is new.
		if (data.IsAfterPaid || !data.IsStarted) {
			var order = await GetOrderForTransactionAsync(transaction);
			string nopNote = data.IsAfterPaid ?
				$"[PayNL.ЭквайрингPayNL] Статус PayNL для транзакции {GetOrderIdentity(transaction)} изменился на {data.StatusAction} ({data.StatusCode})." :
				$"[PayNL.ЭквайрингPayNL] Все варианты оплаты исчерпаны {GetOrderIdentity(transaction)}. Результат последней попытки: {GetStatusLog(data)}";

			await _logger.WarningAsync($"[PayNL] {nopNote}");

			if (order != null && transaction.PayStatusCode != data.StatusCode) {
				await SaveOrderNoteAsync(order, nopNote, false, false);
			}

			ApplyStatus(transaction, data);
			await _transactionService.UpdateTransactionAsync(transaction);
			return PayNLConfirmResult.Final(nopNote, order);
		}

		Order? nopOrder = await GetOrderForTransactionAsync(transaction);
		// In BeforePayment mode the order must already exist under the OrderGuid; if it is absent,
		// NoFoundOrderException is thrown instead of creating an order.
		if (nopOrder == null && transaction.Mode == CreateOrderMode.BeforePayment) {
			nopOrder = await GetNopCommerceOrderAsync(transaction.OrderGuid);

			if (nopOrder == null) {
				throw new NoFoundOrderException($"[PayNL.ЭквайрингPayNL] Не найден заказ NopCommerce для транзакции {GetOrderIdentity(transaction)} с OrderGuid {transaction.OrderGuid}.");
			}
		}

		// Without an order, creation is tried only if every refund for the transaction is Rejected
		// or there are none; otherwise Failed is returned, flagged true when any refund is
		// Completed or Requested.
		if (nopOrder == null) {
			IList<PayNLRefund> dbRefunds = await _transactionService.GetRefundsByTransactionIdAsync(transaction.Id);

			if (dbRefunds.Any(r => r.Status != PayNLRefundStatus.Rejected)) {
				await LogAsync(
					$"[{source}] Транзакция {transaction.Stamp} Конфликт возвратов при удалении заказа. REFUND={string.Join(", ", dbRefunds.Select(r => r.Id + "-" + r.Status))}");

				return PayNLConfirmResult.Failed([transaction.Note], dbRefunds.Any(r => r.Status is PayNLRefundStatus.Completed or PayNLRefundStatus.Requested));
			}

			var (createdOrder, orderErrors, _) = await TryCreateOrderFromCheckoutStateAsync(transaction);

			if (createdOrder == null) {
				// Each failed creation sets OrderFailed and counts an attempt; e.g. the first
				// failure stores 1, and when the count reaches MaxOrderAttempts, the switch above
				// stops further tries. The non-blank warnings joined by line breaks become the
				// Note.
				transaction.Status = PayNLTransactionStatus.OrderFailed;
				transaction.OrderAttempts++;
				ApplyStatus(transaction, data);

				transaction.Note = string.Join("\r\n", orderErrors.Where(w => !string.IsNullOrWhiteSpace(w)));
				await _transactionService.UpdateTransactionAsync(transaction);

				var nopNote = new StringBuilder();

				nopNote.AppendLine(
					$"[PayNL.ЭквайрингPayNL] Попытка создать заказ для транзакции {GetOrderIdentity(transaction)}, Сумма: {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)}, " +
					$"Данные: {GetStatusLog(data)}, ClientID: {transaction.CustomerId}, OrderGuid: {transaction.OrderGuid}, StoreId: {transaction.StoreId}, ПОПЫТОК: {transaction.OrderAttempts}, MAX_TRY: {PayNLDefaults.MaxOrderAttempts}, Источник: {source}, Заказ {GetTestLabel(transaction, data)}");

				foreach (string orderError in orderErrors) {
					nopNote.AppendLine($"[PayNL.ЭквайрингPayNL] {orderError}");
				}

				bool refunded = false;

				// An automatic refund is tried only when the store setting allows it; the note
				// text reports whether it succeeded.
				if (settings.AutoRefundUnusedPayments) {
					refunded = await AutoRefundPaymentAsync(transaction, data, "Заказ не был создан");
				}

				nopNote.AppendLine(refunded ? "Заказ не был создан, ожидаем повтор..." : "Не удалось вернуть переплату. Возврат будет произведён позднее. Ожидаем повтор создания заказа...");

				// The first failure and any refunded failure are logged as errors, and later
				// unrefunded retries only as warnings.
				if (transaction.OrderAttempts <= 1 || refunded) {
					await _logger.ErrorAsync($"[PayNL.ЭквайрингPayNL] {nopNote}");
				} else {
					await _logger.WarningAsync(nopNote.ToString());
				}

				await LogAsync(nopNote.ToString());

				return PayNLConfirmResult.Failed(orderErrors, refunded);
			}

			nopOrder = createdOrder;
			// The new order id is stored on the transaction before the duplicate checks below.
			transaction.OrderId = nopOrder.Id;
			await _transactionService.UpdateTransactionAsync(transaction);
		}

		// The order is reloaded to read its current state. An order placed with another payment
		// method is not touched beyond a note; the transaction becomes Duplicate and the result is
		// Final.
		nopOrder = await _orderService.GetOrderByIdAsync(nopOrder.Id);
		if (!string.Equals(nopOrder.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase)) {
			string duplicateMessage = $"[PayNL.ЭквайрингPayNL] Транзакция {GetOrderIdentity(transaction)} Сумма: {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} пытается подтвердить чужой c id {nopOrder.Id} способом оплаты {nopOrder.PaymentMethodSystemName}";
			await _logger.WarningAsync($"[PayNL] {duplicateMessage}");

			transaction.Status = PayNLTransactionStatus.Duplicate;
			ApplyStatus(transaction, data);
			transaction.Note = duplicateMessage;
			transaction.OrderId = nopOrder.Id;
			await _transactionService.UpdateTransactionAsync(transaction);

			await SaveOrderNoteAsync(nopOrder, duplicateMessage, false, false);

			return PayNLConfirmResult.Final(duplicateMessage, nopOrder);
		}

		// Other transactions are gathered by OrderGuid and by order id; one may appear twice,
		// which does not change the Any check below.
		IList<PayNLTransaction> transactions = await _transactionService.GetTransactionsByOrderGuidAsync(transaction.OrderGuid);
		transactions = transactions.Concat(await _transactionService.GetTransactionsByOrderIdAsync(nopOrder.Id)).ToList();

		bool existsTransaction = transactions.Any(t => t.Id != transaction.Id && t.Status is PayNLTransactionStatus.Paid or PayNLTransactionStatus.Authorized or PayNLTransactionStatus.Refunded);
		bool isPaid = nopOrder.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded or PaymentStatus.Refunded;
		bool isDeleted = nopOrder.Deleted || nopOrder.OrderStatus == OrderStatus.Cancelled;

		// A paid order counts as a duplicate payment only if this transaction was not already
		// Pending or Authorized; e.g. an Authorized transaction on a Paid order continues on to
		// the paid branch.
		bool isDifferentPayment = transaction.Status is not (PayNLTransactionStatus.Pending or PayNLTransactionStatus.Authorized);

		// A deleted or cancelled order, another Paid, Authorized or Refunded transaction, or a
		// duplicate payment marks this transaction Duplicate. The result is Paid when the order is
		// paid or another transaction exists, and Final otherwise.
		if (isDeleted || existsTransaction || (isPaid && isDifferentPayment)) {

			string duplicateMessage = !isDeleted ? "[PayNL.ЭквайрингPayNL] Заказ уже был оплачен. Получен дубликат транзакции." :
				"[PayNL.ЭквайрингPayNL] Заказ уже был удален или отменен. Получена повторная регистрация транзакции.";

			transaction.Status = PayNLTransactionStatus.Duplicate;
			ApplyStatus(transaction, data);
			transaction.OrderId = nopOrder.Id;
			transaction.Note = duplicateMessage;
			await _transactionService.UpdateTransactionAsync(transaction);

			bool refunded = false;

			if (settings.AutoRefundUnusedPayments) {
				refunded = await AutoRefundPaymentAsync(transaction, data, duplicateMessage);
			}
			await SaveOrderNoteAsync(nopOrder, $"[PayNL.ЭквайрингPayNL] Транзакция {GetOrderIdentity(transaction)} Сумма: {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)}, {GetStatusLog(data)}" +
				$". Получен дубликат транзакции. {(refunded ? String.Empty : "[ВОЗВРАТ НЕ ПРОИЗВЕДЁН]")}", true, false);

			return isPaid || existsTransaction ? PayNLConfirmResult.Paid(nopOrder) : PayNLConfirmResult.Final(duplicateMessage, nopOrder);
		}

		// The method name uses the method id reported by PayNL when it is positive, else the
		// transaction's, in the order's customer language.
		var orderPaymentMethod = await GetMethodNameAsync(transaction.StoreId,
			data.PaidMethodId > 0 ? data.PaidMethodId : transaction.MethodId, nopOrder.CustomerLanguageId);

		// doUpdate is taken before the status is overwritten, so the pending note is written only
		// on a change. Exceptions while assigning are logged, and Pending is still returned.
		if (data.IsVerify || data.IsPendingConfirmed) {
			doUpdate = transaction.Status != PayNLTransactionStatus.Pending || transaction.PayStatusCode != data.StatusCode;
			transaction.Status = PayNLTransactionStatus.Pending;
			ApplyStatus(transaction, data);
			transaction.OrderId = nopOrder.Id;
			await _transactionService.UpdateTransactionAsync(transaction);

			try {
				await AssignTransactionToOrderAsync(nopOrder, transaction, data, false, orderPaymentMethod);
				if (doUpdate) {
					await SaveOrderNoteAsync(nopOrder,
						data.IsVerify
							? $"[PayNL.ЭквайрингPayNL] Транзакция {GetOrderIdentity(transaction)}, {orderPaymentMethod ?? $"ID:{transaction.PaidMethodId}"} получила подтверждающий статус. {GetTestLabel(transaction, data)}"
							: $"[PayNL.ЭквайрингPayNL] Транзакция {GetOrderIdentity(transaction)}, {orderPaymentMethod ?? $"ID:{transaction.PaidMethodId}"} получила статус на подтверждении. {GetTestLabel(transaction, data)}",
						false, false);
				}
			} catch (Exception ex) {
				await _logger.ErrorAsync($"[PayNL.ЭквайрингPayNL] Не удалось разместить транзакцию {GetOrderIdentity(transaction)} в заказе {nopOrder.Id}. {ex.Message}", ex);
			}

			return PayNLConfirmResult.Pending(nopOrder);
		}

		if (data.IsAuthorized) {
			// doUpdate is true only on the first authorization, which alone triggers notification,
			// the method update and the amount check; doNotify tracks a new status code for the
			// partial capture note.
			doUpdate = transaction.Status != PayNLTransactionStatus.Authorized;
			bool doNotify = transaction.PayStatusCode != data.StatusCode;

			transaction.Status = PayNLTransactionStatus.Authorized;
			ApplyStatus(transaction, data);
			transaction.OrderId = nopOrder.Id;

			await _transactionService.UpdateTransactionAsync(transaction);

			try {
				await AssignTransactionToOrderAsync(nopOrder, transaction, data, false, orderPaymentMethod);
				if (doUpdate) {
					await NotifyOrderPaymentAsync(nopOrder, transaction, data, orderPaymentMethod, source);
					await UpdateOrderMethodAsync(nopOrder, orderPaymentMethod);
				}
			} catch (Exception ex) {
				await _logger.ErrorAsync($"[PayNL.ЭквайрингPayNL] Не удалось разместить транзакцию {GetOrderIdentity(transaction)} в заказе {nopOrder.Id}. {ex.Message}", ex);
			}

			nopOrder = await _orderService.GetOrderByIdAsync(nopOrder.Id);

			if (doUpdate) {
				// e.g. a shop amount of 10000 against a transaction amount of 10001 is within one
				// unit and marks the order authorized, while 10002 only adds a note, flagged as
				// not refundable in AfterPayment mode.
				long shopOrderAmountMinor = await GetShopOrderAmountInMinorAsync(nopOrder, transaction);

				if (Math.Abs(shopOrderAmountMinor - transaction.Amount) <= 1) {
					if (_orderProcessingService.CanMarkOrderAsAuthorized(nopOrder)) {
						await _orderProcessingService.MarkAsAuthorizedAsync(nopOrder);
					}

					await SaveOrderNoteAsync(nopOrder, $"[PayNL.ЭквайрингPayNL] Транзакция {GetOrderIdentity(transaction)} ожидает подтверждения получения, {orderPaymentMethod ?? $"ID:{transaction.PaidMethodId}"}. {GetTestLabel(transaction, data)}", false, false);
				} else {
					string refundImpossibleMark = transaction.Mode != CreateOrderMode.AfterPayment ? "" : " [ВОЗВРАТ НЕВОЗМОЖЕН] ";
					await SaveOrderNoteAsync(nopOrder, $"[PayNL.ЭквайрингPayNL] Сумма {GetOrderIdentity(transaction)} {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} удержана в PayNL {PayNLMoney.Format(shopOrderAmountMinor, transaction.CurrencyCode)}{refundImpossibleMark}.", true, false);
				}
			}

			if (data.StatusCode == PayNLStatus.PartlyCaptured && (doUpdate || doNotify)) {
				await SaveOrderNoteAsync(nopOrder, $"[PayNL.ЭквайрингPayNL] Транзакция {GetOrderIdentity(transaction)} Сумма (заказанная) {PayNLMoney.Format(data.CapturedMinor, data.Currency)} Сумма удержанная {PayNLMoney.Format(data.AmountMinor, data.Currency)}.", false, false);
			}

			return PayNLConfirmResult.Authorized(nopOrder);
		}

		// Read before the status becomes Paid: capturing an earlier hold only adds a note, while a
		// direct payment notifies and updates the order's method.
		bool wasAuthorized = transaction.Status == PayNLTransactionStatus.Authorized;

		transaction.Status = PayNLTransactionStatus.Paid;
		ApplyStatus(transaction, data);
		transaction.PaidOnUtc = DateTime.UtcNow;
		transaction.OrderId = nopOrder.Id;
		transaction.Note = default!;
		await _transactionService.UpdateTransactionAsync(transaction);

		try {
			await AssignTransactionToOrderAsync(nopOrder, transaction, data, true, orderPaymentMethod);

			if (wasAuthorized) {
				await SaveOrderNoteAsync(nopOrder, $"[PayNL.ЭквайрингPayNL] Транзакция {GetOrderIdentity(transaction)}, сумма холда списана {PayNLMoney.Format(data.CapturedMinor > 0 ? data.CapturedMinor : data.AmountMinor, data.Currency)}.", false, false);
			} else {
				await NotifyOrderPaymentAsync(nopOrder, transaction, data, orderPaymentMethod, source);
				await UpdateOrderMethodAsync(nopOrder, orderPaymentMethod);
			}
		} catch (Exception ex) {
			await _logger.ErrorAsync($"[PayNL.ЭквайрингPayNL] Не удалось провести заказ для транзакции {GetOrderIdentity(transaction)} - заказ {nopOrder.Id}. {ex.Message}", ex);
		}

		// After reloading, a difference of at most one minor unit marks the order paid when
		// allowed, and exactly one adds a rounding note; a larger difference only adds a note.
		nopOrder = await _orderService.GetOrderByIdAsync(nopOrder.Id);
		long paidShopOrderAmountMinor = await GetShopOrderAmountInMinorAsync(nopOrder, transaction);
		long difference = Math.Abs(paidShopOrderAmountMinor - transaction.Amount);

		if (difference <= 1) {
			if (difference == 1) {
				await SaveOrderNoteAsync(nopOrder, $"[PayNL.ЭквайрингPayNL] Сумма {GetOrderIdentity(transaction)} {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} отличается от суммы PayNL {PayNLMoney.Format(paidShopOrderAmountMinor, transaction.CurrencyCode)} на округление.", false, false);
			}

			if (_orderProcessingService.CanMarkOrderAsPaid(nopOrder)) {
				await _orderProcessingService.MarkOrderAsPaidAsync(nopOrder);
			}
		} else {
			string refundImpossibleMark = transaction.Mode != CreateOrderMode.AfterPayment ? "" : " [ВОЗВРАТ НЕВОЗМОЖЕН] ";
			await SaveOrderNoteAsync(nopOrder, $"[PayNL.ЭквайрингPayNL] Сумма {GetOrderIdentity(transaction)} {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} СПИСАНА PayNL {PayNLMoney.Format(paidShopOrderAmountMinor, transaction.CurrencyCode)}{refundImpossibleMark}.", true, false);
		}

		if (_showDebugInfo) {
			// The payment status in the debug log comes from a fresh load of the order.
			object?[] vars = [transaction.Stamp, nopOrder.Id, paidShopOrderAmountMinor, transaction.Amount, (await _orderService.GetOrderByIdAsync(nopOrder.Id))?.PaymentStatus];
			await LogAsync(string.Format("[PayNL.ЭквайрингPayNL] Проведение заказа. Транзакция {0}, Заказ {1}, AmountRefund {2}, Amount {3}, PaymentStatus {4}", vars));
		}

		return PayNLConfirmResult.Paid(nopOrder);
	}
}

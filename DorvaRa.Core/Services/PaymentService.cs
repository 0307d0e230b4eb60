/*
 * Records one payment locally and then tries to send it. DoPay checks the number and sum and
 * refuses a payment that matches a stored one. It inserts the new row with status New and only
 * then contacts the server; on Ok or ErrDouble it marks that row Transfered with the server's id.
 * A row left New, whether offline or after a failed send, is what PaymentsSynchronizeWorker later
 * re-sends.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.Exceptions;
using DorvaRa.Core.Extensions;
using DorvaRa.Core.Helpers;
using DorvaRa.Core.Models;
using DorvaRa.Core.PersistenceModel;

namespace DorvaRa.Core.Services
{
    public class PaymentService : IPaymentService
    {
        private readonly IDbSession dbSession;
        private readonly IServerCommands serverCommands;

        public PaymentService(IDbSession dbSession, IServerCommands serverCommands)
        {
            this.dbSession = dbSession;
            this.serverCommands = serverCommands;
        }

        public PayResultModel DoPay(DateTime payTimestamp, string payNumber, string paySum, string clientDorvaRaId, bool offLine)
        {
            // Spaces are removed before the type lookup and parsing, so "6123 4567" is handled as
            // 61234567.
            payNumber = payNumber.DeleteSpaces();
            paySum = paySum.DeleteSpaces();
            PayType payType = PayTypeHelper.GetFromPayNumber(payNumber);

            if (!long.TryParse(payNumber, out long payNumber_l))
                throw new PayNumberException();

            // A stored payment that PaymentHelper finds for this type, number and timestamp counts
            // as a duplicate, and nothing is written.
            Payment existingPayment = PaymentHelper.FindPayment(dbSession, payType, payNumber_l, payTimestamp, 2);
            if (existingPayment != null)
                throw new DoublePayException();

            double paySum_d = PaySumHelper.Get(paySum);
            // Sums below 1 are refused, so "0.5" fails even though it is positive.
            if (paySum_d < 1)
                throw new PaySumException();

            PayResultModel result;
            using(IDataConnection dataStorage = dbSession.CreateConnection())
            {
                Payment payment = new Payment();
                payment.PayNumber = payNumber_l;
                payment.PaySum = paySum_d;
                payment.PayType = payType;
                payment.PayTimestamp = payTimestamp.ToLocalTime();
                payment.ClientDorvaRaId = clientDorvaRaId;
                payment.PayStatus = PayStatus.ptsWriteNew;
                payment.Status = PaymentStatus.New;

                // Insert returning 0 means no row was written; the error result is returned
                // without a commit.
                if (dataStorage.Insert(payment) == 0)
                    return new PayResultModel(PaymentResult.ErrDbInsert, "Ошибка записи в БД. Повторите ввод", -1, payTimestamp, payNumber, paySum);

                dataStorage.CommitChanges();
            }

            // Offline, the row stays New and is reported as postponed, with no server call.
            if (offLine)
                return new PayResultModel(PaymentResult.ErrCommun, "Нет связи. Платеж отложен", -1, payTimestamp, payNumber, paySum);

            // Blocks on the async call; faults and timeouts are turned into an ErrUnknown result rather than
            // thrown, so the local record always survives a send failure.
            result = Task.Run(async () => {
                return await serverCommands.DoPaymentAsync(payNumber_l.ToString(CultureInfo.InvariantCulture), paySum_d.ToString(CultureInfo.InvariantCulture), payTimestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), false);
            }).ContinueWith((t) =>
            {
                if (!t.IsFaulted && !t.IsCanceled)
                {
                    if (t.Result != null)
                        return t.Result;
                    return new PayResultModel(PaymentResult.ErrCommun, "Ошибка связи. Платеж отложен", -1, payTimestamp, payNumber, paySum);
                }
                // A cancelled task carries no exception, so the message falls back to the timeout
                // text; a faulted task reports the innermost exception's message.
                Exception ex = t.Exception?.Flatten().GetBaseException() ?? new TimeoutException("Сервер не ответил.");
                return new PayResultModel(PaymentResult.ErrUnknown, $"{ex.GetBaseException().Message} Платеж отложен", -1, payTimestamp, payNumber, paySum);
            }).Result;

            // ErrDouble means the server already holds this payment, so it is marked sent just
            // like Ok; any other result leaves the row New for the background re-send.
            if (result.Result == PaymentResult.Ok || result.Result == PaymentResult.ErrDouble)
            {
                using (IDataConnection dataStorage = dbSession.CreateConnection())
                {
                    // The row is looked up again on a new connection; if it is not found, the
                    // server result is still returned unchanged.
                    Payment sentPayment = PaymentHelper.FindPayment(dataStorage, payType, payNumber_l, payTimestamp, 2);
                    if (sentPayment != null)
                    {
                        sentPayment.PayId = result.PayID;
                        sentPayment.Status = PaymentStatus.Transfered;
                        dataStorage.Update(sentPayment);
                        dataStorage.CommitChanges();
                    }
                }
            }

            return result;
        }
    }
}

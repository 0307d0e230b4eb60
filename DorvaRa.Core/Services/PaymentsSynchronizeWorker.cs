/*
 * Runs a background loop that pulls the server's payment list page by page into the local Payment
 * table. The loop also re-sends payments still marked New and prunes old rows once per loop start.
 * Start, Stop, Suspend, Resume and ImmediateRequest only set flags and cancel the current wait;
 * the loop reads the flags after it wakes. The resume token source also marks a running loop:
 * StartCore creates it before its first await and nulls it in its finally block. Each pass raises
 * OnRemotePaymentUpdated with its change count, or -1 when the request failed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.Helpers;
using DorvaRa.Core.Models;
using DorvaRa.Core.PersistenceModel;

namespace DorvaRa.Core.Services
{
    public class RemotePaymentEventArgs
    {
        private int updatedCount;
        private int iterNum;

        public RemotePaymentEventArgs(int updatedCount, int iterNum)
        {
            this.updatedCount = updatedCount;
            this.iterNum = iterNum;
        }

        /// <summary>
        /// Rows inserted or changed in the pass, or -1 when the listing request failed.
        /// </summary>
        public int UpdatedCount => this.updatedCount;

        /// <summary>
        /// Number of the loop pass, counted from 1 at each loop start and including passes woken
        /// early.
        /// </summary>
        public int IterNum => this.iterNum;
    }

    public class PaymentsSynchronizeWorker : IPaymentsSynchronizeWorker, IDisposable
    {
        /// <summary>
        /// Set by Stop and cleared by Start; the loop checks it after every wait.
        /// </summary>
        private bool cancel;
        /// <summary>
        /// While set, the loop waits without a time limit until its token is cancelled.
        /// </summary>
        private bool suspend;
        private bool resumed;
        /// <summary>
        /// Makes the waiting loop run a pass now. It does not clear suspend, so a suspended loop
        /// runs once and then waits without limit again.
        /// </summary>
        private bool immediateRequest;
        private CancellationTokenSource resume;

        private readonly IDbSession dbSession;
        private readonly IServerCommands serverCommands;
        private readonly IGlobalSettingsService globalSettingsService;

        public event EventHandler<RemotePaymentEventArgs> OnRemotePaymentUpdated;

        public PaymentsSynchronizeWorker(IDbSession dbSession, IServerCommands serverCommands, IGlobalSettingsService globalSettingsService)
        {
            this.dbSession = dbSession;
            this.serverCommands = serverCommands;
            this.globalSettingsService = globalSettingsService;
            this.cancel = false;
            this.suspend = false;
            this.resumed = false;
            this.immediateRequest = false;
        }

        #region IDisposable Support
        private bool disposedValue = false; // Для определения избыточных вызовов

        /// <summary>
        /// Disposing stops the loop; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Stop();
                }

                disposedValue = true;
            }
        }

        // Этот код добавлен для правильной реализации шаблона высвобождаемого класса.
        public void Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки выше в методе Dispose(bool disposing).
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// A running timed wait is not cut short: that pass still runs, and only the next wait
        /// becomes unlimited.
        /// </summary>
        public void Suspend()
        {
            this.suspend = true;
        }

        /// <summary>
        /// Acts only when suspended; cancelling the wait makes a pass run at once.
        /// </summary>
        public void Resume()
        {
            if (suspend)
            {
                suspend = false;
                resumed = true;
                if (this.resume != null)
                    this.resume.Cancel();
            }
        }

        /// <summary>
        /// Without a running loop the call is ignored, because the flag is set only when a token
        /// exists.
        /// </summary>
        public void ImmediateRequest()
        {
            if (this.resume != null)
            {
                immediateRequest = true;
                this.resume.Cancel();
            }
        }

        public void Stop()
        {
            cancel = true;
            // Resume cancels a suspended wait and a running period's wait is cancelled here, so the
            // loop wakes either way and sees the cancel flag.
            this.Resume();
            if (this.resume != null && !this.resume.IsCancellationRequested)
                this.resume.Cancel();
        }

        public void Start()
        {
            cancel = false;
            // The loop always begins suspended, so its first pass waits for Resume,
            // ImmediateRequest or Stop.
            this.Suspend();
            // A loop that has not ended since Stop carries on, so two loops never sync at once.
            if (this.resume == null)
                this.StartCore();
        }

        /// <summary>
        /// The method runs synchronously up to its first await, so resume is already set when Start
        /// returns. Errors from the cleanup and sync calls are caught inside the loop, so they do
        /// not end it.
        /// </summary>
        private async void StartCore()
        {
            int currentPageRemotePaymentsSynchr = 0;
            int loopPeriod = 10000;
            int iterNum = 0;
            const int pageSize = 20;
            this.resume = new CancellationTokenSource();
            // Pages that may still be read without finding changes; starting at the maximum lets
            // the first sweep keep paging until a request fails or makes no progress.
            int readPageCount = Int32.MaxValue;

            try
            {
                while (!this.cancel)
                {
                    // Counts every wake-up, including those from ImmediateRequest, so the
                    // fifth-pass widening follows passes, not elapsed time.
                    ++iterNum;
                    try
                    {
                        // A delay of -1 has no limit, so the wait ends only through the token.
                        await Task.Delay(this.suspend ? -1 : loopPeriod, this.resume.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        // A cancelled source stays cancelled, so the next wait needs a new one.
                        this.resume.Dispose();
                        this.resume = new CancellationTokenSource();
                    }

                    // Stop wakes the wait, and this check ends the loop before any server call.
                    if (this.cancel)
                    {
                        break;
                    }

                    if (loopPeriod == 10000)
                        loopPeriod = 60000;

                    if (resumed)
                    {
                        resumed = false;
                    }

                    if (this.immediateRequest)
                    {
                        immediateRequest = false;
                        loopPeriod = 1000;
                    }

                    // A database error skips the cleanup, or counts the pass as failed as a failed
                    // request does, and the loop goes on.
                    if (iterNum == 1) // Первая итерация
                    {
                        // Cleanup runs once per loop start, on the first pass after the initial
                        // wait.
                        try { this.CleanPayments(); }
                        catch (Exception) { }
                    }

                    // Every fifth pass (5, 10, 15, ...) looks further back in time.
                    bool moreWideDateRange = (iterNum % 5 == 0);
                    ResultRemotePaymentsSynchr result;
                    try { result = await SychronizeRemotePayments(currentPageRemotePaymentsSynchr, pageSize, moreWideDateRange); }
                    catch (Exception) { result = new ResultRemotePaymentsSynchr(currentPageRemotePaymentsSynchr, -1); }
                    // Handlers run before the next wait, and an exception from a handler is not
                    // caught by the loop's inner try blocks.
                    RaiseRemotePaymentUpdatedEvent(result.UpdatedCount, iterNum);
                    // A larger returned page means the listing was read; a failed request returns
                    // the same page.
                    if (result.CurrentPage > currentPageRemotePaymentsSynchr)
                    {
                        // Example after a reset, where readPageCount is 0. A page with 3 changes
                        // sets it to -1 and then 1 and moves on in 10 s. The next page with no
                        // changes drops it to 0 and moves on. A third page with no changes returns
                        // to page 0 with a five-minute wait, so one page is always read past the
                        // last one that changed something.
                        if (readPageCount > 0 || result.UpdatedCount > 0)
                        {
                            loopPeriod = 10000;
                            currentPageRemotePaymentsSynchr = result.CurrentPage;
                            --readPageCount;
                            if (result.UpdatedCount > 0)
                                readPageCount = 1;
                        }
                        else
                        {
                            // Nothing changed and the page allowance is spent, so the sweep starts
                            // over from the first page in five minutes.
                            loopPeriod = 300000;
                            currentPageRemotePaymentsSynchr = 0;
                            readPageCount = 0;
                        }
                    }
                    else
                    {
                        // A failed or non-advancing request also restarts from page 0 after five
                        // minutes.
                        loopPeriod = 300000;
                        currentPageRemotePaymentsSynchr = 0;
                        readPageCount = 0;
                    }
                }
            }
            finally
            {
                // Clearing the source lets a later Start launch a new loop.
                this.resume.Dispose();
                this.resume = null;
            }
        }

        protected virtual void RaiseRemotePaymentUpdatedEvent(int updatedCount, int iterNum)
        {
            // Failed passes are reported too, with an updated count of -1.
            OnRemotePaymentUpdated?.Invoke(this, new RemotePaymentEventArgs(updatedCount, iterNum));
        }

        /// <summary>
        /// A status counts as normal only when its state bits are one of the four listed states and
        /// its answered bits are PSC confirmed, post-confirm finished or a black-list result.
        /// </summary>
        private bool PayStatusIsNormal(PayStatus payStatus)
        {
            // The mask keeps only the state bits, so answered or error bits do not affect this
            // first check.
            int state = (int)(payStatus & PayStatus.ptsMaskState);

            switch (state)
            {
                case (int)PayStatus.ptsWriteNew:
                case (int)PayStatus.ptsWriteReq:
                case (int)PayStatus.ptsSended:
                case (int)PayStatus.ptsArhived:
                    break;
                default:
                    return false;
            }

            // The answered bits must equal one of the four values exactly; any other combination
            // is not normal.
            int answered = (int)(payStatus & PayStatus.ptsMaskAnswered);

            switch (answered)
            {
                case (int)PayStatus.ptsPSCConfirmed:
                case (int)PayStatus.ptsPSCPostCnfrmFin:
                case (int)PayStatus.ptsPSCBlackListResOk:
                case (int)PayStatus.ptsPSCBlackListResErr:
                    return true;
            }

            return false;
        }

        private Payment GetLastPayment(bool fetchOnlyErr)
        {
            using (IDataConnection dataStorage = this.dbSession.CreateConnection())
            {
                // With fetchOnlyErr, only the last seven days in local time count; otherwise all
                // rows count.
                DateTime PayTimestampStart = fetchOnlyErr ? DateTime.Now.AddDays(-7) : DateTime.MinValue; // Только за последние 7 дней
                // The date filter runs in the query and the status test runs in memory after
                // AsEnumerable; the earliest matching payment is returned, or null if none
                // matches.
                return dataStorage.Table<Payment>().Where(x => x.PayTimestamp >= PayTimestampStart).AsEnumerable().Where(x => !fetchOnlyErr || x.Status == PaymentStatus.New || !this.PayStatusIsNormal(x.PayStatus)).OrderBy(x => x.PayTimestamp).FirstOrDefault();
            }
        }

        /// <summary>
        /// Holds the next page offset for the loop and the change count, where -1 means the request
        /// failed.
        /// </summary>
        private class ResultRemotePaymentsSynchr
        {
            public int CurrentPage { get; private set; }
            public int UpdatedCount { get; private set; }

            public ResultRemotePaymentsSynchr(int currentPage, int updatedCount)
            {
                CurrentPage = currentPage;
                UpdatedCount = updatedCount;
            }
        }

        private async Task<ResultRemotePaymentsSynchr> SychronizeRemotePayments(int currentPageRemotePaymentsSynchr, int pageSize, bool moreWideDateRange)
        {
            int updatedCount = 0;
            Payment lastSynchrPayment = this.GetLastPayment(true);
            // The listing starts at the earliest payment in the last seven days that is still New
            // or not normal, or at today's UTC date when there is none, so settled history is not
            // fetched again.
            DateTime PayTimestampStart = lastSynchrPayment != null ? lastSynchrPayment.PayTimestamp : DateTime.UtcNow.Date;
            CustomerPaymentsModel customerPayments = null;
            if (moreWideDateRange) // Каждую пятую итерацию расширяем диапазон дат и ошибочных платежей
            {
                // Example: a start of 12:00 becomes 07:00 on passes 5, 10, 15 and so on.
                PayTimestampStart = PayTimestampStart.AddHours(-5);
            }
            try
            {
                // The range ends three hours past local now; any request error is swallowed and
                // leads to the -1 result below.
                customerPayments = await this.serverCommands.CustomerPaymentsListingAsync(
                    PayTimestampStart, 
                    DateTime.Now.AddHours(3), 
                    pageSize,
                    currentPageRemotePaymentsSynchr + 1);
            }
            catch { }

            if (customerPayments == null)
                return new ResultRemotePaymentsSynchr(currentPageRemotePaymentsSynchr, -1);

            using (IDataConnection dataStorage = this.dbSession.CreateConnection())
            {
                foreach (CustomerPaymentModel customerPayment in customerPayments.Data)
                {
                    // Timestamps without a kind are taken as local, so ToLocalTime further on
                    // leaves them unchanged instead of shifting them as UTC.
                    if (customerPayment.PAY_TIMESTAMP.Kind == DateTimeKind.Unspecified)
                        customerPayment.PAY_TIMESTAMP = DateTime.SpecifyKind(customerPayment.PAY_TIMESTAMP, DateTimeKind.Local);
                    // Rows are matched by the server id first.
                    Payment payment = dataStorage.Table<Payment>().Where(x => x.PayId == customerPayment.ID).FirstOrDefault();
                    if(payment == null)
                        if ((customerPayment.STATUS & (uint)PayStatus.ptsErr) != 0) // Если пришла ошибка, мы не знаем и не узнаем идентификатор платежа, потому что его с сервера не пришло, и платеж выдернули из базы значит нет, т. к. с ошибкой. Придется искать платеж для замены
                            payment = PaymentHelper.FindPayment(dataStorage, (PayType)customerPayment.PAY_TYPE, customerPayment.PAY_NUMBER, customerPayment.PAY_TIMESTAMP.ToLocalTime(), 2);

                    if (payment != null) // Обновление существующего платежа
                    {
                        // A write happens only when status or id differs, so re-reading an
                        // unchanged page adds nothing to the count.
                        if ((uint)payment.PayStatus != customerPayment.STATUS || payment.PayId != customerPayment.ID)
                        {
                            payment.PayStatus = (PayStatus)customerPayment.STATUS;
                            // A matched row is marked Transfered whether it was created here or
                            // came from the server earlier.
                            payment.Status = PaymentStatus.Transfered;
                            payment.ClientDorvaRaId = customerPayment.CLIENT_DORVARA_ID;
                            payment.PayId = customerPayment.ID;
                            dataStorage.Update(payment);
                            // Each row is committed on its own, so rows handled before a later
                            // failure stay saved.
                            dataStorage.CommitChanges();
                            ++updatedCount;
                        }
                    }
                    else // Вставка нового
                    {
                        payment = new Payment();
                        payment.PayId = customerPayment.ID;
                        payment.ClientDorvaRaId = customerPayment.CLIENT_DORVARA_ID;
                        payment.PayTimestamp = customerPayment.PAY_TIMESTAMP.ToLocalTime();
                        payment.PayNumber = customerPayment.PAY_NUMBER;
                        payment.PaySum = customerPayment.PAY_SUM;
                        payment.PayType = (PayType)customerPayment.PAY_TYPE;
                        payment.PayStatus = (PayStatus)customerPayment.STATUS;
                        // Server payments with no local match are stored as External.
                        payment.Status = PaymentStatus.External;

                        dataStorage.Insert(payment);
                        dataStorage.CommitChanges();
                        ++updatedCount;
                    }
                }
                // Postponed payments are re-sent once per sweep, when page 0 is read, and each
                // success adds to the count.
                if (currentPageRemotePaymentsSynchr == 0) // Этот участок кода будет во время первой страницы
                {
                    updatedCount += await this.PayPostponed();
                }
                // The returned page is based on the page the server reports, not on the one
                // requested.
                return new ResultRemotePaymentsSynchr(customerPayments.CurrentPage + 1, updatedCount);
            }
        }

        private async Task<int> PayPostponed()
        {
            int updatedCount = 0;
            // Only payments at least five minutes old are re-sent, so one that DoPay has just
            // stored and is still sending is left alone.
            DateTime paymentEndPeriod = DateTime.Now.AddMinutes(-5);
            using (IDataConnection dataStorage = this.dbSession.CreateConnection())
            {
                // Oldest payments are sent first.
                foreach (Payment payment in dataStorage.Table<Payment>().Where(x => x.Status == PaymentStatus.New && x.PayTimestamp <= paymentEndPeriod).OrderBy(x => x.PayTimestamp))
                {
                    try
                    {
                        PayResultModel result = await this.serverCommands.DoPaymentAsync(
                            payment.PayNumber.ToString(CultureInfo.InvariantCulture), 
                            payment.PaySum.ToString(CultureInfo.InvariantCulture), 
                            payment.PayTimestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), 
                            true);
                        // As in DoPay, ErrDouble counts as sent; any other result, or an
                        // exception, leaves the row New for the next sweep.
                        if (result != null && (result.Result == PaymentResult.Ok || result.Result == PaymentResult.ErrDouble))
                        {
                            payment.Status = PaymentStatus.Transfered;
                            payment.PayId = result.PayID;
                            dataStorage.Update(payment);
                            dataStorage.CommitChanges();
                            ++updatedCount;
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                return updatedCount;
            }
        }

        private void CleanPayments()
        {
            // Loading the settings also repairs and saves out-of-range values.
            GlobalSettings settings = this.globalSettingsService.LoadSettings();
            // Example: with a period of 7 days, the cutoff is one week before now.
            DateTime cleanStart = DateTime.Now.AddDays(settings.CleanPaymentsPeriodInDays * -1);
            Payment lastPayment = this.GetLastPayment(false);
            // The delete query is skipped when even the earliest row is not older than the cutoff.
            if (lastPayment != null && lastPayment.PayTimestamp < cleanStart)
            {
                using (IDataConnection dataStorage = this.dbSession.CreateConnection())
                {
                    // Rows are removed whatever their status, including New ones not yet sent; a
                    // failed delete is skipped, and the remaining deletes are committed together.
                    foreach (Payment payment in dataStorage.Table<Payment>().Where(x => x.PayTimestamp <= cleanStart))
                    {
                        try
                        {
                            dataStorage.Delete<Payment>(payment.Id);
                        }
                        catch (Exception) { }
                    }
                    dataStorage.CommitChanges();
                }
            }
        }
    }
}

/*
 * Runs a payment-entry screen. The user types a pay number, then a sum, confirms, and sees the
 * result. Each step is inflated into one shared frame, and the step's values pass along through
 * the PayNumber and PaySum properties. OnCreate resolves every service from the service locator
 * before anything else touches them. Start then wires the synchronize worker and ping server
 * events, which drive the offline flag, the balance and the postponed-payments counter.
 * OnActivityResult resumes the login and Bluetooth-enable flows. When a printer is configured, the
 * printer icon follows the printing service's state events, and vouchers are printed from
 * templates stored in the database.
 */
#nullable enable

using System;
using System.Globalization;
using System.Linq;

using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using CommonServiceLocator;
using DorvaRa.Core;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.Exceptions;
using DorvaRa.Core.Extensions;
using DorvaRa.Core.Helpers;
using DorvaRa.Core.Models;
using DorvaRa.Core.PersistenceModel;
using DorvaRa.Core.Services;
using DorvaRa.Core.Services.Printing;
using DorvaRa.Droid.Helpers;
using DorvaRa.Droid.Services;

namespace DorvaRa.Droid
{
    /// <summary>
    /// Launcher activity. OnCreate also locks it to portrait before the base call.
    /// </summary>
    [Activity(Label = "DorvaRa", MainLauncher = true, Icon = "@drawable/icon", Theme = "@style/Theme.DesignDemo")]
    public class MainActivity : Activity
    {
        /// <summary>
        /// Request codes passed to StartActivityForResult and matched in OnActivityResult. The two
        /// values must stay distinct, or a Bluetooth result would be handled as a login result.
        /// </summary>
        public const int LoginActivityId = 1;
        public const int RequestEnableBT = 2;

        /// <summary>
        /// These service fields are null! until OnCreate resolves them, so no member that uses them
        /// may run before OnCreate.
        /// </summary>
        IServerCommands serverCommands = null!;
        IPaymentsSynchronizeWorker paymentsSynchronizeWorker = null!;
        IDbSession dbSession = null!;

        IPayNumberValidator payNumberValidator = null!;
        IPaySumValidator paySumValidator = null!;

        IPingServer pingServer = null!;
        ICookieService cookieService = null!;
        IPaymentService paymentService = null!;

        IndicateUpdateTimer timerIndUpdate = null!;

        IGlobalSettingsService globalSettingsService = null!;
        IPrintingCommunicationService printingCommunicationService = null!;
        /// <summary>
        /// A factory rather than an instance, so PrintVoucher creates a new report service for
        /// every voucher it prints.
        /// </summary>
        Func<IVoucherReportService> voucherReportServiceFactory = null!;

        /// <summary>
        /// Cached view lookup. It is valid only after SetContentView(Main), and the null-forgiving
        /// operator assumes the Main layout contains this id.
        /// </summary>
        TextView? txtBalanceInternal;
        TextView txtBalance
        {
            get
            {
                // ReSharper disable once ConvertIfStatementToNullCoalescingAssignment
                if (txtBalanceInternal == null)
                {
                    txtBalanceInternal = FindViewById<TextView>(Resource.Id.txtBalance)!;
                }

                return txtBalanceInternal;
            }
        }

        TextView? txtPaysPostponedInternal;
        TextView txtPaysPostponed
        {
            get
            {
                // ReSharper disable once ConvertIfStatementToNullCoalescingAssignment
                if (txtPaysPostponedInternal == null)
                {
                    txtPaysPostponedInternal = FindViewById<TextView>(Resource.Id.txtPaysPostponed)!;
                }

                return txtPaysPostponedInternal;
            }
        }

        ImageView? imgPrinterStatusInternal;
        ImageView imgPrinterStatus
        {
            get
            {
                // ReSharper disable once ConvertIfStatementToNullCoalescingAssignment
                if (imgPrinterStatusInternal == null)
                {
                    imgPrinterStatusInternal = FindViewById<ImageView>(Resource.Id.imgPrinterStatus)!;
                }

                return imgPrinterStatusInternal;
            }
        }

        /// <summary>
        /// Setting OffLine always suspends or resumes the synchronize worker and restyles the title
        /// and counters, even when the value does not change.
        /// </summary>
        bool offLine;
        bool OffLine
        {
            get
            {
                return this.offLine;
            }
            set
            {
                this.offLine = value;

                if (this.offLine)
                {
                    paymentsSynchronizeWorker.Suspend();

                    Title = $"{AssemblyInfo.Product} [Offline]";

                    txtBalance.SetTextColor(Color.Rgb(141, 141, 141));
                    txtPaysPostponed.SetTextColor(Color.Rgb(141, 141, 141));
                }
                else
                {
                    paymentsSynchronizeWorker.Resume();
                    // When online, the title shows the user name from the cookie service. When
                    // offline it shows the [Offline] tag, and both counters turn grey.
                    Title = $"{AssemblyInfo.Product} [{cookieService.GetUserName()}]";

                    txtBalance.SetTextColor(Color.Rgb(0, 0, 0));
                    txtPaysPostponed.SetTextColor(Color.Rgb(0, 0, 0));
                }
            }
        }

        /// <summary>
        /// Last balance reported by the ping server. When online it is also the upper limit passed
        /// to the sum validator.
        /// </summary>
        float balance;
        float Balance
        {
            get
            {
                return this.balance;
            }
            set
            {
                this.balance = value;
                // The custom format keeps the Cyrillic text as a literal and formats the number
                // with the current culture. For example, 12.5 becomes "Баланс 12.50".
                this.txtBalance.Text = balance.ToString("Баланс 0.00");

                // Colour bands: below 10 is pink, from 10 up to below 100 is orange, and 100 or
                // more is green. For example, 9.99 shows pink, 50 shows orange, and exactly 100
                // shows green.
                if (this.balance < 10.0f)
                {
                    this.txtBalance.SetBackgroundColor(Color.Rgb(255, 192, 192));
                }
                else
                {
                    if (this.balance < 100.0f)
                    {
                        this.txtBalance.SetBackgroundColor(Color.Rgb(255, 192, 128));
                    }
                    else
                    {
                        this.txtBalance.SetBackgroundColor(Color.Rgb(192, 255, 192));
                    }
                }
            }
        }

        int paysPostponed;
        int PaysPostponed
        {
            get
            {
                return this.paysPostponed;
            }
            set
            {
                this.paysPostponed = value;
                this.txtPaysPostponed.Text = paysPostponed.ToString("Отложеных 0");

                // Colour bands are the reverse of the balance bands: up to 10 is green, 11 to 100
                // is orange, and above 100 is pink. For example, 10 shows green and 101 shows
                // pink.
                if (this.paysPostponed > 100)
                {
                    this.txtPaysPostponed.SetBackgroundColor(Color.Rgb(255, 192, 192));
                }
                else
                {
                    if (this.paysPostponed > 10)
                    {
                        this.txtPaysPostponed.SetBackgroundColor(Color.Rgb(255, 192, 128));
                    }
                    else
                    {
                        this.txtPaysPostponed.SetBackgroundColor(Color.Rgb(192, 255, 192));
                    }
                }
            }
        }

        /// <summary>
        /// Order matters here. The services must be resolved before the Balance, PaysPostponed and
        /// OffLine setters run, because the OffLine setter calls the worker and the cookie service.
        /// The screen starts offline until a balance or a successful login switches it online.
        /// </summary>
        protected override void OnCreate(Bundle? bundle)
        {
            RequestedOrientation = ScreenOrientation.Portrait;

            base.OnCreate(bundle);

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.Main);

            dbSession = ServiceLocator.Current.GetInstance<IDbSession>();
            serverCommands = ServiceLocator.Current.GetInstance<IServerCommands>();
            paymentsSynchronizeWorker = ServiceLocator.Current.GetInstance<IPaymentsSynchronizeWorker>();

            payNumberValidator = ServiceLocator.Current.GetInstance<IPayNumberValidator>();
            paySumValidator = ServiceLocator.Current.GetInstance<IPaySumValidator>();

            pingServer = ServiceLocator.Current.GetInstance<IPingServer>();
            cookieService = ServiceLocator.Current.GetInstance<ICookieService>();
            paymentService = ServiceLocator.Current.GetInstance<IPaymentService>();

            globalSettingsService = ServiceLocator.Current.GetInstance<IGlobalSettingsService>();
            printingCommunicationService = ServiceLocator.Current.GetInstance<IPrintingCommunicationService>();
            voucherReportServiceFactory = ServiceLocator.Current.GetInstance<Func<IVoucherReportService>>();

            // Subscribed here and removed again in OnDestroy, so the printer icon follows the
            // printing service for the whole life of the activity.
            printingCommunicationService.OnDeviceStatusChanged += BluetoothDeviceStatusChanged;

            Balance = 0.0f;
            PaysPostponed = 0;

            OffLine = true;

            // The timer takes the activity. RemotePaymentUpdated flashes it on every worker event.
            timerIndUpdate = new IndicateUpdateTimer(this);

            // The payment flow always begins at number entry.
            InitPayment();

            Start();
        }

        /// <summary>
        /// Releases the background workers and detaches from the printing service, then stops that
        /// service.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            paymentsSynchronizeWorker.Dispose();
            pingServer.Dispose();

            printingCommunicationService.OnDeviceStatusChanged -= BluetoothDeviceStatusChanged;
            printingCommunicationService.Stop();
        }

        /// <summary>
        /// The stored count is loaded first, then handlers are attached, and only then are the
        /// threads started. This way no worker or ping event fires before its handler exists.
        /// </summary>
        void Start()
        {
            // загрузим неотправленные платежи с предыдущей сессии работы программы
            CustomerPaymentsListing();

            // установим несколько обработчиков событий
            paymentsSynchronizeWorker.OnRemotePaymentUpdated += RemotePaymentUpdated;
            pingServer.OnRequiredLogin += RequiredLogin;
            pingServer.OnBalanceRecieved += BalanceRecieved;
            pingServer.OnServerException += ServerException;

            // запустим потоки
            paymentsSynchronizeWorker.Start();
            pingServer.Start();

            // перелогинимся
            GlobalSettings globalSettings = globalSettingsService.LoadSettings();             
            // With LoginOnEveryRun, the cookies are cleared and a ping is forced at once, so the
            // session from the last run is not reused.
            if (globalSettings.LoginOnEveryRun)
            {
                cookieService.ClearCookies();
                pingServer.ImmediateRequest();
            }

            // запустим служебное приложение для работы с принтером
            StartPrintingCommunicationService();
        }

        // загрузим из БД информацию о неотправленных платежах
        public void CustomerPaymentsListing()
        {
            // The connection is disposed when the using block ends, right after the count query.
            using (IDataConnection connection = dbSession.CreateConnection())
            {
                // Only payments with status New are counted. For example, 12 unsent rows make the
                // counter show "Отложеных 12" on an orange background.
                PaysPostponed = connection.Table<Payment>().Where(x => x.Status == PaymentStatus.New).Count();
            }
        }

        void InitPayment()
        {
            SwitchToInputNumber();
        }

        /// <summary>
        /// Inflates the top menu. The selections are handled in OnOptionsItemSelected.
        /// </summary>
        public override bool OnCreateOptionsMenu(IMenu? menu)
        {
            MenuInflater.Inflate(Resource.Menu.top_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.logoutMenu:
                    // Logout runs only after the user accepts the confirmation dialog.
                    DialogHelper.Confirmation(this, Resources!.GetString(Resource.String.AreUSureToLogout), () => { Logout(); });
                    return true;
                case Resource.Id.settingsMenu:
                    Intent intentSettings = new(this, typeof(SettingsActivity));
                    StartActivity(intentSettings);
                    return true;
                case Resource.Id.dailyReportMenu:
                    // нажали на кнопку Отчет за день
                    Intent intentDailyReport = new(this, typeof(DailyReportActivity));
                    StartActivity(intentDailyReport);
                    return true;
                case Resource.Id.paymentsMenu:
                    // нажали на счетчик отложенных платежей - перейдем к списку платежей
                    Intent intentPayments = new(this, typeof(PaymentsActivity));
                    StartActivity(intentPayments);
                    return true;
                // Unknown menu items go to the base class, which decides whether they were
                // consumed.
                default:
                    return base.OnOptionsItemSelected(item);   
            }
        }

        // запустим служебное приложение для работы с принтером
        void StartPrintingCommunicationService()
        {
            // Without a configured printer, the service is never started and the printer icon is
            // left as it is.
            GlobalSettings globalSettings = globalSettingsService.LoadSettings();

            if (string.IsNullOrEmpty(globalSettings.Printer))
            {
                return;
            }

            // If Bluetooth is off, CheckBluetoothHardware has already asked the user to enable it.
            // The start is retried from OnActivityResult when the answer is Ok.
            if (!CheckBluetoothHardware())
            {
                return;
            }

            // If the service is in any state other than None it is only stopped here, not
            // restarted. The printer icon then follows the service's state events.
            if (printingCommunicationService.State != PrintingCommunicationState.None)
            {
                printingCommunicationService.Stop();
                return;
            }

            printingCommunicationService.Start(globalSettings.Printer);
        }

        /// <summary>
        /// Returns true only when the default adapter is enabled. Otherwise it marks the printer as
        /// not connected, launches the system enable request with RequestEnableBT, and returns
        /// false.
        /// </summary>
        bool CheckBluetoothHardware()
        {
            // проверим есть ли устройство Bluetooth
            if (!BluetoothAdapter.DefaultAdapter.IsEnabled)
            {
                // если выключено запросим разрешение на его включение
                imgPrinterStatus.SetImageResource(Resource.Drawable.not_connected);

                Intent enableBtIntent = new(BluetoothAdapter.ActionRequestEnable);
                StartActivityForResult(enableBtIntent, RequestEnableBT);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps each printing service state to a printer icon. States not listed leave the icon
        /// unchanged.
        /// </summary>
        void BluetoothDeviceStatusChanged(object? sender, PrintingCommunicationStateChangedEventArgs e)
        {
            switch (e.State)
            {
                case PrintingCommunicationState.Connected:
                    imgPrinterStatus.SetImageResource(Resource.Drawable.connected);
                    break;
                case PrintingCommunicationState.NeedPaper:
                    imgPrinterStatus.SetImageResource(Resource.Drawable.need_paper);
                    break;
                case PrintingCommunicationState.WaitingState:
                    imgPrinterStatus.SetImageResource(Resource.Drawable.waiting);
                    break;
                case PrintingCommunicationState.None:
                    imgPrinterStatus.SetImageResource(Resource.Drawable.not_connected);

                    // When the connection drops to None, Bluetooth is checked again. If it has
                    // been turned off, the service is stopped and the user is asked to enable
                    // Bluetooth; the restart then comes from OnActivityResult.
                    if (!CheckBluetoothHardware())
                    {
                        printingCommunicationService.Stop();
                    }

                    break;
            }
        }

        /// <summary>
        /// Prints only when a printer is configured, the requested voucher type is enabled in the
        /// settings, and the parsed sum is at least 1. For example, a sum of "0.5" prints nothing.
        /// </summary>
        void PrintVoucher(VoucherType voucherType, PayResultModel payResultModel)
        {
            GlobalSettings globalSettings = globalSettingsService.LoadSettings();

            if (string.IsNullOrEmpty(globalSettings.Printer))
            {
                return;
            }

            if (voucherType == VoucherType.Signing && !globalSettings.PrintSigningVoucher)
            {
                return;
            }

            if (voucherType == VoucherType.Client && !globalSettings.PrintClientVoucher)
            {
                return;
            }

            double paySumInDouble = PaySumHelper.Get(payResultModel.PaySum);

            if (paySumInDouble < 1)
            {
                return;
            }

            PayType payType = PayTypeHelper.GetFromPayNumber(payResultModel.PayNumber);

            // The printed voucher always uses PayID -1 and reports the transferred sum equal to
            // the paid sum. The session field carries the current user name.
            PrintPayParams printPayParams = new()
            {
                PayNumber = payResultModel.PayNumber,
                PaySum = paySumInDouble,
                TransferedSum = paySumInDouble,
                PayTimestamp = payResultModel.PayTimestamp,
                PayID = -1,
                SessionID = cookieService.GetUserName(),
                PayTypeName = PayTypeHelper.GetName(payResultModel.PayNumber)
            };

            // The template is read from the database on every print. That data is refreshed by
            // UpdateVoucherTemplate after a successful login.
            byte[] curVoucherTemplate = VoucherTemplate.Read(dbSession, voucherType);
            IVoucherReportService voucherReportService = voucherReportServiceFactory();
            voucherReportService.PrintVoucherFromTemplate(curVoucherTemplate, printPayParams);
        }

        /// <summary>
        /// Called after a successful login. It downloads templates only for the voucher types that
        /// are enabled and only when a printer is configured.
        /// </summary>
        void LoadVoucherTemplates()
        {
            GlobalSettings globalSettings = globalSettingsService.LoadSettings();

            if (string.IsNullOrEmpty(globalSettings.Printer))
            {
                return;
            }

            if (globalSettings.PrintSigningVoucher)
            {
                UpdateVoucherTemplate(VoucherType.Signing);
            }

            if (globalSettings.PrintClientVoucher)
            {
                UpdateVoucherTemplate(VoucherType.Client);
            }
        }

        /// <summary>
        /// Fire-and-forget download. The stored template is overwritten only when the server
        /// returned one; otherwise the template saved earlier stays in use.
        /// </summary>
        async void UpdateVoucherTemplate(VoucherType voucherType)
        {
            var curVoucherTemplate = await serverCommands.DownloadVoucherTemplate(voucherType);

            if (curVoucherTemplate != null)
            {
                VoucherTemplate.Write(dbSession, curVoucherTemplate, voucherType);
            }
        }

        public void RemotePaymentUpdated(object? sender, RemotePaymentEventArgs e)
        {
            // The list is refreshed when some payments changed, or on the first pass (IterNum 1)
            // with no changes, so the counter is correct right after start. While PaymentsActivity is
            // open it refreshes itself; otherwise only the counter here is recounted.
            if (e.UpdatedCount > 0 || (e.UpdatedCount == 0 && e.IterNum == 1))
            {
                if (PaymentsActivity.Instance != null)
                {
                    PaymentsActivity.Instance.UpdateData();
                }
                else
                {
                    CustomerPaymentsListing();
                }
            }

            // The indicator flashes on every worker event, even when nothing changed.
            timerIndUpdate.Flash();
        }

        // обработка события запроса переавторизации
        void RequiredLogin(object? sender, EventArgs e)
        {
            // The offline setter suspends the synchronize worker, and the ping server is suspended
            // right after. The ping server is resumed in OnActivityResult whatever the login
            // result was.
            OffLine = true;

            // приостановим процесс, который пытается отправить запросы на сервер
            // пока есть запрос на переавторизацию
            pingServer.Suspend();

            Intent intent = new(this, typeof(LoginActivity));
            // The result comes back to OnActivityResult under LoginActivityId.
            StartActivityForResult(intent, LoginActivityId);
        }

        /// <summary>
        /// After a successful logout call that returns a server address, an immediate ping is
        /// forced. Any exception from the call is shown in an error dialog instead of propagating.
        /// </summary>
        async void Logout()
        {
            try
            {
                Core.ServerUtils.ServerUri? serverUri = await serverCommands.LogoutAsync();
                if (serverUri != null)
                {
                    pingServer.ImmediateRequest();
                }
            }
            catch (Exception exception)
            {
                DialogHelper.ShowError(this, exception);
            }
        }

        /// <summary>
        /// A received balance is one of only two places that switch the screen online. The other is
        /// a successful login result.
        /// </summary>
        void BalanceRecieved(object? sender, BalanceRecievedEventArgs e)
        {
            Balance = e.Balance;
            OffLine = false;
        }

        /// <summary>
        /// Any server exception puts the screen offline. This suspends synchronization until the
        /// next balance or login brings it back online.
        /// </summary>
        void ServerException(object? sender, ServerExceptionEventArgs e)
        {
            OffLine = true;
        }

        /// <summary>
        /// Login result: on Ok the screen goes online, voucher templates are fetched and a ping is
        /// forced. The ping server is resumed in every case. Bluetooth result: on Ok the printing
        /// service start is retried; otherwise a warning explains that Bluetooth is needed.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == LoginActivityId)
            {
                if (resultCode == Result.Ok)
                {
                    OffLine = false;
                    LoadVoucherTemplates();
                    pingServer.ImmediateRequest();
                }
                pingServer.Resume();
                return;
            }

            if (requestCode == RequestEnableBT)
            {
                if (resultCode == Result.Ok)
                {
                    StartPrintingCommunicationService();
                }
                else
                {
                    CustomMessage.ShowWarning(this, Resources!.GetString(Resource.String.Need_bluetooth_enabled));
                }
            }
        }

        
        /// <summary>
        /// Values accepted so far in the payment flow. They are assigned only after validation
        /// succeeds and are cleared when their input step is shown again.
        /// </summary>
        string PayNumber { get; set; }
        string PaySum { get; set; }

        /// <summary>
        /// Inflates the layout with no parent and replaces whatever the frame held. Every step
        /// therefore gets new views, and click handlers from earlier steps go away with the old
        /// views instead of piling up.
        /// </summary>
        View SwitchTabInternal(int resource)
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(resource, null);

            FrameLayout frame = Window.FindViewById<FrameLayout>(Resource.Id.placeholderFrameListing);
            frame.RemoveAllViews();
            frame.AddView(view);

            return view;
        }

        /// <summary>
        /// Shows an empty number field and clears the stored PayNumber. The decimal key is hidden
        /// in this mode.
        /// </summary>
        void SwitchToInputNumber()
        {
            View view = SwitchTabInternal(Resource.Layout.inputnumber);

            EditText editText = view.FindViewById<EditText>(Resource.Id.editText);
            editText.Text = string.Empty;
            PayNumber = string.Empty;

            // ReSharper disable once PossibleNullReferenceException
            AssignKeyBoard(view, editText, false);
        }

        /// <summary>
        /// Shows an empty sum field and clears the stored PaySum. PayNumber from the previous step
        /// is kept.
        /// </summary>
        void SwitchToInputSum()
        {
            View view = SwitchTabInternal(Resource.Layout.inputsum);

            EditText editText = view.FindViewById<EditText>(Resource.Id.editTextSum);
            editText.Text = string.Empty;
            PaySum = string.Empty;

            // ReSharper disable once PossibleNullReferenceException
            AssignKeyBoard(view, editText, true);
        }

        /// <summary>
        /// Wires the on-screen keypad to the given field. Each digit key trims the text and appends
        /// its digit. For example, pressing 1, 2, the decimal key and 5 in sum mode gives "12.5".
        /// </summary>
        void AssignKeyBoard(View view, EditText editText, bool isInputSum)
        {
            Button btn0 = view.FindViewById<Button>(Resource.Id.btn0);
            btn0.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}0"; };

            Button btn1 = view.FindViewById<Button>(Resource.Id.btn1);
            btn1.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}1"; };

            Button btn2 = view.FindViewById<Button>(Resource.Id.btn2);
            btn2.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}2"; };

            Button btn3 = view.FindViewById<Button>(Resource.Id.btn3);
            btn3.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}3"; };

            Button btn4 = view.FindViewById<Button>(Resource.Id.btn4);
            btn4.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}4"; };

            Button btn5 = view.FindViewById<Button>(Resource.Id.btn5);
            btn5.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}5"; };

            Button btn6 = view.FindViewById<Button>(Resource.Id.btn6);
            btn6.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}6"; };

            Button btn7 = view.FindViewById<Button>(Resource.Id.btn7);
            btn7.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}7"; };

            Button btn8 = view.FindViewById<Button>(Resource.Id.btn8);
            btn8.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}8"; };

            Button btn9 = view.FindViewById<Button>(Resource.Id.btn9);
            btn9.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}9"; };

            Button btnz = view.FindViewById<Button>(Resource.Id.btnz);
            // The invariant culture's currency decimal separator is ".". The key is Invisible
            // rather than Gone in number mode, so the keypad layout does not shift.
            btnz.Click += (sender, e) => { editText.Text = $"{editText.Text.Trim()}{CultureInfo.InvariantCulture.NumberFormat.CurrencyDecimalSeparator}"; };
            btnz.Visibility = isInputSum ? ViewStates.Visible : ViewStates.Invisible;

            Button btnok = view.FindViewById<Button>(Resource.Id.btnok);
            btnok.Click += (sender, e) =>
            {
                if (!isInputSum)
                {
                    try
                    {
                        // In number mode, a valid number is stored and the flow moves on to sum
                        // entry. A validation failure shows the message and keeps the user on this
                        // step.
                        payNumberValidator.Validate(editText.Text);
                        PayNumber = editText.Text;
                        SwitchToInputSum();
                    }
                    catch (PaymentException paymentException)
                    {
                        // GetBaseException shows the innermost exception's message, not the
                        // wrapper's.
                        CustomMessage.ShowError(ApplicationContext, paymentException.GetBaseException().Message);
                    }

                    return;
                }

                try
                {
                    // Offline, float.MaxValue is passed as the limit, so the last known balance
                    // does not cap the sum. Online, the sum is checked against Balance.
                    paySumValidator.Validate(editText.Text, OffLine ? float.MaxValue : Balance);
                    PaySum = editText.Text;
                    SwitchToConfirm();
                }
                catch (PaymentException paymentException)
                {
                    CustomMessage.ShowError(ApplicationContext, paymentException.GetBaseException().Message);
                }
            };

            Button btnb = view.FindViewById<Button>(Resource.Id.btnb);
            // The back key in number mode only clears the field. In sum mode the first press
            // clears a non-empty field, and a press on an empty field returns to number entry.
            btnb.Click += (sender, e) =>
            {
                if (!isInputSum)
                {
                    editText.Text = string.Empty;
                }
                else
                {
                    if (editText.Text.Length > 0)
                    {
                        editText.Text = string.Empty;
                    }
                    else
                    {
                        SwitchToInputNumber();
                    }
                }
            };

            Button btncle = view.FindViewById<Button>(Resource.Id.btncle);
            btncle.Click += (sender, e) => { editText.Text = string.Empty; };
        }

        /// <summary>
        /// Shows the stored number and sum for confirmation. The signing voucher is printed as soon
        /// as this screen appears, before the user presses OK.
        /// </summary>
        void SwitchToConfirm()
        {
            View view = SwitchTabInternal(Resource.Layout.confirm);

            TextView tvPayNumber = view.FindViewById<TextView>(Resource.Id.tvPayNumber);
            TextView tvPaySum = view.FindViewById<TextView>(Resource.Id.tvPaySum);
            tvPayNumber.Text = PayNumber;
            tvPaySum.Text = PaySum;

            Button btnok = view.FindViewById<Button>(Resource.Id.btnok);
            btnok.Click += (sender, e) =>
            {
                try
                {
                    // Both values are validated again here because the online state and Balance
                    // may have changed since they were entered.
                    payNumberValidator.Validate(PayNumber);
                    paySumValidator.Validate(PaySum, OffLine ? float.MaxValue : Balance);

                    // The payment is recorded with the local time and the current offline flag,
                    // then the result screen replaces this one.
                    PayResultModel payResult = paymentService.DoPay(DateTime.Now, PayNumber, PaySum, cookieService.GetUserName(), OffLine);

                    SwitchToPayResult(payResult);

                    // обновим список отложенных платежей
                    // если платеж не был отправлен на сервер, то его в любом случае нужно отобразить в списке
                    if (OffLine || payResult.Result != PaymentResult.Ok)
                    {
                        // обновим список отложенных платежей
                        CustomerPaymentsListing();
                    }
                    else
                    {
                        // запросим отправку платежа на сервер
                        paymentsSynchronizeWorker.ImmediateRequest();
                    }
                }
                catch (PaymentException paymentException)
                {
                    CustomMessage.ShowError(ApplicationContext, paymentException.GetBaseException().Message);
                }
            };

            Button btnb = view.FindViewById<Button>(Resource.Id.btnb);
            // Back returns to number entry, which discards both entered values.
            btnb.Click += (sender, e) => { SwitchToInputNumber(); };

            // The voucher data has spaces removed from the number and the sum, and the timestamp
            // is taken at the moment the screen is shown.
            PrintVoucher(VoucherType.Signing, new PayResultModel(PaymentResult.Ok, null, -1) 
            { 
                PayNumber = PayNumber.DeleteSpaces(),
                PaySum = PaySum.DeleteSpaces(), 
                PayTimestamp = DateTime.Now                     
            });
        }

        /// <summary>
        /// Shows the outcome of the payment: a green background for Ok and pink for any other
        /// result, along with the number, sum, id and timestamp.
        /// </summary>
        void SwitchToPayResult(PayResultModel payResult)
        {
            View view = SwitchTabInternal(Resource.Layout.payresult);

            TextView tvPayResult = view.FindViewById<TextView>(Resource.Id.tvPayResult);
            tvPayResult.Text = payResult.Description;
            tvPayResult.SetBackgroundColor(payResult.Result == PaymentResult.Ok ? Color.LightGreen : Color.LightPink);

            TextView tvPayNumber = view.FindViewById<TextView>(Resource.Id.tvPayNumber);
            TextView tvPaySum = view.FindViewById<TextView>(Resource.Id.tvPaySum);
            tvPayNumber.Text = payResult.PayNumber;
            tvPaySum.Text = payResult.PaySum;

            TextView tvID = view.FindViewById<TextView>(Resource.Id.tvID);
            tvID.Text = payResult.PayID.ToString();

            TextView tvTimestamp = view.FindViewById<TextView>(Resource.Id.tvTimestamp);
            // The timestamp is formatted with the current culture's default date-time pattern.
            tvTimestamp.Text = payResult.PayTimestamp.ToString();

            Button btnok = view.FindViewById<Button>(Resource.Id.btnok);
            btnok.Click += (sender, e) => { SwitchToInputNumber(); };

            // The client voucher is printed for every shown result, subject to the same printer,
            // setting and minimum-sum checks inside PrintVoucher.
            PrintVoucher(VoucherType.Client, payResult);
        }
    }
}

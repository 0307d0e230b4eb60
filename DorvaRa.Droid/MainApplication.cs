/*
 * Builds every service once, in OnCreate, wiring them by hand in dependency order. Each one is
 * registered under its interface type in a dictionary that a private ServiceLocator implementation
 * serves from. Activities then fetch the same instances through ServiceLocator.Current; on
 * Android, Application.OnCreate runs before any activity is created, so the locator is ready
 * before they ask.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Runtime;
using CommonServiceLocator;
using DorvaRa.Core.Services;
using DorvaRa.Core.Services.Printing;
using DorvaRa.Droid.Services;
using DorvaRa.Droid.Services.Printing;

namespace DorvaRa.Droid
{
    /// <summary>
    /// Creates the app's services once, when the process starts, and serves them to the activities
    /// through ServiceLocator.
    /// </summary>
    [Application]
    public class MainApplication : Application
    {
        public MainApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();

            // One database session is shared by settings, cookies, payments and the
            // synchronization worker.
            var dbSession = new DbSession(new DataStoragePlatform());
            var settings = new GlobalSettingsService(dbSession);
            var cookies = new CookieService(dbSession);
            var serverCommunication = new ServerCommunication(settings, cookies, new ProxyCommunication(settings));
            var serverCommands = new ServerCommands(serverCommunication, cookies);
            var printingCommunication = new PrintingCommunicationService();
            var printing = new PrintingService(printingCommunication);

            // Every entry is a single shared instance except the voucher entry, which is a
            // factory, so each caller gets a new VoucherReportService that uses the one
            // PrintingService.
            var services = new Dictionary<Type, object>
            {
                [typeof(IDbSession)] = dbSession,
                [typeof(IGlobalSettingsService)] = settings,
                [typeof(ICookieService)] = cookies,
                [typeof(IServerCommunication)] = serverCommunication,
                [typeof(IServerCommands)] = serverCommands,
                [typeof(IPaymentService)] = new PaymentService(dbSession, serverCommands),
                [typeof(IPaymentsSynchronizeWorker)] = new PaymentsSynchronizeWorker(dbSession, serverCommands, settings),
                [typeof(IPingServer)] = new PingServer(serverCommands),
                [typeof(IPayNumberValidator)] = new PayNumberValidator(),
                [typeof(IPaySumValidator)] = new PaySumValidator(),
                [typeof(IPrintingCommunicationService)] = printingCommunication,
                [typeof(IPrintingService)] = printing,
                [typeof(Func<IVoucherReportService>)] = new Func<IVoucherReportService>(() => new VoucherReportService(printing)),
            };

            var locator = new DictionaryServiceLocator(services);
            // The provider returns the same locator object every time, so ServiceLocator.Current
            // never rebuilds the services.
            ServiceLocator.SetLocatorProvider(() => locator);
        }

        /// <summary>
        /// Serves the one instance registered for each type; asking for another type throws.
        /// </summary>
        class DictionaryServiceLocator : ServiceLocatorImplBase
        {
            readonly IDictionary<Type, object> services;

            public DictionaryServiceLocator(IDictionary<Type, object> services) => this.services = services;

            /// <summary>
            /// The key is ignored, so each type has one instance whatever key is asked for. An
            /// unregistered type makes the indexer throw, and ServiceLocatorImplBase wraps that
            /// exception in an ActivationException.
            /// </summary>
            protected override object DoGetInstance(Type serviceType, string key) => services[serviceType];

            /// <summary>
            /// For an unregistered type this gives an empty sequence, not an error.
            /// </summary>
            protected override IEnumerable<object> DoGetAllInstances(Type serviceType) =>
                services.TryGetValue(serviceType, out var service) ? new[] { service } : Array.Empty<object>();
        }
    }
}

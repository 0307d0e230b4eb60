/*
 * Loads all stored payments, newest PayTimestamp first, into a list that the ListView adapter
 * shares, and reloads them on demand. The static Instance points to the live activity from the end
 * of OnCreate until OnDestroy. Code elsewhere can therefore call UpdateData from any thread, and
 * the reload is moved onto the UI thread.
 */
#nullable enable

using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.OS;
using Android.Widget;
using CommonServiceLocator;
using DorvaRa.Core.DataAccess;
using DorvaRa.Core.PersistenceModel;
using DorvaRa.Core.Services;
using DorvaRa.Droid.Services;

namespace DorvaRa.Droid
{
    /// <summary>
    /// The stored payments, newest first. While it is open, Instance lets the main screen refresh it
    /// after a synchronization.
    /// </summary>
    [Activity(Label = "Платежи")]
    public class PaymentsActivity : Activity
    {
        public static PaymentsActivity? Instance { get; private set; }

        IDbSession dbSession = null!;
        /// <summary>
        /// The adapter holds this same list, so it is cleared and refilled in place, never
        /// replaced.
        /// </summary>
        readonly List<Payment> payments = new();
        PaymentsDataAdapter adapter = null!;

        protected override void OnCreate(Bundle? bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.payments);

            dbSession = ServiceLocator.Current.GetInstance<IDbSession>();

            adapter = new PaymentsDataAdapter(this, payments);
            FindViewById<ListView>(Resource.Id.listPayments)!.Adapter = adapter;

            LoadPayments();

            // Instance is set only after the first load, so any caller that reaches the activity
            // through it finds the adapter ready.
            Instance = this;
        }

        protected override void OnDestroy()
        {
            Instance = null;

            base.OnDestroy();
        }

        public void UpdateData()
        {
            RunOnUiThread(LoadPayments);
        }

        void LoadPayments()
        {
            payments.Clear();

            using (IDataConnection connection = dbSession.CreateConnection())
            {
                payments.AddRange(connection.Table<Payment>().OrderByDescending(x => x.PayTimestamp).ToList());
            }

            adapter.NotifyDataSetChanged();
        }
    }
}

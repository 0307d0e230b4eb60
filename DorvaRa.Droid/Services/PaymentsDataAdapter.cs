/*
 * Feeds a ListView with one row per Payment from the list given at construction, which is held by
 * reference and read by position rather than copied. GetView fills a row layout with the payment's
 * fields as text and colours its three status cells from the PayStatus flags. Each status method
 * isolates one group of bits with a mask and maps the masked value to a PayStatusColor value.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using DorvaRa.Core.Helpers;
using DorvaRa.Core.PersistenceModel;

namespace DorvaRa.Droid.Services
{
    public class PaymentsDataAdapter : BaseAdapter
    {
        readonly Context context;
        readonly IList<Payment> payments;

        public PaymentsDataAdapter(Context context, IList<Payment> payments)
        {
            this.context = context;
            this.payments = payments;
        }

        /// <summary>
        /// Count reads the list each time, so the ListView sees additions or removals once
        /// NotifyDataSetChanged is called.
        /// </summary>
        public override int Count => payments.Count;

        /// <summary>
        /// Items carry no Java object and every id is 0; rows are built only from the list by
        /// position.
        /// </summary>
        public override Java.Lang.Object GetItem(int position) => null;

        public override long GetItemId(int position) => 0;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A recycled row is reused as is; otherwise listview_row is inflated with attachToRoot
            // false, because the ListView adds the row itself.
            var item = (convertView ?? LayoutInflater.From(context).Inflate(Resource.Layout.listview_row, parent, false)) as LinearLayout;
            var value = payments[position];

            // Every field and colour is set again on each call, because a recycled row still holds
            // the previous payment's values.
            item.FindViewById<TextView>(Resource.Id.payId).Text = $"{value.PayId}";
            item.FindViewById<TextView>(Resource.Id.payType).Text = $"{value.PayType}";
            item.FindViewById<TextView>(Resource.Id.payTime).Text = $"{PaymentHelper.NormalizePayTimestamp(value.PayTimestamp)}";
            item.FindViewById<TextView>(Resource.Id.receiptNumber).Text = $"{value.PayNumber}";
            item.FindViewById<TextView>(Resource.Id.paySum).Text = $"{value.PaySum}";
            var statusCTTtextView = item.FindViewById<TextView>(Resource.Id.statusCTT);
            statusCTTtextView.Text = $"{value.PayStatusCTT}";
            // The status cells get the same colour for text and background, so the number is
            // hidden and each cell reads as a coloured block.
            PaymentStatusCTT_CellFormatting(value.PayStatus, statusCTTtextView);
            var statusPStextView = item.FindViewById<TextView>(Resource.Id.statusPS);
            statusPStextView.Text = $"{value.PayStatusPSC}";
            PaymentStatusPSC_CellFormatting(value.PayStatus, statusPStextView);
            var statusExtApptextView = item.FindViewById<TextView>(Resource.Id.statusExtApp);
            statusExtApptextView.Text = $"{value.PayStatusExtApp}";
            PaymentStatusExtApp_CellFormatting(value.PayStatus, statusExtApptextView);

            return item;
        }

        /// <summary>
        /// Masks out the CTT digit of PayStatus and maps each state to a colour; unknown values fall
        /// back to PayStat_Undef.
        /// </summary>
        private void PaymentStatusCTT_CellFormatting(PayStatus payStatus, TextView textView)
        {
            Color color;
            // Only the CTT bits take part, so PSC or external-app bits set in the same value
            // cannot change which case matches.
            switch (payStatus & PayStatus.ptsCTTMask)
            {
                case PayStatus.ptsCTTConfirmed: color = new Color(PayStatusColor.PayStat_Ok); break;
                case PayStatus.ptsCTTPostponed: color = new Color(PayStatusColor.PayStat_Postponed); break;
                case PayStatus.ptsCTTPostCnfrmStrt: color = new Color(PayStatusColor.PayStat_PostCnfrmStrt); break;
                case PayStatus.ptsCTTPostCnfrmFin: color = new Color(PayStatusColor.PayStat_PostCnfrmFin); break;
                case PayStatus.ptsCTTBlackListResOk: color = new Color(PayStatusColor.PayStat_BlackListResOk); break;
                case PayStatus.ptsCTTBlackListResErr: color = new Color(PayStatusColor.PayStat_BlackListResErr); break;
                default: color = new Color(PayStatusColor.PayStat_Undef); break;
            }

            textView.SetBackgroundColor(color);
            textView.SetTextColor(color);
        }

        /// <summary>
        /// Same scheme as the CTT column but on the PSC digit.
        /// </summary>
        private void PaymentStatusPSC_CellFormatting(PayStatus payStatus, TextView textView)
        {
            Color color;
            // Masking with the PSC bits ignores the CTT and external-app bits; any masked value
            // not listed shows the undefined colour.
            switch (payStatus & PayStatus.ptsPSCMask)
            {
                case PayStatus.ptsPSCConfirmed: color = new Color(PayStatusColor.PayStat_Ok); break;
                case PayStatus.ptsPSCPostponed: color = new Color(PayStatusColor.PayStat_Postponed); break;
                case PayStatus.ptsPSCPostCnfrmStrt: color = new Color(PayStatusColor.PayStat_PostCnfrmStrt); break;
                case PayStatus.ptsPSCPostCnfrmFin: color = new Color(PayStatusColor.PayStat_PostCnfrmFin); break;
                case PayStatus.ptsPSCBlackListResOk: color = new Color(PayStatusColor.PayStat_BlackListResOk); break;
                case PayStatus.ptsPSCBlackListResErr: color = new Color(PayStatusColor.PayStat_BlackListResErr); break;
                default: color = new Color(PayStatusColor.PayStat_Undef); break;
            }

            textView.SetBackgroundColor(color);
            textView.SetTextColor(color);
        }

        /// <summary>
        /// Colours the external-app column: only ptsPayFromDorvaraClient under ptsPayFromExtAppMask
        /// gets its own colour, and every other masked value shows PayStat_ExtAppNone.
        /// </summary>
        private void PaymentStatusExtApp_CellFormatting(PayStatus payStatus, TextView textView)
        {
            Color color;
            switch (payStatus & PayStatus.ptsPayFromExtAppMask)
            {
                case PayStatus.ptsPayFromDorvaraClient: color = new Color(PayStatusColor.PayStat_ExtAppDorvaRaClient); break;
                default: color = new Color(PayStatusColor.PayStat_ExtAppNone); break;
            }

            textView.SetBackgroundColor(color);
            textView.SetTextColor(color);
        }

    }
}

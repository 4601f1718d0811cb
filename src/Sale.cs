/*
 * Defines the sale document and its wrappers: Sale extends Message with header and footer text,
 * item lines, payments, discount and total sums, a refund flag and a number, and SaleData pairs it
 * with comments nested as top, doc and info blocks, each with before and after text; RefundData.cs
 * carries a Sale under money_back, and Totals holds sums as strings.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.TitanPosPlugin
{
	public class Sale : Message
	{
		public string Header { get; set; }
        public List<Item> Lines { get; set; }
        public List<Payment> Payments { get; set; }

        public decimal DiscountSum { get; set; }

        public string Footer { get; set; }

        public bool Refund { get; set; }
        /// <summary>
        /// Nullable, so it is written as null when not set.
        /// </summary>
        public decimal? UnpThirdParty { get; set; }
        public decimal TotalSum { get; set;  }

        public string Number { get; set; }
    }
	public class Totals
	{
		public string cash { get; set; }
		public string cashless { get; set; }
		public string sum { get; set; }
		public string other { get; set; }
	}
	public class SaleData
	{
		public Sale sale { get; set; }

		public SaleComments comments { get; set; }
	}
	public class SaleComments //Комментарий к документу
	{
		public HeaderComments header { get; set; }
	}

	public class HeaderComments
 	{
		public BlockComments top { get; set; }

		public BlockComments doc { get; set; }

		public BlockComments info { get; set; }
	}

    public class BlockComments
    {
        public string before { get; set; }

        public string after { get; set; } 
   }
}

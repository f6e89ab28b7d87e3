/*
 * Counts updates, inserts and deletes for one table on a date; Transactions sums them on each
 * read, so 2, 3 and 1 give 6.
 */
using System;

namespace Velvobex.Portable.Models
{
	public class TransactionData
	{
		public string TableName { get; set; }
		public DateTime Date { get; set; }
		public int Transactions { get { return Updates + Inserts + Deletes; } }
		public int Updates { get; set; }
		public int Inserts { get; set; }
		public int Deletes { get; set; }
	}
}

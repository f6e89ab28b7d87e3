/*
 * Exposes one invoice row as typed properties that read and write the base Entity's string-keyed
 * indexer, casting each stored object to the property's type on read. Both constructors funnel
 * into the table-name constructor, which sets two base flags after the base constructor has run.
 * Two boolean properties accept either a stored bool or a stored int.
 */
using Velvobex.Portable.Database;
using System;

namespace Velvobex.Portable.Models.Billing
{
	public class Invoice : Entity
    {
		/// <summary>
		/// Uses the table name "Invoice"; the string overload lets the same property mapping be
		/// used with another table name.
		/// </summary>
		public Invoice(): this("Invoice") {
		} 

        public Invoice(string tableName)
            : base(tableName) {

		// These flags are set on every instance whichever constructor is called, because the
		// parameterless constructor chains here.
		base.UseScriptEngine = false;
		base.DisableEvents = true;

        }
		/// <summary>
		/// Non-nullable properties unbox directly. A null stored value throws
		/// NullReferenceException, and a value of another boxed type, such as an int read as
		/// TotalValue, throws InvalidCastException.
		/// </summary>
		public System.Guid Id {
			get { return (System.Guid)this["Id"]; }
			set { this["Id"] = value; } 
		}
		
		public string Reference {
			get { return (string)this["Reference"]; }
			set { this["Reference"] = value; } 
		}
		
		public System.DateTime DatedOn {
			get { return (System.DateTime)this["DatedOn"]; }
			set { this["DatedOn"] = value; } 
		}
		
		public System.DateTime DueOn {
			get { return (System.DateTime)this["DueOn"]; }
			set { this["DueOn"] = value; } 
		}
		
		public decimal TotalValue {
			get { return (decimal)this["TotalValue"]; }
			set { this["TotalValue"] = value; } 
		}
		
		public string Status {
			get { return (string)this["Status"]; }
			set { this["Status"] = value; } 
		}
		
		public string Comments {
			get { return (string)this["Comments"]; }
			set { this["Comments"] = value; } 
		}
		
		public string PaymentReference {
			get { return (string)this["PaymentReference"]; }
			set { this["PaymentReference"] = value; } 
		}
		
		public string RefundReference {
			get { return (string)this["RefundReference"]; }
			set { this["RefundReference"] = value; } 
		}
		
		public System.DateTime PaidOn {
			get { return (System.DateTime)this["PaidOn"]; }
			set { this["PaidOn"] = value; } 
		}
		
		/// <summary>
		/// The property name and the key differ: reads and writes go to "__CustomerId".
		/// </summary>
		public System.Guid CustomerId {
			get { return (System.Guid)this["__CustomerId"]; }
			set { this["__CustomerId"] = value; } 
		}
		
		public string Currency {
			get { return (string)this["Currency"]; }
			set { this["Currency"] = value; } 
		}
		
		/// <summary>
		/// Nullable casts return null for a null stored value instead of throwing.
		/// </summary>
		public System.DateTime? StartedOn {
			get { return (System.DateTime?)this["StartedOn"]; }
			set { this["StartedOn"] = value; } 
		}
		
		public System.DateTime? EndedOn {
			get { return (System.DateTime?)this["EndedOn"]; }
			set { this["EndedOn"] = value; } 
		}
		
		public decimal? ExchangeRate {
			get { return (decimal?)this["ExchangeRate"]; }
			set { this["ExchangeRate"] = value; } 
		}
		
		public string ContactName {
			get { return (string)this["ContactName"]; }
			set { this["ContactName"] = value; } 
		}
		
		public decimal? SalesTaxValue {
			get { return (decimal?)this["SalesTaxValue"]; }
			set { this["SalesTaxValue"] = value; } 
		}
		
		public decimal? DiscountPercent {
			get { return (decimal?)this["DiscountPercent"]; }
			set { this["DiscountPercent"] = value; } 
		}
		
		public decimal? NetValue {
			get { return (decimal?)this["NetValue"]; }
			set { this["NetValue"] = value; } 
		}
		
		public decimal? DueValue {
			get { return (decimal?)this["DueValue"]; }
			set { this["DueValue"] = value; } 
		}
		
		public string PaymentPlatform {
			get { return (string)this["PaymentPlatform"]; }
			set { this["PaymentPlatform"] = value; } 
		}
		
		public decimal? FailedChargeAttempts {
			get { return (decimal?)this["FailedChargeAttempts"]; }
			set { this["FailedChargeAttempts"] = value; } 
		}
		
		public bool? HasRestriction {
			// A stored bool is returned as is. Any other value is cast to int?, giving null for
			// null, true above 0, and false for 0 or below, so 1 gives true and -1 gives false. A
			// boxed long or other non-int type throws InvalidCastException. The setter stores the
			// bool? itself, so values written through it are read back via the bool branch.
			get { object raw = this["HasRestriction"]; if (raw is bool) return (bool)raw; int? result = (int?)raw; if (result == null) return null; return result > 0;}
			set { this["HasRestriction"] = value; } 
		}
		
		public bool? CustomerDisabled {
			// Uses the same bool-or-int reading as HasRestriction.
			get { object raw = this["CustomerDisabled"]; if (raw is bool) return (bool)raw; int? result = (int?)raw; if (result == null) return null; return result > 0;}
			set { this["CustomerDisabled"] = value; } 
		}
		
	}
}

/*
 * Maps one invoice line onto the Entity indexer the same way Invoice does, with the same two base
 * flags set in the constructor and direct casts on read.
 */
using Velvobex.Portable.Database;
using System;

namespace Velvobex.Portable.Models.Billing
{
	public class InvoiceItem : Entity
    {
		public InvoiceItem(): this("InvoiceItem") {
		} 

        public InvoiceItem(string tableName)
            : base(tableName) {

		base.UseScriptEngine = false;
		base.DisableEvents = true;

        }
		public System.Guid Id {
			get { return (System.Guid)this["Id"]; }
			set { this["Id"] = value; } 
		}
		
		/// <summary>
		/// Stored under the "__CustomerId" key, not "CustomerId".
		/// </summary>
		public System.Guid CustomerId {
			get { return (System.Guid)this["__CustomerId"]; }
			set { this["__CustomerId"] = value; } 
		}
		
		/// <summary>
		/// Position is the only nullable value property here. Reading Quantity, Price, SalesTaxRate
		/// or the Guids throws when the stored value is null.
		/// </summary>
		public int? Position {
			get { return (int?)this["Position"]; }
			set { this["Position"] = value; } 
		}
		
		public string ItemType {
			get { return (string)this["ItemType"]; }
			set { this["ItemType"] = value; } 
		}
		
		public decimal Quantity {
			get { return (decimal)this["Quantity"]; }
			set { this["Quantity"] = value; } 
		}
		
		public decimal Price {
			get { return (decimal)this["Price"]; }
			set { this["Price"] = value; } 
		}
		
		public string Description {
			get { return (string)this["Description"]; }
			set { this["Description"] = value; } 
		}
		
		public decimal SalesTaxRate {
			get { return (decimal)this["SalesTaxRate"]; }
			set { this["SalesTaxRate"] = value; } 
		}
		
		public System.Guid InvoiceId {
			get { return (System.Guid)this["InvoiceId"]; }
			set { this["InvoiceId"] = value; } 
		}
		
	}
}

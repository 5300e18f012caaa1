using CTS.Common;

namespace CydeRex.Hq.WebServices.Schema
{
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/Contract.xsd")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace = "http://tempuri.org/Contract.xsd", IsNullable = false)]
	public class BakeryItemSales
	{
		private string upcField;
		private int dateKeyField;
		private string dayOfWeekField;
		private decimal thisYearSalesQuantityField;
		private decimal lastYearSalesQuantityField;
		private decimal fourWeekAvergageSalesQtyField;

		/// <remarks/>
		public string Upc
		{
			get
			{
				return this.upcField;
			}
			set
			{
				this.upcField = value;
			}
		}

		/// <remarks/>
		public int DateKey
		{
			get
			{
				return this.dateKeyField;
			}
			set
			{
				this.dateKeyField = value;
			}
		}

		/// <remarks/>
		public string DayOfWeek
		{
			get
			{
				return this.dayOfWeekField;
			}
			set
			{
				this.dayOfWeekField = value;
			}
		}

		/// <remarks/>
		public decimal ThisYearSalesQuantity
		{
			get
			{
				return this.thisYearSalesQuantityField;
			}
			set
			{
				this.thisYearSalesQuantityField = value;
			}
		}

		/// <remarks/>
		public decimal LastYearSalesQuantity
		{
			get
			{
				return this.lastYearSalesQuantityField;
			}
			set
			{
				this.lastYearSalesQuantityField = value;
			}
		}

		/// <remarks/>
		public decimal FourWeekAvergageSalesQty
		{
			get
			{
				return this.fourWeekAvergageSalesQtyField;
			}
			set
			{
				this.fourWeekAvergageSalesQtyField = value;
			}
		}
	}
}

// LLBLGen Pro style generated code: entity of table maint_queue.
using System;
using CydeRex.Shared.Dal.HelperClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace CydeRex.Shared.Dal.EntityClasses
{
	[Serializable]
	public partial class MaintQueueEntity : EntityBase2
	{
		/// <summary>
		/// Passes the table name and a fresh field array from MaintQueueFields.All. The adapter
		/// selects the columns in that array's order and reads the result back by position in the
		/// same order.
		/// </summary>
		public MaintQueueEntity() : base("maint_queue", MaintQueueFields.All)
		{
		}

		/// <summary>
		/// Sets only the key, which is what FetchEntity needs for its row_id filter. The entity
		/// stays IsNew, so saving it without a fetch would INSERT and leave row_id out as an
		/// identity column.
		/// </summary>
		public MaintQueueEntity(System.Int32 rowId) : this()
		{
			SetValue(MaintQueueFields.RowId, rowId);
		}

		/// <summary>
		/// There is no setter. The value comes from the constructor, a fetch, or the identity read
		/// back after an insert. Before that, GetValue gives null and the cast to Int32 throws;
		/// Filesize and ReceiveTime behave the same way.
		/// </summary>
		public virtual System.Int32 RowId
		{
			get { return (System.Int32)GetValue(MaintQueueFields.RowId); }
		}

		public virtual System.String ProfileName
		{
			get { return (System.String)GetValue(MaintQueueFields.ProfileName); }
			set { SetValue(MaintQueueFields.ProfileName, value); }
		}

		public virtual System.String ActionType
		{
			get { return (System.String)GetValue(MaintQueueFields.ActionType); }
			set { SetValue(MaintQueueFields.ActionType, value); }
		}

		public virtual System.String Filename
		{
			get { return (System.String)GetValue(MaintQueueFields.Filename); }
			set { SetValue(MaintQueueFields.Filename, value); }
		}

		public virtual System.Int32 Filesize
		{
			get { return (System.Int32)GetValue(MaintQueueFields.Filesize); }
			set { SetValue(MaintQueueFields.Filesize, value); }
		}

		public virtual System.DateTime ReceiveTime
		{
			get { return (System.DateTime)GetValue(MaintQueueFields.ReceiveTime); }
			set { SetValue(MaintQueueFields.ReceiveTime, value); }
		}

		public virtual Nullable<System.DateTime> ProcessStartTime
		{
			get { return (Nullable<System.DateTime>)GetValue(MaintQueueFields.ProcessStartTime); }
			set { SetValue(MaintQueueFields.ProcessStartTime, value); }
		}

		public virtual Nullable<System.DateTime> ProcessStopTime
		{
			get { return (Nullable<System.DateTime>)GetValue(MaintQueueFields.ProcessStopTime); }
			set { SetValue(MaintQueueFields.ProcessStopTime, value); }
		}

		public virtual Nullable<System.Boolean> Successful
		{
			get { return (Nullable<System.Boolean>)GetValue(MaintQueueFields.Successful); }
			set { SetValue(MaintQueueFields.Successful, value); }
		}
	}
}

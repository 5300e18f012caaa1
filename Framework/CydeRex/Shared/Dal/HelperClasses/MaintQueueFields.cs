// LLBLGen Pro style generated code: the fields of maint_queue and the typed entity collection.
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace CydeRex.Shared.Dal.HelperClasses
{
	public partial class MaintQueueFields
	{
		/// <summary>
		/// RowId is both primary key and identity. SaveEntity leaves it out of the INSERT and SET
		/// lists and fills it from SCOPE_IDENTITY after an insert. PrimaryKeyFilter puts it in the
		/// WHERE clause of FetchEntity and of updates.
		/// </summary>
		public static readonly EntityField2 RowId = new EntityField2("RowId", "row_id", true, true);
		public static readonly EntityField2 ProfileName = new EntityField2("ProfileName", "profile_name");
		public static readonly EntityField2 ActionType = new EntityField2("ActionType", "action_type");
		public static readonly EntityField2 Filename = new EntityField2("Filename", "filename");
		public static readonly EntityField2 Filesize = new EntityField2("Filesize", "filesize");
		public static readonly EntityField2 ReceiveTime = new EntityField2("ReceiveTime", "receive_time");
		public static readonly EntityField2 ProcessStartTime = new EntityField2("ProcessStartTime", "process_start_time");
		public static readonly EntityField2 ProcessStopTime = new EntityField2("ProcessStopTime", "process_stop_time");
		public static readonly EntityField2 Successful = new EntityField2("Successful", "successful");

		/// <summary>
		/// Builds a new array on each read. Its order is both the SELECT column order and the index
		/// by which Read assigns result columns, so the two always stay in step.
		/// </summary>
		internal static EntityField2[] All => new[] { RowId, ProfileName, ActionType, Filename, Filesize, ReceiveTime, ProcessStartTime, ProcessStopTime, Successful };
	}

	public partial class EntityCollection<TEntity> : EntityCollectionBase2<TEntity> where TEntity : EntityBase2, new()
	{
	}
}

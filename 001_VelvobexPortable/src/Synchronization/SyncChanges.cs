namespace Velvobex.Portable.Synchronization
{
	/// <summary>
	/// contains changes in a table such as changes by update, insert, delete operation
	/// 更新/追加/削除処理などのテーブルへの変更を保持
	/// </summary>
	public class SyncChanges
	{
		/// <summary>
		/// changes
		/// </summary>
		public int Changes { get; set; }

		/// <summary>
		/// number of updated records
		/// アップデートされたレコード数
		/// </summary>
		public int Updated { get; set; }

		/// <summary>
		/// number of inserted records
		/// 追加されたレコード数
		/// </summary>
		public int Inserted { get; set; }

		/// <summary>
		/// number of deleted records
		/// 削除されたレコード数
		/// </summary>
		public int Deleted { get; set; }

		/// <summary>
		/// Total operations
		/// </summary>
		public int TotalOperations => Updated + Inserted + Deleted;
	}
}

using System;

namespace Velvobex.Portable.Synchronization
{
	/// <summary>
	/// contains information about current sychronization's other device
	/// 現状の同期での同期相手の端末の情報
	/// </summary>
	public class SyncInfo
	{
		/// <summary>
		/// contains batch id
		/// バッチのId
		/// </summary>
		public Guid BatchId { get; set; }

		/// <summary>
		/// number of batches
		/// バッチの数
		/// </summary>
		public int NumberOfBatches { get; set; }

		/// <summary>
		/// contains device identifier
		/// 端末のID
		/// </summary>
		public Guid DeviceIdentifier { get; set; }

		/// <summary>
		/// contains user identifier
		/// ユーザのID
		/// </summary>
		public Guid? UserId { get; set; }


		/// <summary>
		/// contains device type
		/// 端末のタイプ
		/// </summary>
		public SyncDeviceType DeviceType { get; set; }

		/// <summary>
		/// contains device name
		/// 端末の名前
		/// </summary>
		public string DeviceName { get; set; }

		/// <summary>
		/// contains device version
		/// 端末のバージョン
		/// </summary>
		public string DeviceVersion { get; set; }

		/// <summary>
		/// contains table name
		/// テーブル名
		/// </summary>
		public string TableName { get; set; }

		/// <summary>
		/// contains device flags
		/// 端末のフラグ
		/// </summary>
		public DeviceFlags DeviceFlags { get; set; }
	}
}

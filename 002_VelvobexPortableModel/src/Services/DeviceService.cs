/*
 * Builds, caches and stores the DeviceInfo record for this install, and runs a diagnostic query
 * over the device database. GetDeviceInfo reads the stored "DefaultDevice" value, and when none
 * exists it creates one through the hardware service and saves it. It then stamps the assembly
 * file version and title, and swaps in the matching velvobex_Device row when one exists.
 * Initialize relies on GetDeviceInfo and pushes the record's Configuration pairs into settings.
 * RehashDeviceId and Reset drop the in-memory copy, so the next GetDeviceInfo rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Newtonsoft.Json;

namespace Velvobex.Portable.Model.Services
{
	public class DeviceService : SerializingService, IDeviceService
	{
		private readonly ISettingRepository _settingRepository;
		private readonly IDatabaseFactory _databaseFactory;
		private readonly IDeviceRepository _deviceRepository;
		private readonly IHardwareService _hardwareService;
		/// <summary>
		/// Set only when a velvobex_Device row matched; otherwise every GetDeviceInfo call rebuilds
		/// the result from storage.
		/// </summary>
		private DeviceInfo _cachedDeviceInfo;
		/// <summary>
		/// Passed to the hardware service only when no stored device record exists and a new one
		/// has to be created.
		/// </summary>
		private string _deviceIdHash;

		public DeviceService(
			IDatabaseFactory databaseFactory,
			IHardwareService hardwareService,
			IDeviceRepository deviceRepository,
			ISettingRepository settingRepository)
			: base(databaseFactory)
		{
			this._settingRepository = settingRepository;
			this._databaseFactory = databaseFactory;
			this._deviceRepository = deviceRepository;
			this._hardwareService = hardwareService;
		}

		protected override string TableName
		{
			get
			{
				return "velvobex_DeviceInfo";
			}
		}

		protected override string ColumnName
		{
			get
			{
				return "DeviceInfo";
			}
		}

		public void Initialize()
		{
			DeviceInfo deviceInfo = this.GetDeviceInfo();
			if (deviceInfo == null || string.IsNullOrWhiteSpace(deviceInfo.Configuration))
				return;
			// Configuration is a semicolon list of key=value pairs: "log=Debug" sets setting "log"
			// to "Debug", while an entry like "a=b=c" splits into three parts and is skipped.
			foreach (string entry in deviceInfo.Configuration.Split(';'))
			{
				string[] keyValue = entry.Split('=');
				if (keyValue.Length == 2 && !string.IsNullOrWhiteSpace(keyValue[0]))
					this._settingRepository.SetSetting(keyValue[0], keyValue[1]);
			}

			// Reached only when Configuration was non-blank, after every valid pair has been
			// written.
			Bootstrapper.Container.Resolve<ILoggingService>().Reset();
		}

		public DeviceInfo GetDeviceInfo()
		{
			if (this._cachedDeviceInfo != null)
				return this._cachedDeviceInfo;
			DeviceInfo deviceInfo = this.GetValue<DeviceInfo>(null, "DefaultDevice");
			if (deviceInfo == null)
			{
				deviceInfo = this._hardwareService.GetNewDeviceInfo(this.AppTitle(), this._deviceIdHash);
				this.SetValue<DeviceInfo>("DefaultDevice", deviceInfo);
			}

			object[] customAttributes = this.GetType().Assembly.GetCustomAttributes(
				typeof(AssemblyFileVersionAttribute), true);
			deviceInfo.Version = customAttributes.Length == 0
				? new Version(1, 0, 0, 0).ToString()
				: ((AssemblyFileVersionAttribute) customAttributes.First<object>()).Version;
			using (var entityConnection = this._databaseFactory.GetConnection())
			{
				if (entityConnection.TableExists("velvobex_Device"))
				{
					Guid customerId;
					// A missing or malformed CustomerId setting becomes Guid.Empty for the lookup.
					if (!Guid.TryParse(this._settingRepository.GetSetting("CustomerId"), out customerId))
						customerId = Guid.Empty;
					var deviceByIdentifier =
						this._deviceRepository.GetDeviceByIdentifier(customerId, deviceInfo.Identifier);
					if (deviceByIdentifier != null)
					{
						// The table row replaces the stored record, so the version is stamped
						// again on it; only this path fills the cache.
						deviceInfo = deviceByIdentifier;
						deviceInfo.Version = customAttributes.Length == 0
							? new Version(1, 0, 0, 0).ToString()
							: ((AssemblyFileVersionAttribute) customAttributes.First<object>()).Version;
						deviceInfo.TrackDevice = deviceByIdentifier.TrackDevice;
						this._cachedDeviceInfo = deviceInfo;
					}
				}
			}

			// The cached object returned early already carries this title, because it is the same
			// instance that was set here before caching.
			deviceInfo.AppTitle = this.AppTitle();
			return deviceInfo;
		}

		private string AppTitle()
		{
			object[] customAttributes = this.GetType().Assembly.GetCustomAttributes(
				typeof(AssemblyTitleAttribute), true);
			if (customAttributes.Length != 0)
				return ((AssemblyTitleAttribute) customAttributes[0]).Title;
			// Fallback title when the assembly has no AssemblyTitleAttribute.
			return "Velvobex";
		}

		public override void Reset()
		{
			base.Reset();
			this._cachedDeviceInfo = null;
		}

		public void RehashDeviceId(string hash)
		{
			// Reset comes first so the cached record is dropped; the new hash only matters if no
			// stored record exists.
			this.Reset();
			this._deviceIdHash = hash;
		}

		/// <summary>
		/// Overwrites the stored record but leaves any in-memory cached copy in place.
		/// </summary>
		public void SetDeviceInfo(DeviceInfo info)
		{
			this.SetValue<DeviceInfo>("DefaultDevice", info);
		}

		/// <summary>
		/// Runs the raw query text as an entity fetch and returns JSON shaped as {rows, columns}.
		/// The columns come from the first row's property names, each with name and label equal to
		/// the key. An empty result gives both lists empty.
		/// </summary>
		public string QueryDeviceDatabase(IEntityConnection connection, string query)
		{
			var entities = connection.ExecuteEntities<EntityStub>(new DBCommand(query,
				CommandType.GetEntities, new object[0])).ToArray<EntityStub>();
			var columns = new List<object>();
			if ((entities.Any<EntityStub>() ? entities.First<EntityStub>() : null) != null)
			{
				foreach (var key in entities.First<EntityStub>().GetProperties().ToArray<string>())
				{
					var width = 100;
					foreach (var entityStub in entities)
					{
						var cellValue = entityStub[key];
						if (cellValue != null)
						{
							if (cellValue.ToString().Length*10 > width)
								width = cellValue.ToString().Length*10;
							// Binary holders are loaded through the same connection before the
							// size check.
							if (cellValue is EntityBinaryHolder)
								cellValue = ((EntityBinaryHolder) cellValue).GetBinary(connection);
							// Byte arrays over 128 bytes are written back into the row as an
							// inline base64 JPEG img tag; shorter ones stay as they were.
							if (cellValue is byte[] && ((byte[]) cellValue).Length > 128)
								entityStub[key] = "<img src=\"data:image/jpeg;base64, " +
								                              Convert.ToBase64String((byte[]) cellValue) + " \" />";
						}
					}

					columns.Add(new
					{
						name = key,
						label = key
					});
				}
			}

			var value = new
			{
				rows = entities,
				columns = columns
			};
			var serializerSettings = new JsonSerializerSettings();
			// The Jint.Native converters handle ExpandoObject, EntityStub and ClrObject values
			// inside the rows.
			serializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Serialize;
			serializerSettings.Converters.Add(new Jint.Native.ExpandoObjectConverter());
			serializerSettings.Converters.Add(new Jint.Native.EntityStubConverter());
			serializerSettings.Converters.Add(new Jint.Native.ClrObjectConverter());
			return JsonConvert.SerializeObject(value, serializerSettings);
		}
	}
}

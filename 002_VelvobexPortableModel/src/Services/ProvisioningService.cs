/*
 * Turns a provisioning reference into a dictionary of settings and then applies it to the device.
 * Provision fetches key=value text in one of two ways: from the central provisioning host, or, for
 * prefixed references, from a customer host found through that central host. ProvisionDevice takes
 * that dictionary and writes its entries into settings. It also stores a ProvisioningInfo record
 * that IsProvisioned and GetProvisioningInfo read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Velvobex.Portable.Database;
using Velvobex.Portable.Helpers;
using Velvobex.Portable.Interfaces;
using Velvobex.Portable.Models;
using Velvobex.Portable.Net;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.Model.Services
{
	public class ProvisioningService : SerializingService, IProvisioningService, IResettable
	{
		private readonly ITransport _transport;
		private readonly ISettingRepository _settingRepository;
		private readonly IDeviceService _deviceService;

		public ProvisioningService(
			ITransport transport,
			IDatabaseFactory databaseFactory,
			ISettingRepository settingRepository,
			IDeviceService deviceService) : base(databaseFactory)
		{
			_settingRepository = settingRepository;
			_deviceService = deviceService;
			_transport = transport;
		}

		/// <summary>
		/// Example: "ABC-123" has prefix "ABC", so the customer host is first fetched with
		/// reference "ABC-Customers". Then this device's name, identifier, version and client type
		/// are posted to that host with "ABC-123". A reference with no hyphen is sent as a plain
		/// GET to the provisioning host. Each request carries the current tick count.
		/// </summary>
		public async Task<Dictionary<string, string>> Provision(string reference, string customerHost = null, bool insecure = false)
		{
			string provisionUrl = "{0}/api/Sync/Provision?reference={1}&timestamp={2}";
			// With insecure false the scheme is https.
			var provisionHost = EnvironmentUrlHelper.ServerUrl ?? "http" + (insecure ? "" : "s") + "://provision.example";
			var prefix = ExtractCustomerPrefix(reference);
			var provisionInfo = new Dictionary<string, string>();
			string response;

			if (prefix == null)
			{
				response = await this._transport.Get<string>(
					string.Format(provisionUrl, provisionHost, reference, DateTime.Now.Ticks));
			}
			else
			{
				if (customerHost == null)
				{
					customerHost = await this._transport.Get<string>(
						string.Format(
						provisionUrl,
						provisionHost,
						(prefix + "-Customers"),
						DateTime.Now.Ticks));
					// A customer host looked up through the ServerUrl setting is reached with that setting's scheme.
					if (EnvironmentUrlHelper.ServerUrl != null) insecure = EnvironmentUrlHelper.ServerUrl.StartsWith("http:");
				}

				var deviceInfo = _deviceService.GetDeviceInfo();
				var baseDeviceInfo = new BaseDeviceInfo
				{
					Name = deviceInfo.Name,
					Identifier = deviceInfo.Identifier,
					Version = deviceInfo.Version,
					ClientType = deviceInfo.ClientType
				};

				response = await this._transport.Post<BaseDeviceInfo, string>(
					string.Format(
						provisionUrl,
						"http" + (insecure ? "" : "s") + "://" + customerHost,
						reference,
						DateTime.Now.Ticks),
					baseDeviceInfo);

				if (string.IsNullOrEmpty(response))
				{
					// An empty reply from the customer host ends provisioning with null instead of
					// a dictionary.
					return null;
				}

				var url = "http" + (insecure ? "" : "s") + "://" + customerHost + "/api";
				provisionInfo.Add("Url", url);
			}

			foreach (var keyValue in response.Split(';'))
			{
				var keyValuePair = keyValue.Split('=');
				// "Url" from the response is dropped so it cannot clash with the one added above;
				// any other repeated key makes Dictionary.Add throw.
				if (keyValuePair.Length == 2 && !string.IsNullOrWhiteSpace(keyValuePair[0]) && keyValuePair[0] != "Url")
				{
					provisionInfo.Add(keyValuePair[0], keyValuePair[1]);
				}
			}

			return provisionInfo;
		}

		private static string ExtractCustomerPrefix(string reference)
		{
			var parts = reference.Split('-');

			// Zero to two hyphens are accepted, so "a-b-c" gives prefix "a" while "a-b-c-d"
			// throws.
			if (parts.Length > 3)
			{
				throw new ArgumentException("Invalid provision key format", "reference");
			}

			return parts.Length == 1 ? null : parts[0];
		}

		protected override string TableName
		{
			get
			{
				return "velvobex_ProvisioningInfo";
			}
		}

		protected override string ColumnName
		{
			get
			{
				return "ProvisioningInfo";
			}
		}

		public bool IsProvisioned()
		{
			return GetValue<ProvisioningInfo>(null, "DefaultProvisioningInfo") != null;
		}

		public ProvisioningInfo GetProvisioningInfo()
		{
			return GetValue<ProvisioningInfo>(null, "DefaultProvisioningInfo");
		}

		public void ProvisionDevice(Dictionary<string, string> provisionInfo)
		{
			// Requires a "Url" entry; the indexer throws KeyNotFoundException if it is missing.
			var provisioningInfo = new ProvisioningInfo
			{
				Url = provisionInfo["Url"]
			};
			Uri uri;
			if (Uri.TryCreate(provisioningInfo.Url, UriKind.Absolute, out uri))
				provisioningInfo.Reference = uri.Host;
			foreach (var key in provisionInfo.Keys.Where(k => k != "Url"))
				_settingRepository.SetSetting(key, provisionInfo[key]);

			SetValue("DefaultProvisioningInfo", provisioningInfo);
			// The log level is set to "Error" after the provided entries, so a "log" entry from
			// the response is overwritten.
			_settingRepository.SetSetting("log", "Error");
			// CustomerId is defaulted to the empty Guid only when no setting exists, which keeps
			// any value written from the response.
			if (_settingRepository.GetSetting("CustomerId", null) == null)
				_settingRepository.SetSetting("CustomerId", Guid.Empty.ToString());
		}
	}
}

/*
 * Holds a dynamic bag of named values that scripts and CLR code share, and raises change
 * notifications to JavaScript handlers, CLR callbacks and INotifyPropertyChanged listeners when a
 * value changes through the indexer. Instances can be built from a Jint object, an ExpandoObject
 * tree or JSON text, and are written back to JSON with the same converter settings. Notifications
 * go through the registered dispatcher service when one exists, so handlers may run after the
 * setter returns. Static helpers parse ampersand-delimited survey question configuration, where
 * keys prefixed for the current device type override unprefixed ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Text;
using Autofac;
using Jint.Native;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI;
using Newtonsoft.Json;


namespace Velvobex.Portable
{
	public class ClrObject : INotifyPropertyChanged, IDynamicProperty, IDisposable
	{
        /// <summary>
        /// Resolved lazily from the snippet repository the first time a stored function is called
        /// or a change is raised, then reused; Dispose clears it.
        /// </summary>
        private IScriptEngine _scriptEngine;
		private Dictionary<string, object> _values=new Dictionary<string, object>();
		/// <summary>
		/// Both handler maps are created on first registration and stay null until then, which lets
		/// OnPropertyChangedInternal skip all work when nothing listens.
		/// </summary>
		private Dictionary<string, List<JsFunction>> _propertyChangeFunctions;
		private Dictionary<string, List<Action<string>>> _propertyChangeClrFunctions;
		/// <summary>
		/// Cached on the first config lookup and shared by every instance and both config helpers.
		/// </summary>
		private static SyncDeviceType? _deviceType;
		public bool Disposed { get; private set; }
		/// <summary>
		/// Shared by the JSON constructor and ToJson, so a round trip uses the same ExpandoObject
		/// and ClrObject converters; reference loops are written out rather than skipped or
		/// rejected.
		/// </summary>
		private static readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
		                                                                         {
		                                                                         	ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
		                                                                         	Converters = new JsonConverter[] { new ExpandoObjectConverter(), new ClrObjectConverter() }
		                                                                         };
		public ClrObject()
		{
			ReferenceCounter.Register(this);
		}

		public ClrObject(bool disableEvents)
			: this()
		{
			DisableEvents = disableEvents;
		}

		public ClrObject(JsObject jsObject)
			: this()
		{
			if (jsObject != null && !(jsObject is JsUndefined))
				foreach (var pair in jsObject)
				{
					var key = pair.Key;
					// Stores the unwrapped CLR value of each Jint value when it has one, otherwise
					// the Jint value itself.
					object value = pair.Value != null ? (pair.Value.Value ?? pair.Value) : null;
					this[key] = value;
				}
		}

		public ClrObject(ExpandoObject expando)
			: this()
		{
			// Events stay off while copying so population raises nothing; a null expando returns
			// early and leaves them off.
			DisableEvents = true;
			if (expando == null)
				return;
			foreach (var pair in expando)
			{
				// Lists are copied item by item, turning ExpandoObject items into nested
				// ClrObjects; other items, including nested lists, are kept as they are.
				var list = pair.Value as List<object>;
				if (list != null)
				{
					var newList = new List<object>();
					this[pair.Key] = newList;
					foreach (var item in list)
					{
						var expandoItem = item as ExpandoObject;
						if (expandoItem != null)
							newList.Add(new ClrObject(expandoItem));
						else
							newList.Add(item);
					}
					continue;
				}
				var expando1 = pair.Value as ExpandoObject;
				if (expando1 != null)
					this[pair.Key] = new ClrObject(expando1);
				else
					this[pair.Key] = pair.Value;
			}
			DisableEvents = false;
		}

		public ClrObject(string json)
			: this(JsonConvert.DeserializeObject<ExpandoObject>(json, _jsonSerializerSettings))
		{
		}

		public bool DisableEvents {get;set;}

		public event PropertyChangedEventHandler PropertyChanged;

		public void AddPropertyChangedHandler(string propertyName, JsFunction handler)
		{
			EnsureNotDisposed();
			if (_propertyChangeFunctions == null)
				_propertyChangeFunctions = new Dictionary<string, List<JsFunction>>();
			List<JsFunction> functions;
			if (!_propertyChangeFunctions.TryGetValue(propertyName, out functions))
			{
				functions = new List<JsFunction>();
				_propertyChangeFunctions.Add(propertyName, functions);
			}
			// Duplicates are not checked, so adding the same function twice makes it run twice per
			// change.
			functions.Add(handler);
		}

		public void AddPropertyChangedClrHandler(string propertyName, Action<string> action)
		{
			EnsureNotDisposed();
			if (_propertyChangeClrFunctions == null)
				_propertyChangeClrFunctions = new Dictionary<string, List<Action<string>>>();
			List<Action<string>> actions;
			if (!_propertyChangeClrFunctions.TryGetValue(propertyName, out actions))
			{
				actions = new List<Action<string>>();
				_propertyChangeClrFunctions.Add(propertyName, actions);
			}
			actions.Add(action);
		}

		public virtual void Dispose()
		{
			// Repeated calls do nothing; afterwards the getter returns null, while the setter,
			// handler registration and the dynamic accessors throw ObjectDisposedException.
			if (Disposed)
				return;
			if (_propertyChangeFunctions != null)
			{
				_propertyChangeFunctions.Clear();
				_propertyChangeFunctions = null;
			}
			if (_propertyChangeClrFunctions != null)
			{
				_propertyChangeClrFunctions.Clear();
				_propertyChangeClrFunctions = null;
			}
			_values.Clear();
			_values = null;
			_scriptEngine = null;
			PropertyChanged = null;
			Disposed = true;
			DisableEvents = true;
		}

		public dynamic this[string propertyName]
		{
            get
            {
                if (Disposed)
                    return null;
                // A name ending in "()" calls the stored function instead of returning it:
                // "save()" looks up "save", and if that value is a JsFunction it runs through the
                // script engine and its result is returned; any other value yields null.
                if (propertyName != null && propertyName.EndsWith("()", StringComparison.Ordinal))
                {
                    object value;
                    if (_values.TryGetValue(propertyName.Replace("()", null), out value))
                        if (value is JsFunction)
                        {
                            if (_scriptEngine == null)
                                _scriptEngine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();
                            return _scriptEngine.CallFunction(((JsFunction) value));
                        }
                }
                else if (_values.ContainsKey(propertyName))
                    return _values[propertyName];
                return null;
            }
			set
			{
				// Assigning null to a disposed object is ignored, while any other value throws.
				if (Disposed && value == null)
					return;
				EnsureNotDisposed();
				if (!_values.ContainsKey(propertyName))
					_values.Add(propertyName, value);
				else
				{
					// Equal values return before raising, so only real changes notify; a new key
					// always notifies, even when its value is null.
					if (Equals(_values[propertyName], value))
						return;
					_values[propertyName] = value;
				}
				if (!DisableEvents)
					OnPropertyChangedInternal(propertyName, true);
			}
		}

        /// <summary>
        /// Runs JavaScript handlers with this object as scope, then CLR callbacks, then
        /// PropertyChanged, all for the one property.
        /// </summary>
        private void OnPropertyChangedInternal(string propertyName, bool isIndexer)
        {
            // With no listener of any kind, returns before resolving the script engine.
            if (PropertyChanged == null && _propertyChangeFunctions == null && _propertyChangeClrFunctions == null)
                return;
            if (_scriptEngine == null)
                _scriptEngine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();
            Action func = () =>
            {
                // Checked inside the action because a dispatched call can run after Dispose has
                // cleared the handlers.
                if (Disposed)
                    return;                     
                List<JsFunction> functions;                
                if (_propertyChangeFunctions != null && _propertyChangeFunctions.TryGetValue(propertyName, out functions) && _scriptEngine != null)
                {
                    for (var i = 0; i < functions.Count; i++)
                    {
                        var jsFunction = functions[i];
                        _scriptEngine.CallFunctionWithScope(jsFunction, this, propertyName);
                    }
                }                
                List<Action<string>> actions;
                if (_propertyChangeClrFunctions != null && _propertyChangeClrFunctions.TryGetValue(propertyName, out actions))
                {
                    for (var i = 0; i < actions.Count; i++)
                    {
                        actions[i](propertyName);
                    }
                }
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(isIndexer ? "Item[" + propertyName + "]" : propertyName));
            };
            
            // When a dispatcher service is registered the handlers are queued and run later;
            // otherwise they run before the setter returns.
            if (Bootstrapper.Container.IsRegistered<IDispatcherService>())
                Bootstrapper.Container.Resolve<IDispatcherService>().BeginInvoke(func);
            else
                func();
        }

		public void SetDynamicValue(string name, object value)
		{
			EnsureNotDisposed();
			this[name] = value;
		}

		public object GetDynamicValue(string name)
		{
			EnsureNotDisposed();
			return this[name];
		}

		private void EnsureNotDisposed()
		{
			if (Disposed)
				throw new ObjectDisposedException("ClrObject");
		}

		public override string ToString()
		{
			if (_values == null)
				return base.ToString();
			if (_values.Count > 0)
			{
				var sb = new StringBuilder();
				foreach (var item in _values)
				{
					// Nested ClrObjects print as their type name and other values are cut to 60
					// characters plus "..."; the handler count is the number of property names
					// with JavaScript handlers.
					var value = item.Value != null ? (item.Value is ClrObject ? item.Value.GetType().FullName : item.Value.ToString()) : null;
					if (value != null && value.Length > 60)
						value = value.Substring(0, 60) + "...";
					sb.Append(item.Key).Append("=").Append(value).Append(", ");
				}
				sb.Append("handlers: ").Append(_propertyChangeFunctions == null ? "0" : _propertyChangeFunctions.Count.ToString());
				return sb.ToString();
			}
			else
				return _values.ToString();
		}

		public string[] AllKeys
		{
			get { return _values.Keys.ToArray(); }

		}

		public bool HasValue(string key)
		{
			return _values.ContainsKey(key);
		}

		public string GetValueOrDefault(string name, string defaultValue)
		{
			object value;
			if (_values.TryGetValue(name, out value))
				return value as string;
			return defaultValue;
		}

		public int GetIntValueOrDefault(string name, int defaultValue)
		{
			object value;
			if (_values.TryGetValue(name, out value))
			{
				// Numbers round to the nearest integer via Convert with ties to even, so 2.5 gives
				// 2 and 3.5 gives 4; numeric strings are parsed, and any other stored type falls
				// back to the default.
				if (value is int)
					return (int)value;
				if (value is decimal)
					return Convert.ToInt32((decimal)value);
				if (value is double)
					return Convert.ToInt32((double)value);
				int iResult;
				if (value is string && int.TryParse((string)value, out iResult))
					return iResult;
			}
			return defaultValue;
		}

		public static ClrObject FromSurveyQuestionConfig(string config)
		{
			// Events are disabled on the result and values are written straight to the dictionary,
			// so parsing raises no notifications.
			var result = new ClrObject(true);
			if (string.IsNullOrWhiteSpace(config))
				return result;
			var values = config.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

			if (!_deviceType.HasValue)
				_deviceType = Bootstrapper.Container.Resolve<IDeviceService>().GetDeviceInfo().ClientType;

			// this assumes the params are "key=value" pairs delimited by ampersand
			for (var x = 0; x < values.Length; x++)
			{
				var kvp = values[x].Split(new[] { '=' });

				var key = DecodeUri(kvp[0]);
				// When a key repeats, its first value wins.
				if (!result._values.ContainsKey(key))
					result._values.Add(key, DecodeUri(kvp[1]));
			}

			// values with a prefix for the current device replace the ones without a prefix.
			var devices = new HashSet<string>();
			// Example: on a WP8 device "Columns=2&WPColumns=3" first yields Columns=2 and
			// WPColumns=3; the loop below then sets Columns to 3 and removes WPColumns.
			if ((_deviceType & SyncDeviceType.WP8) == SyncDeviceType.WP8)
				devices.Add("WP");
			if ((_deviceType & SyncDeviceType.XamarinDevice) == SyncDeviceType.XamarinDevice)
				devices.Add("X.");

			foreach (var prefix in devices)
			{
				foreach (var key in result._values.Keys.ToArray())
				{
					if (key.StartsWith(prefix))
					{
						var keyWithoutDevicePrefix = key.Substring(prefix.Length);
						if (!result._values.ContainsKey(keyWithoutDevicePrefix))
							result._values.Add(keyWithoutDevicePrefix, result._values[key]);
						else
							result._values[keyWithoutDevicePrefix] = result._values[key];
						result._values.Remove(key);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Tries to find a device-specific configuration value in the survey question config. For example, it will look
		/// for e.g. "WPColumns" when the device is windows phone, and "X.Columns" when the device is a Xamarin device.
		/// </summary>
		public static string GetConfigurationValue(string config, string name, object defaultValue)
		{
			if (string.IsNullOrWhiteSpace(config))
			{
				return defaultValue == null ? null : defaultValue.ToString();
			}

			var values = config.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

			if (!_deviceType.HasValue)
				_deviceType = Bootstrapper.Container.Resolve<IDeviceService>().GetDeviceInfo().ClientType;

			// Unlike FromSurveyQuestionConfig, this scans the raw string for one name, matching
			// key endings case-insensitively.
			string firstMatch = null;
			var devicePrefixesToAllow = new HashSet<string>();
			if ((_deviceType & SyncDeviceType.WP8) == SyncDeviceType.WP8)
				devicePrefixesToAllow.Add("WP");
			if ((_deviceType & SyncDeviceType.XamarinDevice) == SyncDeviceType.XamarinDevice)
				devicePrefixesToAllow.Add("X.");

			for (var x = 0; x < values.Length; x++)
			{
				var kvp = values[x].Split(new[] { '=' });

				var key = DecodeUri(kvp[0]);

				// check to see if the key ends with this value...
				if (key.EndsWith(name, StringComparison.OrdinalIgnoreCase))
				{
					// if the lengths are the same, it's an exact match, so keep it unless a match was already found
					if (key.Length == name.Length)
					{
						// An exact key is taken only if nothing matched earlier, while a
						// device-prefixed key overwrites any match, so "WPColumns=3&Columns=2"
						// returns 3 on WP8; a key such as "MaxColumns" without an allowed prefix
						// is ignored.
						if (firstMatch == null)
						{
							firstMatch = DecodeUri(kvp[1]);
						}
					}

					// otherwise, we need to check to see that the device is the valid client device...
					else
					{
						foreach (var devicePrefix in devicePrefixesToAllow)
						{
							if (key.StartsWith(devicePrefix, StringComparison.OrdinalIgnoreCase))
								firstMatch = DecodeUri(kvp[1]);
						}
					}
				}
			}

			return firstMatch ?? (defaultValue == null ? null : defaultValue.ToString());
		}

		private static string DecodeUri(string value)
		{
			// Turns "+" into a space before percent-decoding, as in form-encoded query strings.
			return Uri.UnescapeDataString(value.Replace("+", " "));
		}

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, _jsonSerializerSettings);
        }
    }
}

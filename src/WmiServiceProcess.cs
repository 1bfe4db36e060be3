/*
 * Reads Windows service details from WMI's Win32_Service class, either for one named service or
 * for all services at once. The name-based constructor keeps the live WMI object, and the
 * properties read from it on demand. Instances built by GetAll carry values copied from the query
 * instead, and their properties prefer those stored values. Dispose releases the held WMI object
 * when there is one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using NLog;

namespace WindowsAgent
{
    internal class WmiServiceProcess : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ManagementBaseObject _service;
        private readonly string _pathName;
        private readonly string _description;
        private string _displayName;
        private readonly string _serviceType;
        private readonly string _startType;
        private readonly int? _processId;

        public WmiServiceProcess(string serviceName)
        {
            // Backslashes and double quotes are escaped so the name fits inside the quoted WQL
            // literal, so a\b becomes a\\b. A null name is searched as an empty one.
            var escapedName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            using (var searcher = new ManagementObjectSearcher($"select * from Win32_Service where Name=\"{escapedName}\""))
            {
                using (var services = searcher.Get())
                using (var enumerator = services.GetEnumerator())
                {
                    // Only the first match is kept. If nothing matches, control leaves the using
                    // block and reaches the exception.
                    if (enumerator.MoveNext())
                    {
                        // The object stays held for the instance's lifetime and is released in
                        // Dispose.
                        _service = enumerator.Current;
                        return;
                    }
                }
                throw new ApplicationException(string.Format(CultureInfo.InvariantCulture, @"WmiServiceProcess no service with name - {0}", serviceName));
            }
        }

        /// <summary>
        /// No WMI object is held here, so DisplayName returns null for these instances.
        /// </summary>
        public WmiServiceProcess(string pathName, string description, string serviceType, string startType, int processId)
        {
            _pathName = pathName;
            _description = description;
            _serviceType = serviceType;
            _startType = startType;
            _processId = processId;
        }

        public static Dictionary<string, WmiServiceProcess> GetAll()
        {
            var servicesDictionary = new Dictionary<string, WmiServiceProcess>();

            // Only the columns the copying constructor needs are selected, and DisplayName is not
            // among them.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select Name, StartMode, ProcessId, ServiceType, PathName, Description from Win32_Service"))
            {
                try
                {
                    using (ManagementObjectCollection collection = searcher.Get())
                    {
                        using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = collection.GetEnumerator())
                        {
                            while (true)
                            {
                                // This per-entry try means a bad row is logged and skipped while
                                // enumeration continues. A bad row can be a null Name, PathName,
                                // ServiceType or StartMode, or a duplicate key in Add.
                                try
                                {
                                    if (!enumerator.MoveNext())
                                    {
                                        break;
                                    }
                                    var service = enumerator.Current;
                                    if (service != null)
                                    {
                                        var descriptionObject = service["Description"];
                                        var descriptionValue = (descriptionObject == null) ? string.Empty : descriptionObject.ToString();
                                        // A null Description becomes empty. A null ProcessId
                                        // converts to 0.
                                        servicesDictionary.Add(service["Name"].ToString(), new WmiServiceProcess(service["PathName"].ToString(), descriptionValue, service["ServiceType"].ToString(), service["StartMode"].ToString(), Convert.ToInt32(service["ProcessId"], CultureInfo.InvariantCulture)));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warn(ex, "Failed to process service entry, skipping");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If the query itself fails, any entries added so far are still returned,
                    // possibly none.
                    Logger.Error(ex, "Exception during service enumeration");
                }
            }

            return servicesDictionary;
        }

        /// <summary>
        /// A non-empty stored value wins. Otherwise the held object's PathName is read, and null is
        /// mapped to empty.
        /// </summary>
        public string PathName => !string.IsNullOrEmpty(_pathName) ? _pathName : (_service["PathName"] == null ? string.Empty : _service["PathName"].ToString());
        public string Description => _service != null && string.IsNullOrEmpty(_description) ? (_service["Description"] == null ? string.Empty : _service["Description"].ToString()) : _description;
        /// <summary>
        /// The first read is cached in _displayName. Because the cache test is emptiness, an empty
        /// result is read again on the next call.
        /// </summary>
        public string DisplayName => _service == null || !string.IsNullOrEmpty(_displayName) ? _displayName : (_displayName = _service["DisplayName"] == null ? string.Empty : _service["DisplayName"].ToString());
        public string ServiceType => !string.IsNullOrEmpty(_serviceType) ? _serviceType : _service["ServiceType"].ToString();
        public string StartType => !string.IsNullOrEmpty(_startType) ? _startType : _service["StartMode"].ToString();
        /// <summary>
        /// A stored id of 0 still counts as set, unlike the string properties, which treat empty as
        /// unset.
        /// </summary>
        public int ProcessId => _processId ?? Convert.ToInt32(_service["ProcessId"], CultureInfo.InvariantCulture);

        /// <summary>
        /// This is an explicit implementation, so callers need a cast to IDisposable or a using
        /// statement.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (_service != null)
            {
                _service.Dispose();
            }
        }
    }
}

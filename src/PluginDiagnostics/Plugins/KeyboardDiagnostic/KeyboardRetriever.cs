/*
 * Enumerates devices of the keyboard setup class and turns each into a common-format telemetry
 * record. CollectData calls GetAllKeyboardData, which first reloads the testable ids from the
 * diagnostic wrapper's configuration into _validItemIds and then builds one KeyboardDataEx per
 * device through CreateKeyboardDataEx. That call reads _validItemIds, so the reload has to come
 * first. A device whose conversion throws is logged and skipped, and any failure or cancellation
 * inside CollectData returns an empty list instead of throwing.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.TelemetryData;
using Google.Protobuf.WellKnownTypes;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Pairs a device's telemetry info with its prefixed item id and whether the diagnostic wrapper
    /// lists it as testable.
    /// </summary>
    public class KeyboardDataEx
    {
        public string ItemId { get; init; } = null!;

        public KeyboardDeviceInfo Info { get; init; } = null!;

        public bool IsTestable { get; init; } = false;
    }

    public class KeyboardRetriever : IKeyboardRetriever
    {
        private const string KeyboardGUID = "{4d36e96b-e325-11ce-bfc1-08002be10318}";
        private readonly IDtpLog _log;

        /// <summary>
        /// Compares the raw DeviceId, not the "Keyboard_"-prefixed ItemId, against the ids parsed
        /// from the wrapper configuration.
        /// </summary>
        private bool Validate(string itemId) => _validItemIds.Contains(itemId);

        /// <summary>
        /// Replaced on each GetAllKeyboardData call; it stays empty until the first call.
        /// </summary>
        private List<string> _validItemIds = new();

        public KeyboardRetriever(IDtpLog log)
        {
            _log = log;
        }

        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            try
            {
                // Cancellation is checked only once, before enumeration; the resulting exception
                // is caught below and becomes an empty list.
                cancellationToken.ThrowIfCancellationRequested();
                var keyboarddatas = GetAllKeyboardData();
                // GetAllKeyboardData returns null when no devices are found, so null and empty are
                // handled the same way.
                if (keyboarddatas == null || keyboarddatas.Count == 0)
                {
                    // Failed the get data, logs are captured inside GetAllKeyboardData
                    return new List<CommodityDataCommonFormat>();
                }

                List<CommodityDataCommonFormat> commonfeaturelist = new(keyboarddatas.Count);
                foreach (var data in keyboarddatas)
                {
                    var result = CommodityDataCommonFormat.GetCommonType(
                        new KeyboardDiagnosticResult().Metadata,
                        data.Info,
                        data.ItemId,
                        data.IsTestable,
                        CommodityType.Keyboard);
                    commonfeaturelist.Add(result);
                }
                return commonfeaturelist;
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, is logged here and the caller gets an
                // empty list.
                _log.Error(KeyboardDiagnostic.CollectErrorMessage).Debug(ex, nameof(CollectData));
                return new List<CommodityDataCommonFormat>();
            }
        }

        public List<KeyboardDataEx> GetAllKeyboardData()
        {
            List<DeviceInformation> keyboardInfos = new ();
            DeviceEnumeration.GetAllDevInfoForClassGuid(KeyboardGUID, keyboardInfos);
            if (keyboardInfos == null || keyboardInfos.Count == 0)
            {
                // log already captured inside of GetAllDevInfoForClassGuid
                return null!;
            }

            // A fresh helper is created only to read the configuration.
            _validItemIds = new KeyboardDiagWrapperHelper().GetValidItemIds();

            List<KeyboardDataEx> keyboardList = new(keyboardInfos.Count);

            foreach (DeviceInformation keyboardItem in keyboardInfos)
            {
                KeyboardDataEx result = CreateKeyboardDataEx(keyboardItem);
                // CreateKeyboardDataEx returns null after an exception, so one bad device does not
                // stop the rest.
                if (result == null)
                {
                    _log.Error(KeyboardDiagnostic.CollectErrorMessage).Debug($"{nameof(GetAllKeyboardData)}: Fail to get this product {keyboardItem.DeviceId} info, skip to next.");
                    continue;
                }
                keyboardList.Add(result);
            }

            return keyboardList;
        }

        private KeyboardDataEx CreateKeyboardDataEx(DeviceInformation keyboardInfo)
        {
            try
            {
                // The driver property query is skipped when the device has no service name,
                // leaving DriverName null.
                string ? driverName = string.IsNullOrEmpty(keyboardInfo.Service) ?
                    null
                    : WmiQueryHelper.QuerySystemDriverProperty(keyboardInfo.Service);

                // DriverDate is relabelled as UTC without shifting its value, because
                // Timestamp.FromDateTime rejects DateTime values whose kind is not UTC.
                KeyboardDataEx data = new ()
                {
                    ItemId = "Keyboard_" + keyboardInfo.DeviceId,
                    IsTestable = Validate(keyboardInfo.DeviceId),
                    Info = new KeyboardDeviceInfo
                    {
                        Name = keyboardInfo.Name,
                        IsPresent = keyboardInfo.IsPresent,
                        DeviceID = keyboardInfo.DeviceId,
                        Description = "Keyboard",
                        Enumerator = keyboardInfo.Enumerator,
                        Manufacturer = keyboardInfo.Manufacturer,
                        PDO = keyboardInfo.PDO,
                        Service = keyboardInfo.Service,
                        PnPClass = keyboardInfo.PnPClass,
                        DriverName = driverName,
                        DriverVersion = keyboardInfo.DriverVersion,
                        DriverDateTimeStamp = Timestamp.FromDateTime(DateTime.SpecifyKind
                                            (keyboardInfo.DriverDate, DateTimeKind.Utc)),
                        DriverProvider = keyboardInfo.DriverProvider
                    }
                };

                data.Info.Capability.Add("Keyboard");
                // HardwareIds is a repeated field, so the device's ids are appended to it rather
                // than assigned.
                data.Info.HardwareIds.Add(keyboardInfo.HardwareIds);
                return data;
            }
            catch (Exception ex)
            {
                _log.Error(KeyboardDiagnostic.CollectErrorMessage).Debug($"{nameof(CreateKeyboardDataEx)}: " +
                    $"An exception occurred while creating {nameof(KeyboardDataEx)} : {ex}");
                // A null return signals failure to GetAllKeyboardData, which skips the device.
                return null!;
            }
        }
    }
}

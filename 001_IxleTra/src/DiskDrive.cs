/*
 * Holds plain data records for drives. DiskDrive keeps the four Win32_DiskDrive values that
 * MainWindow reads from WMI and joins them into one display line. USBDeviceInfo keeps four device
 * strings that its constructor sets.
 */
namespace IxleTra
{
    class DiskDrive
    {
        public DiskDrive(string deviceId, string model, string interfaceType, string serialNumber)
        {
            DeviceID = deviceId;
            Model = model;
            InterfaceType = interfaceType;
            SerialNumber = serialNumber;
        }

        public string DeviceID { get; set; }
        public string Model { get; set; }
        public string InterfaceType { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// Joins model, interface and serial with " | ", e.g. model X, interface USB and serial 123
        /// give "X | USB | 123". A null part becomes empty text.
        /// </summary>
        public string Description
        {
            get { return Model + " | " + InterfaceType + " | " + SerialNumber; }
        }
    }

    class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description, string systemName)
        {
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
            SystemName = systemName;
        }
        public string DeviceID { get; set; }
        public string PnpDeviceID { get; set; }
        public string Description { get; set; }
        public string SystemName { get; set; }
    }
}

/*
 * Finds Windows device interfaces of one interface class and returns each one's display name and
 * device id as a PrinterInfo, in the order the enumeration reports them. PrinterInfo values are
 * set once in the constructor and are read-only from outside.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace AsystentDrukowania
{
    public class PrinterInfo
    {
        public PrinterInfo(string printerName, string deviceId)
        {
            name = printerName;
            device_id = deviceId;
        }

        public string name { get; private set; }
        public string device_id { get; private set; }
    }

    public class PrinterList
    {
        public static async Task<List<PrinterInfo>> InstalledPrinters()
        {
            List<PrinterInfo> printers = new List<PrinterInfo>();

            // The query matches only device interfaces whose interface class GUID equals the
            // quoted value. If nothing matches, the loop adds nothing and the caller gets an empty
            // list.
            DeviceInformationCollection devices = await DeviceInformation.FindAllAsync("System.Devices.InterfaceClassGuid:=\"{0ecef634-6ef0-472a-8085-5ad023ecbccd}\"");
            foreach (var device in devices)
            {
                printers.Add(new PrinterInfo(device.Name, device.Id));
            }
            return printers;
        }

    }

}

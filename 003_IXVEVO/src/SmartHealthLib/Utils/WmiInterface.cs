using System;
using System.Management;

namespace IXVEVO.SmartHealthLib.Utils
{
    /// <summary>
    /// Commands of the BIOS WMI interface.
    /// </summary>
    internal static class BiosCommands
    {
        /// <summary>
        /// Reads the BIOS key table.
        /// </summary>
        public const uint BIOSKeyCmd = 0x20008;
    }

    /// <summary>
    /// Output buffer sizes of the BIOS WMI interface; each has its own method.
    /// </summary>
    internal enum SizeOut
    {
        SIZE_0 = 0,
        SIZE_4 = 4,
        SIZE_128 = 128,
        SIZE_1024 = 1024,
        SIZE_4096 = 4096
    }

    /// <summary>
    /// Calls the BIOS WMI interface (root\wmi): an input object with the command, its type and
    /// data goes to the method for the output size; the output object holds the return code and
    /// data.
    /// </summary>
    internal class WmiInterface
    {
        private const string InterfacePath = @"root\wmi:IXVEVO_BIOSInterface";
        private const string DataInPath = @"root\wmi:IXVEVO_BIOSDataIn";
        private const string MethodPrefix = "BIOSCommand";

        public bool ExecuteWmiMethod(uint command, uint commandType, uint sizeIn, SizeOut sizeOut, byte[] dataIn, out byte[] dataOut, out string resultCodeMessage)
        {
            dataOut = null;
            string methodName = MethodPrefix + (int)sizeOut;
            using (ManagementClass dataInClass = new ManagementClass(DataInPath))
            using (ManagementClass biosInterface = new ManagementClass(InterfacePath))
            using (ManagementObject inData = dataInClass.CreateInstance())
            {
                inData["Command"] = command;
                inData["CommandType"] = commandType;
                inData["Size"] = sizeIn;
                inData["Data"] = dataIn ?? new byte[0];

                foreach (ManagementObject instance in biosInterface.GetInstances())
                {
                    using (instance)
                    {
                        ManagementBaseObject inParams = instance.GetMethodParameters(methodName);
                        inParams["InData"] = inData;
                        ManagementBaseObject outParams = instance.InvokeMethod(methodName, inParams, null);
                        ManagementBaseObject outData = (ManagementBaseObject)outParams["OutData"];
                        uint returnCode = Convert.ToUInt32(outData["ReturnCode"]);
                        resultCodeMessage = $"BIOS WMI command 0x{command:X} returned {returnCode}";
                        if (returnCode != 0)
                        {
                            return false;
                        }
                        dataOut = (byte[])outData["Data"];
                        return true;
                    }
                }
            }
            resultCodeMessage = "BIOS WMI interface not found";
            return false;
        }
    }
}

/*
 * Holds a product license (version, MAC, volume serial, database type, user count, maintenance end
 * date, demo flag and named rights) and turns it to and from an encrypted JSON string. Decode also
 * checks the decrypted license against the current machine, using the volume serial of the Windows
 * drive and the first Ethernet MAC. GetKey builds a machine key from those same values plus the
 * assembly version, spreading each character over two characters, and DecodeKey turns them back.
 * Maintenance checks compare the end date with the current time and allow one extra month.
 */
using System;
using System.Text;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using POSSvr;
using System.Windows.Forms;
using POSLib;

namespace POSSvr
{
    public class License
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation")]
        static extern long GetVolumeInformation( 
            string PathName, 
            StringBuilder VolumeNameBuffer, 
            UInt32 VolumeNameSize, 
            ref UInt32 VolumeSerialNumber, 
            ref UInt32 MaximumComponentLength, 
            ref UInt32 FileSystemFlags, 
            StringBuilder FileSystemNameBuffer, 
            UInt32 FileSystemNameSize);

        public string version;
        public string mac;
        public string serial;
        public string dbType;
        public int numUsers;
        public DateTime dateEndMaintance;
        public bool demo;
        public Dictionary<string, string> rights = new Dictionary<string, string> ();
        // marcamos el ultimo dia que se registró un aviso
        public DateTime dateLastWarningNotify = DateTime.Now.AddDays(-1);
        /// <summary>
        /// Starting one day back means the first check of the day finds a different day and can
        /// report.
        /// </summary>
        public DateTime dateLastErrorNotify = DateTime.Now.AddDays(-1);


        public bool InMaintenanceWarning()
        {
            // True only during the month after the end date; for example, an end of 10 March gives
            // a warning window from 10 March to 10 April.
            return DateTime.Now > dateEndMaintance && DateTime.Now < dateEndMaintance.AddMonths(1);
        }

        /// <summary>
        /// Returns true only when the warning window is open and the last notice fell on a
        /// different day of the month. It then records the current time, so later calls that day
        /// return false.
        /// </summary>
        public bool MustNotifyMaintenanceWarning()
        {
            //si está en periodo de mantenimiento
            if (InMaintenanceWarning() && dateLastWarningNotify.Day != DateTime.Now.Day)
            {
                //marcamos el dia en el que hemos notificado el aviso
                dateLastWarningNotify = DateTime.Now;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows the same once-a-day pattern as the warning, but fires once the license is past
        /// the extra month.
        /// </summary>
        public bool MustNotifyMaintenanceError()
        {
            //si no está en periodo de mantenimiento
            if (!InMaintenance() && dateLastErrorNotify.Day != DateTime.Now.Day)
            {
                //marcamos el dia en el que hemos notificado el error
                dateLastErrorNotify = DateTime.Now;
                return true;
            }
            return false;
        }

        public bool InMaintenance()
        {
            // Still true during the warning month, so this and InMaintenanceWarning are both true
            // for that month.
            return dateEndMaintance.AddMonths(1) > DateTime.Now;
        }

        public License(string version, string mac, string serial, string dbType, int numUsers, DateTime end, bool demo = false)
        {
            this.version = version;
            this.mac = mac;
            this.serial = serial;
            this.dbType = dbType;
            this.numUsers = numUsers;
            this.dateEndMaintance = end;
            this.demo = demo;
        }

        public void AddRight(string name, string value)
        {
            rights.Add(name, value);
        }

        /// <summary>
        /// Serializes every public field, including rights and the notification dates, and passes
        /// the version, the given key text and the JSON to PosCrypto.Encrypt.
        /// </summary>
        public string Generate(string encription)
        {
            string license = "";
            string json = JsonConvert.SerializeObject(this);
            license = PosCrypto.Encrypt(version, encription, json);
            return license;
        }

        /// <summary>
        /// Returns null when decryption or parsing throws; in that case the stored license in
        /// Server.Config is cleared and the error is logged. It also returns null when the license
        /// matches neither the current MAC nor the current volume serial, so one match is enough to
        /// keep it.
        /// </summary>
        public static License Decode(string encription, string license)
        {
            License lic = null;
            try {
                string json = PosCrypto.Decrypt(encription, license);            
                lic = JsonConvert.DeserializeObject<License>(json);
                if (lic != null)
                {
                    // The first character of the windir path is used as the drive letter whose
                    // volume serial is read.
                    string abc = Environment.GetEnvironmentVariable("windir");
                    string serial = GetVolumeSerial(abc.Substring(0, 1));
                    string macCalc = GetDurableMACAddresses();
                    if (lic.mac != macCalc && lic.serial != serial)
                    {
                        lic = null;
                    }
                }
            } catch (Exception exc)
            {//no se ha podido decodificar la licencia
                Server.Config.license = "";
                Server.Debug.WriteException("PosLicense: Decode: exception ", exc);
            }
            
            return lic;
        }

        /// <summary>
        /// Reverses ByteToChars2. It subtracts 70 from each character, keeps the low four bits, and
        /// places the second character's bits in the high nibble; for example, 71 and 73 give 1 |
        /// (3 &lt;&lt; 4) = 49.
        /// </summary>
        private static char Chars2ToByte(char l1, char l2)
        {
            char code;
            code = (char)((((l1 - 70) & 15) | (((l2 - 70) & 15) << 4)));
            return code;
        }

        /// <summary>
        /// Splits the low eight bits of code into two nibbles, low nibble first, and adds 70 to
        /// each, so every output character lies between 70 and 85; bits above the eighth are
        /// dropped. For example, 49 gives 71 and 73.
        /// </summary>
        private static void ByteToChars2(char code, out char l1, out char l2)
        {
            l1 = (char)((((int)(code & 15)) + 70));
            l2 = (char)((((int)((code >> 4) & 15)) + 70));            
        }

        /// <summary>
        /// Appends ":\" to the drive letter and returns the volume serial number as a decimal
        /// string.
        /// </summary>
        private static string GetVolumeSerial(string strDriveLetter)
        {
            UInt32 serNum = 0;
            UInt32 maxCompLen = 0;
            StringBuilder VolLabel = new StringBuilder(256); // Label
            UInt32 VolFlags = 0;
            StringBuilder FSName = new StringBuilder(256); // File System Name
            strDriveLetter += ":\\";

            long Ret = GetVolumeInformation(strDriveLetter, VolLabel, (UInt32)VolLabel.Capacity, ref serNum, ref maxCompLen, ref VolFlags, FSName, (UInt32)FSName.Capacity);

            return Convert.ToString(serNum);
        }

        /// <summary>
        /// Returns the address of the first Ethernet interface in enumeration order, as hex digits
        /// with no separators, or an empty string when there is none.
        /// </summary>
        private static string GetDurableMACAddresses()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in nics)
            {
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    return adapter.GetPhysicalAddress().ToString();
                }
                
            }
            return "";
        }

        /// <summary>
        /// Builds "serial_major.minor_mac" and encodes each character as two, so the key is twice
        /// as long as that text.
        /// </summary>
        public static string GetKey()
        {
            System.Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string abc = Environment.GetEnvironmentVariable("windir");
            string serial = GetVolumeSerial(abc.Substring(0, 1));
            string macCalc = GetDurableMACAddresses();

            string toEncode =  serial + "_" + ver.Major + "." + ver.Minor + "_" +  macCalc;
            string encoded = "";

            foreach (char c in toEncode)
            {
                char l1, l2;
                ByteToChars2(c, out l1, out l2);
                encoded += l1.ToString();
                encoded += l2.ToString();
            }
            return encoded;
        }

        /// <summary>
        /// Reads the key two characters at a time and expects an even length; with an odd length,
        /// the last key[i + 1] read goes past the end and throws.
        /// </summary>
        public static string DecodeKey(string key)
        {
            string version = "";
            for (int i = 0; i < key.Length; i+= 2)
            { 
                char l1 = key[i];
                char l2 = key[i + 1];      
                char c2 = Chars2ToByte(l1, l2);
                version += Convert.ToString(c2);
            }
            return version;
        }

        public static bool InstallLicense(string license)
        {
            return false;
        }
        public static bool IsLicensed()
        {
            bool b = false;
            return b;
        }
    }
}

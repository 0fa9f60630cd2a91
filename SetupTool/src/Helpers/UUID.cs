using Microsoft.Win32;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SetupTool.Helpers
{
    /// <summary>
    /// This is the class which does application specific operations, designed as singleton
    /// due to set of data could be shared across application and does not change.
    /// </summary>
    public class UUID
    {
        private readonly string _id;
        private static UUID _current;

        #region Constructor
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static UUID Current => _current ?? (_current = new UUID());

        public UUID()
        {
            uint machineSum = 0;
            uint userSum = 0;
            // Adds the GUID's four 32-bit words at offsets 0, 4, 8 and 12, and uint addition wraps
            // on overflow. Words that are zero are skipped, which leaves the sum unchanged; e.g.
            // words 1, 2, 3 and 4 give machineSum = 10.
            MachineGuid.ToByteArray().Select((v, i) => (i % 4 == 0) ? BitConverter.ToUInt32(MachineGuid.ToByteArray(), i) : 0)
                .Where(consider => consider != 0).ToList()
                .ForEach(i => machineSum = machineSum + i);

            CurrentUser.ToByteArray().Select((v, i) => (i % 4 == 0) ? BitConverter.ToUInt32(CurrentUser.ToByteArray(), i) : 0)
                .Where(consider => consider != 0).ToList()
                .ForEach(i => userSum = userSum + i);

            // The XOR of both sums as eight uppercase hex digits, e.g. 0x1A ^ 0x03 gives
            // "00000019".
            _id = (machineSum ^ userSum).ToString("X8");
        }
        #endregion

        #region Private Properties
        public static Guid MachineGuid
        {
            get
            {
                string location = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography";
                string name = "MachineGuid";
                // If the value is absent or cannot be parsed, the result is Guid.Empty, whose
                // words add up to zero.
                string value = (string)Registry.GetValue(location, name, Guid.Empty.ToString());
                Guid.TryParse(value, out var returnValue);
                return returnValue;
            }
        }

        /// <summary>
        /// MD5 yields exactly 16 bytes, the size the Guid constructor requires. The result depends
        /// on the machine, domain and user name.
        /// </summary>
        public static Guid CurrentUser => new Guid(
            (new MD5CryptoServiceProvider()
                .ComputeHash(Encoding.Unicode.GetBytes($"{Environment.MachineName} | " +
                                                       $"{Environment.UserDomainName} | " +
                                                       $"{Environment.UserName}"))));
        #endregion Private Properties

        public override string ToString() => _id;
    }
}

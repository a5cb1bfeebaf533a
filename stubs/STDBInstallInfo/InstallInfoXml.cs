// Stand-in for the maker's InstallInfoXml library, which can't be had: only the five members
// that src/tool/getInfo.cs calls, each computed from its input.
// Layout it reads: a serial is stored in license.xml as Base64 of its text "AAAA:BBBBBBB:CCCC".
// Without the colons (15 characters, positions from 0): 0-7 are shared by companion serials,
// 8-9 the expiry year after 2000 ("00": none), 10 the expiry month in hex (1-C; 0: none),
// 11 the kind ('0' package), 12-13 the seat count. The serial file type of a package is the
// SerialNumberType attribute of its package element in inst_package.xml, else in old_stdb_id.xml.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace STDBInstallInfo
{
    public static class InstallInfoXml
    {
        public static string GetDecryptSerialNumber(string number)
        {
            if (number == null)
            {
                return null;
            }
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(number));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public static int GetLicenseCountFromSerialNumber(string serialNumber)
        {
            return getNumber(serialNumber, 12, 2, 10, -1);
        }

        public static int GetExpiringYearFromSerialNumber(string serialNumber)
        {
            var year = getNumber(serialNumber, 8, 2, 10, -1);
            return year < 0 ? 0 : 2000 + year;
        }

        public static int GetExpiringMonthFromSerialNumber(string serialNumber)
        {
            var month = getNumber(serialNumber, 10, 1, 16, 0);
            return month > 12 ? 0 : month;
        }

        public static int GetSerialNumberType(string packageId, string instPackagePath, string oldStdbIdPath)
        {
            int type;
            var value = getSerialNumberType(packageId, instPackagePath) ?? getSerialNumberType(packageId, oldStdbIdPath);
            return int.TryParse(value, out type) ? type : 0;
        }

        static string getSerialNumberType(string packageId, string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            return XDocument.Load(path).Root.Elements("package")
                .Where(a => (string)a.Attribute("Id") == packageId)
                .Select(a => (string)a.Attribute("SerialNumberType"))
                .FirstOrDefault();
        }

        // Reads the digits at start (in the serial without colons) in the given base; unreadable
        // when the serial is not in the 4:7:4 form or a character is no digit of that base.
        static int getNumber(string serialNumber, int start, int length, int numberBase, int unreadable)
        {
            var parts = (serialNumber ?? "").Split(':');
            if (parts.Length != 3 || parts[0].Length != 4 || parts[1].Length != 7 || parts[2].Length != 4)
            {
                return unreadable;
            }
            var number = 0;
            foreach (var c in string.Concat(parts).Substring(start, length))
            {
                var digit = Uri.IsHexDigit(c) ? Uri.FromHex(c) : numberBase;
                if (digit >= numberBase)
                {
                    return unreadable;
                }
                number = number * numberBase + digit;
            }
            return number;
        }
    }
}

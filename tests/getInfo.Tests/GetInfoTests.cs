/*
 * Runs the getInfo tool against throwaway install folders. Each test builds a Data folder holding
 * inst_package.xml, license.xml and Old/old_stdb_id.xml, calls getInfo.Main or getInfo.writeXml
 * from a fresh temp working directory, and reads back the generated <name>_output.xml. Serials are
 * stored the way license.xml keeps them, Base64 of their UTF-8 text, and the report keys them by
 * that text without colons. The rule tests check how license kind and count follow from serial
 * digits, companion serials, type and count attributes, and the package's serial file type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// getInfo writes its report into the working directory, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tool.Tests
{
    public class GetInfoTests : IDisposable
    {
        /// <summary>
        /// A random folder under the temp path per test instance, so no test sees another's reports
        /// or copies.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string installs;

        public GetInfoTests()
        {
            installs = Path.Combine(work, "installs");
            Directory.CreateDirectory(installs);
            // Relative paths in the assertions, such as "report_output.xml", resolve against this
            // folder.
            Directory.SetCurrentDirectory(work);
        }

        public void Dispose()
        {
            // Moves out of the work folder first, so the recursive delete is not removing the
            // process's current directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Returns the install root, not its Data folder. old_stdb_id.xml lists no packages, so
        /// only inst_package.xml can supply a SerialNumberType; without one the type lookup yields
        /// 0.
        /// </summary>
        string install(string name, string instPackages, string licensePackages)
        {
            var data = Path.Combine(installs, name, "Data");
            Directory.CreateDirectory(Path.Combine(data, "Old"));
            File.WriteAllText(Path.Combine(data, "inst_package.xml"), "<packages>" + instPackages + "</packages>");
            File.WriteAllText(Path.Combine(data, "license.xml"), "<license><packages>" + licensePackages + "</packages></license>");
            File.WriteAllText(Path.Combine(data, "Old", "old_stdb_id.xml"), "<packages />");
            return Path.Combine(installs, name);
        }

        static string package(string id, params string[] serials)
        {
            return "<package Id=\"" + id + "\"><serial_numbers>" + string.Concat(serials) + "</serial_numbers></package>";
        }

        static string serial(string text, string attributes = "")
        {
            // Base64 of UTF-8 bytes matches what GetDecryptSerialNumber decodes; attributes such
            // as type or count are inserted raw.
            return "<serial_number number=\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "\" " + attributes + " />";
        }

        // The report's serials by their decrypted number, for one printable package of the given serial file type.
        Dictionary<string, XElement> report(int serialFileType, params string[] serials)
        {
            // ToDictionary throws on a repeated numberstr, so every serial passed to one call must
            // differ.
            var path = install("rules", "<package Id=\"P\" print=\"true\" SerialNumberType=\"" + serialFileType + "\" />", package("P", serials));
            getInfo.writeXml(path, "rules");
            return XDocument.Load("rules_output.xml").Descendants("serial_number").ToDictionary(a => (string)a.Attribute("numberstr"));
        }

        static void assertLicense(XElement serialNumber, string licenseType, string licenseCount)
        {
            Assert.Equal(licenseType, (string)serialNumber.Attribute("licensetype"));
            Assert.Equal(licenseCount, (string)serialNumber.Attribute("licenseCnt"));
        }

        [Fact]
        public void Main_ReportsEachRegisteredInstall()
        {
            // Passing false avoids an error when the key is missing; clearing it leaves only the
            // two installs below registered.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Dorlania", false);
            var packages = "<package Id=\"P\" print=\"true\" />";
            var licenses = package("P", serial("MAIN:0000000:0000"));
            var math = install("math", packages, licenses);
            // An install with no old ID file is still reported, and the next product still runs.
            Directory.Delete(Path.Combine(math, "Data", "Old"), true);
            // The assertions expect LocalInstallDir to yield the suffix _local and NetInstallDir
            // the suffix _net.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dorlania\StdbNeoMath").SetValue("LocalInstallDir", math);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Dorlania\StdbNeoScience").SetValue("NetInstallDir", install("science", packages, licenses));

            getInfo.Main(new string[0]);

            Assert.Equal(new[] { "installs", "math_local", "math_local_output.xml", "science_net", "science_net_output.xml" },
                Directory.GetFileSystemEntries(work).Select(Path.GetFileName).OrderBy(a => a, StringComparer.Ordinal));
            // The math install has no Old folder, so only two files are copied for it.
            Assert.Equal(new[] { "inst_package.xml", "license.xml" },
                Directory.GetFiles("math_local").Select(Path.GetFileName).OrderBy(a => a, StringComparer.Ordinal));
            Assert.Equal(new[] { "inst_package.xml", "license.xml", "old_stdb_id.xml" },
                Directory.GetFiles("science_net").Select(Path.GetFileName).OrderBy(a => a, StringComparer.Ordinal));
            foreach (var symbol in new[] { "math_local", "science_net" })
            {
                Assert.Equal(symbol, (string)XDocument.Load(symbol + "_output.xml").Root.Element("license").Attribute("inst"));
            }
        }

        [Fact]
        public void WriteXml_ReportsPrintablePackagesAndReplacesReadOnlyCopy()
        {
            var path = install("inst",
                "<package Id=\"P1\" ItemNo=\"101\" MasterName=\"One\" print=\"true\" />" +
                "<package Id=\"P2\" ItemNo=\"102\" MasterName=\"Two\" asoldprint=\"true\" />" +
                "<package Id=\"P3\" ItemNo=\"103\" MasterName=\"Three\" print=\"false\" />",
                package("P1", serial("PONE:123499C:105X")) + package("P2") + package("P3", serial("PTRE:123499C:105X")));
            Directory.CreateDirectory("report");
            File.WriteAllText(@"report/old_stdb_id.xml", "stale");
            File.SetAttributes(@"report/old_stdb_id.xml", FileAttributes.ReadOnly);

            // P1 has print, P2 only asoldprint and P3 print="false"; all three are expected in the
            // report.
            getInfo.writeXml(path, "report");

            var packages = XDocument.Load("report_output.xml").Descendants("package").ToDictionary(a => (string)a.Attribute("Id"));
            Assert.Equal("101", (string)packages["P1"].Attribute("itemNo"));
            Assert.Equal("One", (string)packages["P1"].Attribute("name"));
            Assert.Equal("Two", (string)packages["P2"].Attribute("name"));
            var serialNumber = packages["P1"].Descendants("serial_number").Single();
            // In PONE123499C105X, characters 8-9 "99" and 10 "C" give December 2099, so the
            // license is within its term; character 11 is '1', not the package kind. As P1's only
            // serial it expects count 1, like LONE in EncodedCountRules.
            Assert.Equal("PONE123499C105X", (string)serialNumber.Attribute("numberstr"));
            assertLicense(serialNumber, "サイトライセンス", "1");
            Assert.Equal("有効期限内", (string)serialNumber.Attribute("expiredLicense"));
            // P3 is expected unchanged, still holding the Base64 number and no computed
            // attributes.
            Assert.True(XNode.DeepEquals(XElement.Parse(package("P3", serial("PTRE:123499C:105X"))), packages["P3"]));
            // The stale read-only copy must be overwritten with the install's old_stdb_id.xml.
            Assert.Equal(File.ReadAllText(Path.Combine(path, "Data", "Old", "old_stdb_id.xml")), File.ReadAllText(@"report/old_stdb_id.xml"));
        }

        [Fact]
        public void WriteXml_WithoutLicenseXml_WritesNothing()
        {
            var path = install("inst", "<package Id=\"P\" print=\"true\" />", package("P", serial("NONE:0000000:0000")));
            File.Delete(Path.Combine(path, "Data", "license.xml"));

            getInfo.writeXml(path, "none");

            // Without license.xml, neither an output file nor a copy folder may appear.
            Assert.Equal(new[] { installs }, Directory.GetFileSystemEntries(work));
        }

        [Fact]
        public void TypeAttributeRules()
        {
            var serials = report(3,
                serial("TYPE:0000001:0000", "type=\"1\""),
                serial("TYPE:0000002:0000", "type=\"2\" count=\"5\""),
                serial("TYPE:0000003:0000", "type=\"7\" count=\"5\""));

            // The type attribute sets the result: type 1 gives a site license with count 1, type 2
            // gives "フリー" whatever its count, and type 7 gives a package with count 1, ignoring
            // count="5".
            assertLicense(serials["TYPE00000010000"], "サイトライセンス", "1");
            assertLicense(serials["TYPE00000020000"], "サイトライセンス", "フリー");
            assertLicense(serials["TYPE00000030000"], "パッケージ", "1");
        }

        [Fact]
        public void EndingRules()
        {
            // Serials that share their first 11 characters, not only 8, are each other's companions.
            var serials = report(4,
                serial("HMAS:0802333:CWSL", "count=\"5\""),
                serial("HMAS:0802333:CW01", "count=\"5\""),
                serial("SITE:0000001:AASL", "count=\"7\""),
                serial("SITE:0000001:AAFL"),
                serial("SITE:0000999:AAFL"));

            // The HMAS pair shares eleven characters. The SL ending is expected to be free and the
            // 01 ending a single package.
            assertLicense(serials["HMAS0802333CWSL"], "サイトライセンス", "フリー");
            assertLicense(serials["HMAS0802333CW01"], "パッケージ", "1");
            // In the SITE0000001 pair, the SL ending takes its count attribute 7 and the FL ending
            // reads free.
            assertLicense(serials["SITE0000001AASL"], "サイトライセンス", "7");
            assertLicense(serials["SITE0000001AAFL"], "サイトライセンス", "フリー");
            // SITE0000999AAFL has no companion and falls back to count 1.
            assertLicense(serials["SITE0000999AAFL"], "サイトライセンス", "1");
        }

        [Fact]
        public void EncodedCountRules()
        {
            // Serials that share their first 8 characters are each other's companions; 99C expires
            // in December 2099 and 011 in January 2001.
            var serials = report(0,
                serial("PKGA:123499C:001X"),
                serial("SITE:123499C:105X"),
                serial("SITE:123499B:100X"),
                serial("LONE:123499C:105X"),
                serial("BADC:123499C:1XXX"),
                serial("SHORT"),
                serial("OLDS:1234011:105X"));

            // PKGA123499C001X has '0' at character 11, the package kind, so it expects a package
            // with count 1.
            assertLicense(serials["PKGA123499C001X"], "パッケージ", "1");
            // SITE123499C105X reads count "05" and has a companion sharing "SITE1234", so it
            // reports 5.
            assertLicense(serials["SITE123499C105X"], "サイトライセンス", "5");
            // Its companion reads "00" at characters 12-13 and month "B" (November), and it is
            // expected to be free.
            assertLicense(serials["SITE123499B100X"], "サイトライセンス", "フリー");
            assertLicense(serials["LONE123499C105X"], "サイトライセンス", "1");
            // Characters 12-13 "XX" are not digits, so the count is unreadable and the report
            // shows 0.
            assertLicense(serials["BADC123499C1XXX"], "サイトライセンス", "0");
            // "SHORT" is not in the 4:7:4 form, so every field is unreadable.
            assertLicense(serials["SHORT"], "パッケージ", "0");
            assertLicense(serials["OLDS1234011105X"], "サイトライセンス", "0");
            // OLDS1234011105X reads "01" and '1', January 2001, so it is expired and shows count 0
            // even though characters 12-13 read 5.
            Assert.Equal("期限切れ", (string)serials["OLDS1234011105X"].Attribute("expiredLicense"));
            Assert.Equal("有効期限内", (string)serials["PKGA123499C001X"].Attribute("expiredLicense"));
        }
    }
}

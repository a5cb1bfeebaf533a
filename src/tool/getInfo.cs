/*
 * Reads two product keys under HKLM\SOFTWARE. For each install directory found there, local or
 * network, it copies that install's inst_package.xml, license.xml and optional old_stdb_id.xml
 * into a subfolder of the working directory named by a symbol such as math_local, and writes an
 * annotated <symbol>_output.xml. writeXml matches each license package to a printable entry in
 * inst_package.xml and adds the item number, the name and, for each serial, the decrypted number,
 * license type, count and expiry text. The count rules depend on the serial file type that
 * STDBInstallInfo returns and on the layout of the decrypted 15-character serial.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using STDBInstallInfo;
using Microsoft.Win32;
using System.IO;

namespace tool
{
    public class getInfo
    {
        /// <summary>
        /// Handles the two products in a fixed order, each product's local directory before its
        /// network one. A missing key or value is skipped, and args is not read.
        /// </summary>
        public static void Main(string[] args)
        {
            //スタンドビィ数学
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Dorlania\StdbNeoMath");
            if (key != null)
            {
                // GetValue is checked for null first, so an absent value is skipped rather than
                // passed on as the empty default.
                if (key.GetValue("LocalInstallDir") != null)
                {
                    writeXml((string)key.GetValue("LocalInstallDir", ""), "math_local");
                }
                if (key.GetValue("NetInstallDir") != null)
                {
                    writeXml((string)key.GetValue("NetInstallDir", ""), "math_net");
                }
                // The handle is released before the same variable is reused for the second
                // product's key.
                key.Close();
            }

            //スタンドビィサイエンス
            key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Dorlania\StdbNeoScience");
            if (key != null)
            {
                if (key.GetValue("LocalInstallDir") != null)
                {
                    writeXml((string)key.GetValue("LocalInstallDir", ""), "science_local");
                }
                if (key.GetValue("NetInstallDir") != null)
                {
                    writeXml((string)key.GetValue("NetInstallDir", ""), "science_net");
                }
                key.Close();
            }
        }

        /// <summary>
        /// path is the installation folder and symbol names both the target subfolder and the
        /// output file prefix. Both inst_package.xml and license.xml must exist under Data, or
        /// nothing is copied or written.
        /// </summary>
        public static void writeXml(string path, string symbol)
        {

            // Source files live under path\Data, and old_stdb_id.xml sits one level deeper in
            // Data\Old. Paths are joined with a literal backslash, so path is used exactly as the
            // registry stores it.
            var instpackagepath = path + @"\Data\inst_package.xml";
            var licensepath = path + @"\Data\license.xml";
            var oldstdbidpath = path + @"\Data\Old\old_stdb_id.xml";

            // 編集するxmlファイルがなかったらreturn
            if (!File.Exists(instpackagepath) || !File.Exists(licensepath))
            {
                return;
            }
           
            // Both documents are parsed before anything is copied, so malformed XML throws here
            // and leaves the target folder untouched.
            XDocument originalInstallPackageDoc = XDocument.Load(instpackagepath);
            XDocument licenseDoc = XDocument.Load(licensepath);

            // Targets are relative to the process working directory. For example, symbol
            // math_local with working directory C:\w gives C:\w\math_local\inst_package.xml, and
            // C:\w\math_local_output.xml beside that folder.
            var instpackagetargetpath = Directory.GetCurrentDirectory() + @"\" + symbol + @"\inst_package.xml";
            var licensetargetpath = Directory.GetCurrentDirectory() + @"\" + symbol + @"\license.xml";
            var oldstdbidtargetpath = Directory.GetCurrentDirectory() + @"\" + symbol + @"\old_stdb_id.xml";
            var outputtargetpath = Directory.GetCurrentDirectory() + @"\" + symbol + @"_output.xml";

            // ファイルをコピー
            Directory.CreateDirectory(Directory.GetCurrentDirectory() + @"\" + symbol);
            if (File.Exists(instpackagepath))
            {
                // File.Copy without overwrite throws if the target exists, so the old copy is
                // deleted first.
                File.Delete(instpackagetargetpath);
            }

            File.Copy(instpackagepath, instpackagetargetpath);


            if (File.Exists(licensepath))
            {
                File.Delete(licensetargetpath);
            }
            File.Copy(licensepath, licensetargetpath);

            // Deleting a read-only file throws, hence the attribute reset. This runs even when the
            // install has no old_stdb_id.xml, so a copy left by an earlier run is removed.
            if (File.Exists(oldstdbidtargetpath))
            {
                // リードオンリーのファイルを削除するためのところ
                FileInfo fi = new FileInfo(oldstdbidtargetpath);
                fi.Attributes = FileAttributes.Normal;
                fi.Delete();
            }


            // old_stdb_id.xml is not among the files checked at the top, so it is copied only
            // when the install has one.
            if (File.Exists(oldstdbidpath))
            {
                File.Copy(oldstdbidpath, oldstdbidtargetpath);
            }
            if (File.Exists(outputtargetpath))
            {
                File.Delete(outputtargetpath);
            }
            // The raw license.xml is placed at the output path first and overwritten by the Save
            // at the end. If processing throws midway, this unannotated copy remains.
            File.Copy(licensepath, outputtargetpath);
            // フリーシリアルのigのxmlを作成するためのXML
            var freeLicenseDoc = new XDocument(
                new XElement("license"));

            // ファイルを持ってなかったら、スキップ
            if (originalInstallPackageDoc == null || licenseDoc == null)
            {
                return;
            }


            // ホントはいらないが. output.xmlにinfo.xmlからinstを取り出してライセンスxmlを作りたかったので、これは消さない。
            licenseDoc.Root.SetAttributeValue("inst", symbol);

            // 反映対象のライセンスXML内に、パッケージのエレメントを主軸にして回す。
            var packageElements = licenseDoc.Root.Element("packages").Elements("package");
            if (packageElements != null && packageElements.Count() > 0)
            {

                foreach (var packageElement in packageElements)
                {
                    // A package is annotated only if inst_package.xml has a package with the same
                    // Id whose print or asoldprint attribute is exactly "true". FirstOrDefault
                    // takes the first such match, and unmatched packages are written out
                    // unchanged.
                    var packageId = (string)packageElement.Attribute("Id");

                    // パッケージに対応するi9oの製品情報を探してくる
                    var originalInstallPackageElement = originalInstallPackageDoc.Root.Elements("package")
                                                            .Where(a => (string)a.Attribute("Id") == packageId && ((string)a.Attribute("print") == "true" || (string)a.Attribute("asoldprint") == "true"))
                                                            .FirstOrDefault();


                    // i9oの製品情報とドッキングできるやつだけ反映
                    if (originalInstallPackageElement != null)
                    {

                        // 反映に使うためにXMLの構成のタイプをしゅとくしておく
                        int serialFileType = STDBInstallInfo.InstallInfoXml.GetSerialNumberType(packageId, instpackagepath, oldstdbidpath);
                        
                        // serialFileType, read above from the source inst_package and old_stdb_id
                        // paths, picks the branch of the switch below: 1–3, 4 or any other value.
                        // ItemNo and MasterName are copied even when the package has no serials.
                        packageElement.SetAttributeValue("itemNo", (string)originalInstallPackageElement.Attribute("ItemNo"));
                        packageElement.SetAttributeValue("name", (string)originalInstallPackageElement.Attribute("MasterName"));

                        // シリアルが含まれているエレメントを探す。
                        var serialNumbersElement = packageElement.Element("serial_numbers");
                        // serialNumberStrings holds the decrypted text of every child element, not
                        // only serial_number ones, with empty results dropped. The query is
                        // deferred, so it decrypts again each time isValidSiteLisenseForNetwork
                        // enumerates it.
                        if (serialNumbersElement != null)
                        {
                            // サイトライセンスが有効なのか確認する
                            var serialNumberStrings = serialNumbersElement.Elements().Select(
                                                        serialNumber => new { serialNumber = serialNumber, numberString = getDecryptSerialNumber(serialNumber) }).Where(a => !string.IsNullOrEmpty(a.numberString))
                                                        .Select(a => a.numberString);

                            // data-serial-numberから必要分だけ取り出しXmlの構成に従ってつくる
                            foreach (var serialNumber in serialNumbersElement.Elements("serial_number"))
                            {
                                // シリアルは埋め込みから持ってきます。
                                var serialNumberString = getDecryptSerialNumber(serialNumber);
                                // numberstr holds the colon-free decrypted serial, which may be
                                // null or empty. expiredLicense is preset to the in-date text, and
                                // only the default branch can change it.
                                serialNumber.SetAttributeValue("numberstr", serialNumberString);

                                serialNumber.SetAttributeValue("expiredLicense", "有効期限内");

                                int type, amount;
                                // A missing or non-numeric type or count falls back to 0, which
                                // the branches below treat as unknown.
                                if (!int.TryParse((string)serialNumber.Attribute("type"), out type))
                                {
                                    type = 0;
                                }

                                // 基本的に11番以降でタイプが入っているが、なかった場合はデフォルトできっちりしはらう設定にしておく
                                if (!int.TryParse((string)serialNumber.Attribute("count"), out amount))
                                {
                                    amount = 0;
                                }


                                // amount ends as -1 for free, 0, or a positive count. After the
                                // switch it is written to licenseCnt.
                                switch (serialFileType)
                                {
                                    // カウントで運用してるとき
                                    case 1:
                                    case 2:
                                    case 3:
                                        // For file types 1–3 only the type attribute matters. Type
                                        // 1 is a site license that keeps its count (0 becomes 1),
                                        // type 2 is a free site license (-1), and anything else is
                                        // a package counted as 1.
                                        switch (type)
                                        {
                                            case 1:
                                                serialNumber.SetAttributeValue("licensetype", "サイトライセンス");
                                                if (amount == 0)
                                                {
                                                    amount = 1;
                                                }
                                                break;
                                            case 2:
                                                serialNumber.SetAttributeValue("licensetype", "サイトライセンス");
                                                amount = -1;
                                                break;
                                            default:
                                                // 分からない場合または0
                                                amount = 1;
                                                serialNumber.SetAttributeValue("licensetype", "パッケージ");
                                                break;
                                        }

                                        break;
                                    // Type 4 takes the license kind from the last two characters
                                    // of the 15-character decrypted serial.
                                    case 4:
                                        // タイプで運用してるとき
                                        
                                        // データが入っていないときと、正しいフォーマットじゃないとき
                                        if (string.IsNullOrEmpty(serialNumberString) || serialNumberString.Length != 15)
                                        {
                                            // A missing or wrong-length serial counts as 1 and
                                            // gets no licensetype attribute, because break leaves
                                            // the outer switch.
                                            amount = 1;
                                            break;
                                        }

                                        // Substring(13) takes characters 13 and 14, the two-letter
                                        // suffix.
                                        string end = serialNumberString.Substring(13);
                                        switch (end)
                                        {
                                            case "SL":
                                                // An SL serial is free only if it appears in the
                                                // fixed list in isSpecialFreeLicense. Otherwise
                                                // amount keeps the parsed count attribute, which may
                                                // be 0.
                                                if (isSpecialFreeLicense(serialNumberString))
                                                {
                                                    amount = -1;
                                                }
                                                serialNumber.SetAttributeValue("licensetype", "サイトライセンス");
                                                break;
                                            case "FL":
                                                amount = -1;
                                                serialNumber.SetAttributeValue("licensetype", "サイトライセンス");
                                                break;
                                            default:
                                                amount = 1;
                                                serialNumber.SetAttributeValue("licensetype", "パッケージ");
                                                break;
                                        }

                                        // Site results pass only if the network check finds a
                                        // sibling serial; otherwise amount is forced to 1. For
                                        // example, an FL serial with no other serial sharing its
                                        // first 11 characters ends with licenseCnt 1.
                                        if (amount == 1 || isValidSiteLisenseForNetwork(serialFileType, serialNumberString, serialNumberStrings))
                                        {
                                            // 問題ないので
                                            break;
                                        }

                                        // 追加で条件付けをして、ホントは0のライセンスを1にするけど。ネットワークで変なデータ作られて
                                        // ライセンス無効にならないように。ネットワークのシリアルのところと同じ。アップデートの時も使っているところ。
                                        amount = 1;
                                        break;
                                    // Any other file type takes the license kind from character 11
                                    // (zero-based) and the count from the serial itself.
                                    default:
                                        // ネットワーク1のとき
                                        // 下2桁がついたらサイトライセンスの運用になる

                                        if (serialNumberString == null || serialNumberString.Length <= 11 || serialNumberString.Substring(11, 1) == "0")
                                        {
                                            serialNumber.SetAttributeValue("licensetype", "パッケージ");
                                        }
                                        else
                                        {
                                            serialNumber.SetAttributeValue("licensetype", "サイトライセンス");
                                        }


                                        // データが入っていないときと、正しいフォーマットじゃないとき
                                        if (string.IsNullOrEmpty(serialNumberString) || serialNumberString.Length != 15)
                                        {
                                            // とりあえずゼロにしとく。
                                            amount = 0;
                                            // Unlike type 4, a malformed serial here gives 0, and
                                            // the expiry check is skipped.
                                            break;
                                        }

                                        // シリアルを分解してカウントを確認してサイトライセンスが有効か確認する
                                        var siteLicenseSerialNumberString = string.Format("{0}:{1}:{2}", serialNumberString.Substring(0, 4), serialNumberString.Substring(4, 7), serialNumberString.Substring(11));
                                        // The colon-free serial is split back into 4, 7 and 4
                                        // characters, so "ABCD1234567EFGH" becomes
                                        // "ABCD:1234567:EFGH". That is the form passed to the
                                        // library's count and expiry readers.
                                        var licenseNum = STDBInstallInfo.InstallInfoXml.GetLicenseCountFromSerialNumber(siteLicenseSerialNumberString);

                                        // A negative count means an unreadable serial and gives 0,
                                        // zero means free (-1), and a positive count is kept as
                                        // is.
                                        if (licenseNum < 0)
                                        {
                                            // シリアルコードがいかれてたときはスキップして結果的に0にする
                                            amount = 0;
                                        }
                                        else if (licenseNum == 0)
                                        {
                                            amount = -1;
                                        }
                                        else
                                        {
                                            amount = licenseNum;
                                        }

                                        // ネットワークシリアルが足りているか確認してライセンスがなかったらOSのまま常時1で認証してあげます
                                        if (amount == -1 || amount > 1)
                                        {
                                            // Only free or multi-seat results need the sibling
                                            // check, and failing it drops them to 1. For these
                                            // file types the check passes at once when character
                                            // 11 is '0'.
                                            if (!isValidSiteLisenseForNetwork(serialFileType, serialNumberString, serialNumberStrings))
                                            {
                                                amount = 1;
                                            }
                                        }

                                        // Expiry is applied last, so an expired serial ends at 0
                                        // whatever the count steps produced.
                                        if (expiredLicense(siteLicenseSerialNumberString))
                                        {
                                            amount = 0;
                                            serialNumber.SetAttributeValue("expiredLicense", "期限切れ");
                                        }
                                        break;
                                }
                                // -1 is written as the free text instead of a number.
                                if (amount == -1)
                                {
                                    serialNumber.SetAttributeValue("licenseCnt", "フリー");
                                }
                                else
                                {
                                    serialNumber.SetAttributeValue("licenseCnt", amount);
                                }
                            }
                        }
                    }
                }
            }

            // フリーライセンスの格納
            freeLicenseDoc.Root.Add(licenseDoc.Root);

            //　出力用のxmlの作成.
            freeLicenseDoc.Save(outputtargetpath);
        }

        

        /// <summary>
        /// シリアルナンバー複合化
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        private static string getDecryptSerialNumber(XElement serialNumber)
        {

            // When the library returns null or whitespace, that value is returned unchanged.
            // Otherwise every colon is removed, giving the fixed-position form that the length and
            // index checks in writeXml expect.
            var rt = STDBInstallInfo.InstallInfoXml.GetDecryptSerialNumber((string)serialNumber.Attribute("number"));

            if (!string.IsNullOrWhiteSpace(rt))
            {
                //// おまけ :　とったやつからいっつも抜いてるので抜いておく
                rt = rt.Replace(":", "");
            }

            return rt;
        }

        // 外から使いよう
        private static string getDecryptSerialNumber(string serialNumber)
        {

            // Same steps as the XElement overload, but takes the encrypted text directly instead
            // of reading the number attribute.
            var rt = STDBInstallInfo.InstallInfoXml.GetDecryptSerialNumber(serialNumber);

            if (!string.IsNullOrWhiteSpace(rt))
            {
                //// おまけ :　とったやつからいっつも抜いてるので抜いておく
                rt = rt.Replace(":", "");
            }

            return rt;
        }

        private int GetLicenseCountFromSerialNumber(string serialNumber)
        {
            return STDBInstallInfo.InstallInfoXml.GetLicenseCountFromSerialNumber(serialNumber);
        }

        private static bool expiredLicense(string serialNumber)
        {

            // Expects the colon-separated form built in writeXml. A year of 2000 or less, or month
            // 0, means no expiry.
            var year = STDBInstallInfo.InstallInfoXml.GetExpiringYearFromSerialNumber(serialNumber);
            var month = STDBInstallInfo.InstallInfoXml.GetExpiringMonthFromSerialNumber(serialNumber);
            if (year <= 2000 || month == 0)
            {
                // 数字が入ってなかったら無期限。
                return false;
            }

            // The serial stays valid through its whole expiry month, compared against local time.
            // With month 3 of year Y it is expired from April of Y, or in any year after Y.
            if (DateTime.Now.Year > year)
            {
                // 年が過ぎてる
                return true;
            }
            else if (DateTime.Now.Year == year)
            {
                // 同じ年だったら月を比較
                return (DateTime.Now.Month > month) ? true : false;
            }
            else
            {
                // 余裕
                return false;
            }

        }

        /// <summary>
        /// An exact, case-sensitive match against a fixed list of full 15-character serials. Only
        /// the SL branch of type 4 calls it.
        /// </summary>
        static bool isSpecialFreeLicense(string serialNumber)
        {
            // 本社の期間限定の1とるシリアル
            switch (serialNumber)
            {
                case "HMBS0802288CWSL":
                case "HMAS0801716CWSL":
                case "HMAS0800623CWSL":
                case "JMAS0701995CWSL":
                case "HMAS0701977CWSL":
                case "HMAS0800319CWSL":
                case "HMAS0800365CWSL":
                case "HMAS0802324CWSL":
                case "HMAS0802333CWSL":
                case "HMAS0802340CWSL":
                case "HMAS0802341CWSL":
                case "HMAS0802356CWSL":
                case "HMAS0801232CWSL":
                case "HMAS0801466CWSL":
                case "HMAS0801517CWSL":
                case "HMAS0801719CWSL":
                case "HMAS0801737CWSL":
                case "HMAS0801740CWSL":
                case "HMCS0800829CWSL":
                case "HMES0702084CWSL":
                case "HMES0801222CWSL":
                case "HMES0801369CWSL":
                case "HMES0802372CWSL":
                case "HMAS0800752CWSL":
                case "HMAS0800985CWSL":
                case "HCAS0800788CWSL":
                case "JMAS0800153CWSL":
                case "HPAS0800714CWSL":
                    return true;
                default:
                    return false;
            }
        }

        private static bool isValidSiteLisenseForNetwork(int serialNumberType, string numberString, IEnumerable<string> serialNumberStrings)
        {

            // rt starts false, so every path that does not set it reports an invalid site license.
            var rt = false;
            switch (serialNumberType)
            {
                case 1:
                case 2:
                case 3:
                    // Types 1–3 accept any serial without inspecting it.
                    rt = true;
                    break;
                // For type 4, a malformed serial fails, and any suffix other than SL or FL passes.
                case 4:
                    // データが入ってなかったらここから出て0人
                    if (string.IsNullOrEmpty(numberString) || numberString.Length != 15)
                    {
                        break;
                    }

                    // タイプがついてるかチェック
                    var end = numberString.Substring(13);
                    switch (end)
                    {
                        case "SL":
                        case "FL":

                            // A null list fails. Otherwise another serial must share the first 11
                            // characters (15 − 4) while not being identical, so a duplicate copy
                            // of the same serial does not count as a sibling.
                            if (serialNumberStrings == null)
                            {
                                break;
                            }

                            // ネットワーク以外のシリアルが1件以上登録されていたら有効なライセンスとする
                            // 検索に使うナンバー以外且つ、前からついているキーと日付と数以外が同じシリアルが1件以上登録されていたら有効なライセンスとする
                            rt = serialNumberStrings.Where(str => !String.Equals(str, numberString) && String.Compare(str, 0, numberString, 0, (numberString.Length - 4)) == 0)
                                                    .Any();
                            break;
                        default:
                            rt = true;
                            break;
                    }

                    break;
                default:
                    // For other types, a malformed serial fails and character 11 equal to '0'
                    // passes. Otherwise another serial must differ from this one yet share its
                    // first 8 characters (15 − 7).
                    if (!string.IsNullOrEmpty(numberString) && numberString.Length == 15)
                    {

                        // 後一桁しか確認しないので以前のパッケージには対応していません
                        if (numberString[11] == '0')
                        {
                            rt = true;
                        }
                        else if (serialNumberStrings != null)
                        {
                            // ネットワーク以外のシリアルが1件以上登録されていたら有効なライセンスとする
                            // 検索に使うナンバー以外且つ、前からついているキーと日付と数以外が同じシリアルが1件以上登録されていたら有効なライセンスとする
                            rt = serialNumberStrings.Where(str => !String.Equals(str, numberString) && String.Compare(str, 0, numberString, 0, (numberString.Length - 7)) == 0)
                                                    .Any();
                        }
                    }

                    break;
            }

            // The result is combined by the callers with amount: false turns a free or multi-seat
            // result into 1.
            return rt;

        }
    }
}

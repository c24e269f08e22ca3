/*
 * Wraps a hardware token reached through the native SKFApi calls behind the CryptInterface
 * methods, and each of those methods returns a string array whose element 0 is "true" or "false"
 * and whose element 1 holds a result or a message. Most public methods run the same chain on their
 * own: enumerate the device, connect, list the applications, open the first one, optionally verify
 * the PIN, list its containers, and disconnect before returning. An empty container list in the
 * first application selects the SM2 path, where private ECC helpers reopen the application named
 * "ECCASM2". Any other list selects the RSA path, which opens the listed container directly. File
 * signing and verification work on an MD5 digest built by GetFileHash. No state survives between
 * calls, because every handle lives in locals of the method that opened it.
 */
namespace PriviRa
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Holds no fields, so instances can be shared freely between calls, and each public method
    /// opens and closes its own device session. On a failure step only rtn[0] and rtn[1] are
    /// filled; any further slots of a larger array stay null.
    /// </summary>
    public class LM3000 : CryptInterface
    {
        /// <summary>
        /// Classifies the attached token only from the length that SKF_EnumDev writes back into
        /// uiLen, ignoring the call's return code. A length above 30 gives 2, a length from 1 to 18
        /// gives 1, and 0 or anything from 19 to 30 gives 0. For example, a written length of 25
        /// fails both tests and yields 0, while 12 yields 1.
        /// </summary>
        public int CheckKeyType()
        {
            bool bPresent = true;
            uint uintret = 0;
            // Starts at 256 as the buffer size offered, and is passed by reference so the call can
            // replace it; the tests below read the replaced value, not 256.
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);
            // Checked first, so any length over 30 returns 2 before the lower range is considered.
            if (uiLen > 30)
            {
                return 2;
            }
            else if ((uiLen <= 18) && (uiLen != 0))
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// 获取厂商信息和客户端版本信息
        /// </summary>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        public string[] GetVersion()
        {
            // Slot 0 carries "true" or "false" and slot 1 carries either an error message or the
            // client version string.
            string[] rtn = new string[2];
            uint uintret = 0;
            bool bPresent = true;
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();

            //枚举设备
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);
            this.messageOut("枚举设备", name, uintret);
            // Enumeration failure returns before any connection exists, so there is nothing to
            // disconnect here.
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举设备错误";
                return rtn;
            }

            //连接设备
            uint phDev = 0;
            // The device name written by enumeration is passed as a plain string, and phDev
            // receives the handle that every later call uses and that SKF_DisConnectDev must
            // release.
            uintret = SKFApi.SKF_ConnectDev(name.ToString(), ref phDev);
            this.messageOut("连接设备", uintret);
            // A failed connect leaves no handle open, so this branch returns without
            // disconnecting.
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "连接设备错误";
                return rtn;
            }

            //获取设备信息
            SKFApi.DEVINFO struDevInfo = new SKFApi.DEVINFO();
            // Only the return code of this query decides the outcome; the version reported to the
            // caller comes from the registry below.
            uintret = SKFApi.SKF_GetDevInfo(phDev, ref struDevInfo);
            this.messageOut("版本信息", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "版本信息错误";
                // The connection succeeded, so it is closed before this early return.
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //获取客户端版本
            rtn[0] = "true";
            Microsoft.Win32.RegistryKey cspKey;
            // Opens the provider entry under HKEY_LOCAL_MACHINE read-only; OpenSubKey returns null
            // when the key does not exist, which leads to the fallback version.
            cspKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography\\Defaults\\Provider\\Longmai mToken GM3000 CSP V1.1");
            object currentVer = null;
            if (cspKey != null)
            {
                // GetValue returns null when the CurrentVer value is missing, which also leads to
                // the fallback.
                currentVer = cspKey.GetValue("CurrentVer");
                cspKey.Close();
            }

            if (currentVer != null)
            {
                // Trim strips surrounding whitespace from the stored registry value before it is
                // returned.
                rtn[1] = currentVer.ToString().Trim();
            }
            else
            {
                // Fixed version string used whenever the key or its CurrentVer value is absent.
                rtn[1] = "2.1.17.227";
            }

            // Reached only after a successful connect, so this closes the session on the success
            // path.
            SKFApi.SKF_DisConnectDev(phDev);
            return rtn;
        }

        /// <summary>
        /// 获取密码方式
        /// </summary>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果：国密SM2非对称、非国密RSA非对称。</returns>
        public string[] GetEncryptMethod()
        {
            // Reports "SM2" or "RSA" from the container list of the first application, with no PIN
            // check, because only enumeration calls are made.
            string[] rtn = new string[2];
            uint uintret = 0;
            bool bPresent = true;
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();

            //枚举设备
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);
            this.messageOut("枚举设备", name, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举设备错误";
                return rtn;
            }

            //连接设备
            uint phDev = 0;
            uintret = SKFApi.SKF_ConnectDev(name.ToString(), ref phDev);
            this.messageOut("连接设备", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "连接设备错误";
                return rtn;
            }

            //枚举应用
            uiLen = 256;
            // The application list comes back as names separated by NUL bytes in a 256-byte
            // buffer. Decoding the whole buffer and splitting on "\0" yields the names followed by
            // empty strings from the zero padding; for example "A\0B\0\0..." splits into "A", "B",
            // "", and so on, so arrapp[0] is the first name.
            byte[] listapp = new byte[256];
            uintret = SKFApi.SKF_EnumApplication(phDev, listapp, ref uiLen);
            string app = System.Text.Encoding.UTF8.GetString(listapp);
            // The split runs before the return code is checked; on failure its result is simply
            // not used. IgnoreCase has no effect on a NUL pattern.
            string[] arrapp = Regex.Split(app, "\0", RegexOptions.IgnoreCase);
            this.messageOut("枚举应用", listapp, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //打开应用
            uint phApplication = 0;
            // Only the first application in the list is opened on this path.
            uintret = SKFApi.SKF_OpenApplication(phDev, arrapp[0], ref phApplication);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            // Goes in as the 256-byte buffer size and comes back as the length of the container
            // list; the branch below reads only that returned length.
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplication, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //如果遍历容器为0，则是SM2容器
            if (uclistconlen == 0)
            {
                // Only the returned length decides the answer, and the container names themselves
                // are never read.
                rtn[0] = "true";
                rtn[1] = "SM2";
            }
            else //否则是RSA容器
            {
                rtn[0] = "true";
                rtn[1] = "RSA";
            }

            // Both branches reach this single disconnect, because neither returns early.
            SKFApi.SKF_DisConnectDev(phDev);
            return rtn;
        }

        /// <summary>
        /// 获取证书信息
        /// </summary>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果：加密部分证书SN和证书有效期。</returns>
        public string[] GetCertInfo()
        {
            // On success the nine slots hold: [0] status, [1] device name, [2] the value of the
            // first subject component, [3] NotAfter, [4] the Base64 certificate, [5] "0", "2" or
            // "3", [6] the matched extension text, [7] NotBefore, [8] a serial number. Failure
            // paths fill only [0] and [1].
            string[] rtn = new string[9];
            uint uintret = 0;
            bool bPresent = true;
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();

            //枚举设备
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);
            this.messageOut("枚举设备", name, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举设备错误";
                return rtn;
            }

            //连接设备
            uint phDev = 0;
            uintret = SKFApi.SKF_ConnectDev(name.ToString(), ref phDev);
            this.messageOut("连接设备", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "连接设备错误";
                return rtn;
            }

            //枚举应用
            uiLen = 256;
            byte[] listapp = new byte[256];
            uintret = SKFApi.SKF_EnumApplication(phDev, listapp, ref uiLen);
            string app = System.Text.Encoding.UTF8.GetString(listapp);
            string[] arrapp = Regex.Split(app, "\0", RegexOptions.IgnoreCase);
            this.messageOut("枚举应用", listapp, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //打开应用
            uint phApplication = 0;
            uintret = SKFApi.SKF_OpenApplication(phDev, arrapp[0], ref phApplication);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplication, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            // When the first application has no containers, the method switches to the third entry
            // of the split list, arrapp[2]; for a list "A\0B\0C\0..." that is "C". The new handle
            // replaces phApplication, so the container calls below use the third application.
            if (uclistconlen == 0)
            {
                //打开应用
                phApplication = 0;
                uintret = SKFApi.SKF_OpenApplication(phDev, arrapp[2], ref phApplication);
                this.messageOut("打开应用", uintret);
                if (uintret != 0)
                {
                    rtn[0] = "false";
                    rtn[1] = "打开应用错误";
                    SKFApi.SKF_DisConnectDev(phDev);
                    return rtn;
                }

                //遍历容器
                listcon = new byte[256];
                uclistconlen = 256;
                uintret = SKFApi.SKF_EnumContainer(phApplication, listcon, ref uclistconlen);
                this.messageOut("遍历容器", uintret);
                if (uintret != 0)
                {
                    rtn[0] = "false";
                    rtn[1] = "遍历容器错误";
                    SKFApi.SKF_DisConnectDev(phDev);
                    return rtn;
                }
            }

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            // Decodes the whole 256-byte container list, trailing zero bytes included, and passes
            // it as the container name; with a single container this is that name followed by NUL
            // characters.
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            // The initial 256 is only a starting value; on success SKF_OpenContainer replaces it
            // with the container handle.
            uint phContainer = 256;
            uintret = SKFApi.SKF_OpenContainer(phApplication, szContainer, ref phContainer);
            this.messageOut("打开容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //导出证书
            uint pulCertLen = 4096;
            byte[] pbCert = new byte[4096];
            uintret = SKFApi.SKF_ExportCertificate(phContainer, true, pbCert, ref pulCertLen);
            // Trims the buffer to the written length before the status check, so the certificate
            // parser and the Base64 output see only the certificate bytes; a 1200-byte certificate
            // leaves pbCert at 1200 bytes.
            Array.Resize(ref pbCert, (int)pulCertLen);
            this.messageOut("导出证书", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "导出证书错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //获取证书实体
            X509Certificate2 cert = new X509Certificate2(pbCert);

            //返回证书信息
            rtn[0] = "true";
            // Slot 1 carries the device name from enumeration rather than a message.
            rtn[1] = name.ToString();
            // Drops the first three characters and then cuts at the first comma; for a subject
            // "CN=Example, O=Unit" this gives "Example, O=Unit" and then "Example". The subject
            // must contain a comma, because IndexOf returns -1 otherwise and Substring(0, -1)
            // throws.
            rtn[2] = cert.Subject.Substring(3);
            rtn[2] = rtn[2].Substring(0, rtn[2].IndexOf(','));
            // NotAfter is reported in local time, formatted with a 24-hour clock, for example
            // "2030-01-31 23:59:59".
            rtn[3] = cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss");
            // Base64 of the trimmed certificate bytes, so callers can rebuild the same DER data.
            rtn[4] = Convert.ToBase64String(pbCert);
            // These defaults remain when neither extension below is present.
            rtn[5] = "0";
            rtn[6] = "";

            // Each match overwrites both slot 5 and slot 6, so if both identifiers occur, the one
            // later in the extension list decides the result.
            for (int i = 0; i < cert.Extensions.Count; i++)
            {
                if (cert.Extensions[i].Oid.Value.Equals("1.2.86.11.7.3"))
                {
                    // Decodes the raw extension bytes as UTF-8 and drops the first two characters;
                    // raw bytes decoding to "xx123" yield "123".
                    string orgcode = Encoding.UTF8.GetString(cert.Extensions[i].RawData);
                    orgcode = orgcode.Substring(2);
                    rtn[5] = "3";
                    rtn[6] = orgcode;
                }

                if (cert.Extensions[i].Oid.Value.Equals("1.2.86.11.7.1"))
                {
                    // Handled the same way as the extension above, but this match marks slot 5 as
                    // "2".
                    string certtype = Encoding.UTF8.GetString(cert.Extensions[i].RawData);
                    certtype = certtype.Substring(2);
                    rtn[5] = "2";
                    rtn[6] = certtype;
                }
            }

            // Uses the same format as slot 3, so both validity bounds read alike.
            rtn[7] = cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss");
            // When the second identifier matched, the serial number comes from this certificate.
            // In every other case a second certificate is read through GetSM2CertInfo, which opens
            // its own connection while phDev here is still connected.
            if (rtn[5].Equals("2"))
            {
                // SerialNumber is the hexadecimal string form given by X509Certificate2.
                rtn[8] = cert.SerialNumber;
            }
            else
            {
                X509Certificate2 signCert = this.GetSM2CertInfo();
                rtn[8] = signCert.SerialNumber;
            }

            // Closes this method's own connection; GetSM2CertInfo has already closed the one it
            // opened.
            SKFApi.SKF_DisConnectDev(phDev);
            return rtn;
        }

        /// <summary>
        /// 证书登录
        /// </summary>
        /// <param name="keyPasswd">需登录的证书口令。</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        public string[] CertLogin(string keyPasswd)
        {
            // Checks a PIN against the first application only, makes no container or key calls,
            // and never calls messageOut.
            string[] rtn = new string[2];
            uint uintret = 0;
            bool bPresent = true;
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();

            //枚举设备
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举设备错误";
                return rtn;
            }

            //连接设备
            uint phDev = 0;
            uintret = SKFApi.SKF_ConnectDev(name.ToString(), ref phDev);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "连接设备错误";
                return rtn;
            }

            //枚举应用
            uiLen = 256;
            byte[] listapp = new byte[256];
            uintret = SKFApi.SKF_EnumApplication(phDev, listapp, ref uiLen);
            string app = System.Text.Encoding.UTF8.GetString(listapp);
            string[] arrapp = Regex.Split(app, "\0", RegexOptions.IgnoreCase);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //打开应用
            uint phApplication = 0;
            uintret = SKFApi.SKF_OpenApplication(phDev, arrapp[0], ref phApplication);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }
            // PIN type 1 is passed, the same value used by every PIN check in this class. The
            // retry count written back into puiRetryCount is not part of the result.
            uint puiRetryCount = 0;
            StringBuilder szPIN = new StringBuilder();
            szPIN.Append(keyPasswd);
            uintret = SKFApi.SKF_VerifyPIN(phApplication, 1, szPIN, ref puiRetryCount);
            // Both outcomes fall through to the single disconnect below, so a wrong PIN still
            // closes the session.
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "口令错误请重试";
            }
            else
            {
                rtn[0] = "true";
                rtn[1] = "口令正确";
            }

            SKFApi.SKF_DisConnectDev(phDev);
            return rtn;
        }

        /// <summary>
        /// 签名文件
        /// </summary>
        /// <param name="inputFile">待签名文件路径。</param>
        /// <param name="keyPasswd">证书口令。</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        public string[] SignFile(string inputFile, string keyPasswd)
        {
            // Signs the MD5 digest of a file with the token key. The result is the Base64
            // signature in slot 1, produced either by the RSA container of the first application
            // or by the SM2 helper.
            string[] rtn = new string[2];
            uint uintret = 0;
            bool bPresent = true;
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();

            //枚举设备
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);
            this.messageOut("枚举设备", name, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举设备错误";
                return rtn;
            }

            //连接设备
            uint phDev = 0;
            uintret = SKFApi.SKF_ConnectDev(name.ToString(), ref phDev);
            this.messageOut("连接设备", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "连接设备错误";
                return rtn;
            }

            //枚举应用
            uiLen = 256;
            byte[] listapp = new byte[256];
            uintret = SKFApi.SKF_EnumApplication(phDev, listapp, ref uiLen);
            string app = System.Text.Encoding.UTF8.GetString(listapp);
            string[] arrapp = Regex.Split(app, "\0", RegexOptions.IgnoreCase);
            this.messageOut("枚举应用", listapp, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //打开应用
            uint phApplication = 0;
            uintret = SKFApi.SKF_OpenApplication(phDev, arrapp[0], ref phApplication);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //PIN码验证
            uint puiRetryCount = 0;
            StringBuilder szPIN = new StringBuilder();
            szPIN.Append(keyPasswd);
            // The PIN is verified before any container is touched, so a wrong PIN stops the method
            // before any key use.
            uintret = SKFApi.SKF_VerifyPIN(phApplication, 1, szPIN, ref puiRetryCount);
            this.messageOut("PIN码验证", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "口令错误请重试";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplication, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //如果遍历容器为0，则是SM2容器
            if (uclistconlen == 0)
            {
                // Hands over the connected device and the first application's handle. The helper
                // reopens "ECCASM2" into its own copy of the handle and verifies the PIN again
                // there, while the disconnect stays here so it runs whatever the helper returns.
                rtn = this.ECCSignFile(phDev, phApplication, inputFile, keyPasswd);
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //否则是RSA容器

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            uint phContainer = 256;

            uintret = SKFApi.SKF_OpenContainer(phApplication, szContainer, ref phContainer);
            this.messageOut("打开容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            // GetFileHash returns a 16-byte MD5 digest, or null when the file cannot be opened or
            // read.
            byte[] inputBytes = this.GetFileHash(inputFile);
            if (inputBytes == null)
            {
                rtn[0] = "false";
                rtn[1] = "读取文件错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            // The signature buffer holds 128 bytes. It is not trimmed to signValueLength, so all
            // 128 bytes are Base64-encoded, which gives a 172-character string.
            byte[] signValue = new byte[128];
            uint signValueLength = 128;

            // The data signed is the digest itself, with length 16, not the file contents.
            uintret = SKFApi.SKF_RSASignData(phContainer, inputBytes, (uint)inputBytes.Length, signValue, ref signValueLength);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "文件签名错误";
            }
            else
            {
                rtn[0] = "true";
                rtn[1] = Convert.ToBase64String(signValue);
            }

            SKFApi.SKF_DisConnectDev(phDev);
            return rtn;
        }

        /// <summary>
        /// 验签文件
        /// </summary>
        /// <param name="inputFile">待验签文件路径。</param>
        /// <param name="signValue">验签值，Base64编码。</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        public string[] VerifyFile(string inputFile, string signValue)
        {
            // Checks a Base64 signature over the file's MD5 digest, using the public key exported
            // from the token. RSA and SM2 are chosen the same way as in SignFile, and no PIN is
            // needed.
            string[] rtn = new string[2];
            uint uintret = 0;
            bool bPresent = true;
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();

            //枚举设备
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);
            this.messageOut("枚举设备", name, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举设备错误";
                return rtn;
            }

            //连接设备
            uint phDev = 0;
            uintret = SKFApi.SKF_ConnectDev(name.ToString(), ref phDev);
            this.messageOut("连接设备", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "连接设备错误";
                return rtn;
            }

            //枚举应用
            uiLen = 256;
            byte[] listapp = new byte[256];
            uintret = SKFApi.SKF_EnumApplication(phDev, listapp, ref uiLen);
            string app = System.Text.Encoding.UTF8.GetString(listapp);
            string[] arrapp = Regex.Split(app, "\0", RegexOptions.IgnoreCase);
            this.messageOut("枚举应用", listapp, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //打开应用
            uint phApplication = 0;
            uintret = SKFApi.SKF_OpenApplication(phDev, arrapp[0], ref phApplication);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplication, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //如果遍历容器为0，则是SM2容器
            if (uclistconlen == 0)
            {
                // No PIN is passed, and ECCVerifyFile checks none.
                rtn = this.ECCVerifyFile(phDev, phApplication, inputFile, signValue);
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //否则是RSA容器

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            uint phContainer = 256;

            uintret = SKFApi.SKF_OpenContainer(phApplication, szContainer, ref phContainer);
            this.messageOut("打开容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //获取签名者实体
            byte[] pbBlob = new byte[300];
            uint pulBlobLen = 300;
            uintret = SKFApi.SKF_ExportPublicKey(phContainer, true, pbBlob, ref pulBlobLen);

            SKFApi.Struct_RSAPUBLICKEYBLOB struPubKey = new SKFApi.Struct_RSAPUBLICKEYBLOB();
            byte[] array = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                array[i] = pbBlob[i];
            }

            // BitConverter uses the machine's byte order, which is little-endian on common Windows
            // hardware; bytes 00 08 00 00 at offset 4 give a BitLen of 2048.
            struPubKey.AlgID = BitConverter.ToUInt32(array, 0);
            array = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                int j = i + 4;
                array[i] = pbBlob[j];
            }

            struPubKey.BitLen = BitConverter.ToUInt32(array, 0);
            array = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                int j = i + 8;
                array[i] = pbBlob[j];
            }

            // The modulus is copied as 256 raw bytes in blob order, with no reversal.
            struPubKey.Modulus = array;
            array = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                int j = i + 264;
                array[i] = pbBlob[j];
            }

            struPubKey.PublicExponent = array;

            // The digest is computed only after the key is parsed, so a missing file is reported
            // after the device work has been done.
            byte[] inputBytes = this.GetFileHash(inputFile);
            if (inputBytes == null)
            {
                rtn[0] = "false";
                rtn[1] = "读取文件错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            // FromBase64String throws FormatException on text that is not Base64; there is no
            // catch here, so the exception reaches the caller with the device still connected.
            byte[] valueBase64Decode = Convert.FromBase64String(signValue);

            // Verification is done through the device handle with the parsed key. Any nonzero
            // status, whether a bad signature or a call error, is reported as a verification
            // failure.
            uintret = SKFApi.SKF_RSAVerify(phDev, ref struPubKey, inputBytes, (uint)inputBytes.Length, valueBase64Decode, (uint)valueBase64Decode.Length);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "文件验签失败";
            }
            else
            {
                rtn[0] = "true";
                rtn[1] = "文件验签成功";
            }

            SKFApi.SKF_DisConnectDev(phDev);
            return rtn;
        }

        /// <summary>
        /// RSA算法加密对称密钥
        /// </summary>
        /// <param name="secretKey">原始对称密钥。</param>
        /// <param name="keyPasswd">证书口令。</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        public string[] RSAEncryptString(string secretKey, string keyPasswd)
        {
            // Encrypts a symmetric key string with the token's public key, after a PIN check, and
            // returns the ciphertext as Base64 in slot 1.
            string[] rtn = new string[2];
            uint uintret = 0;
            bool bPresent = true;
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();

            //枚举设备
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);
            this.messageOut("枚举设备", name, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举设备错误";
                return rtn;
            }

            //连接设备
            uint phDev = 0;
            uintret = SKFApi.SKF_ConnectDev(name.ToString(), ref phDev);
            this.messageOut("连接设备", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "连接设备错误";
                return rtn;
            }

            //枚举应用
            uiLen = 256;
            byte[] listapp = new byte[256];
            uintret = SKFApi.SKF_EnumApplication(phDev, listapp, ref uiLen);
            string app = System.Text.Encoding.UTF8.GetString(listapp);
            string[] arrapp = Regex.Split(app, "\0", RegexOptions.IgnoreCase);
            this.messageOut("枚举应用", listapp, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //打开应用
            uint phApplication = 0;
            uintret = SKFApi.SKF_OpenApplication(phDev, arrapp[0], ref phApplication);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //PIN码验证
            uint puiRetryCount = 0;
            StringBuilder szPIN = new StringBuilder();
            szPIN.Append(keyPasswd);
            uintret = SKFApi.SKF_VerifyPIN(phApplication, 1, szPIN, ref puiRetryCount);
            this.messageOut("PIN码验证", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "口令错误请重试";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplication, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //如果遍历容器为0，则是SM2容器
            if (uclistconlen == 0)
            {
                // The PIN was already checked on the first application; ECCEncryptString does not
                // ask for it again, so keyPasswd is not passed on.
                rtn = this.ECCEncryptString(phDev, phApplication, secretKey);
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //否则是RSA容器

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            uint phContainer = 256;

            uintret = SKFApi.SKF_OpenContainer(phApplication, szContainer, ref phContainer);
            this.messageOut("打开容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            // The output buffer offers 1024 bytes; the call writes the real ciphertext length back
            // into ulEncryptedDataLen.
            uint ulEncryptedDataLen = 1024;
            byte[] secretKeyEncryptValue = new byte[1024];

            // The length argument is fixed at 32 whatever the string's size, so secretKey should
            // encode to 32 UTF-8 bytes, for example 32 ASCII characters.
            uintret = SKFApi.SKF_RSAEncrypt(phContainer, true, Encoding.UTF8.GetBytes(secretKey), 32, secretKeyEncryptValue, ref ulEncryptedDataLen);
            // Trims the buffer to the written length; a 256-byte ciphertext becomes a
            // 344-character Base64 string.
            Array.Resize(ref secretKeyEncryptValue, (int)ulEncryptedDataLen);
            this.messageOut("加密数据", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "数字信封加密失败";
            }
            else
            {
                rtn[0] = "true";
                rtn[1] = Convert.ToBase64String(secretKeyEncryptValue);
            }

            SKFApi.SKF_DisConnectDev(phDev);
            return rtn;
        }

        /// <summary>
        /// RSA算法解密对称密钥
        /// </summary>
        /// <param name="encryptedKey">加密的对称密钥。</param>
        /// <param name="keyPasswd">证书口令。</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        public string[] RSADecryptString(string encryptedKey, string keyPasswd)
        {
            // Reverses RSAEncryptString: it decodes the Base64 ciphertext, decrypts it on the
            // token after a PIN check, and returns the plaintext as a UTF-8 string.
            string[] rtn = new string[2];
            uint uintret = 0;
            bool bPresent = true;
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();

            //枚举设备
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);
            this.messageOut("枚举设备", name, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举设备错误";
                return rtn;
            }

            //连接设备
            uint phDev = 0;
            uintret = SKFApi.SKF_ConnectDev(name.ToString(), ref phDev);
            this.messageOut("连接设备", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "连接设备错误";
                return rtn;
            }

            //枚举应用
            uiLen = 256;
            byte[] listapp = new byte[256];
            uintret = SKFApi.SKF_EnumApplication(phDev, listapp, ref uiLen);
            string app = System.Text.Encoding.UTF8.GetString(listapp);
            string[] arrapp = Regex.Split(app, "\0", RegexOptions.IgnoreCase);
            this.messageOut("枚举应用", listapp, uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "枚举应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //打开应用
            uint phApplication = 0;
            uintret = SKFApi.SKF_OpenApplication(phDev, arrapp[0], ref phApplication);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //PIN码验证
            uint puiRetryCount = 0;
            StringBuilder szPIN = new StringBuilder();
            szPIN.Append(keyPasswd);
            uintret = SKFApi.SKF_VerifyPIN(phApplication, 1, szPIN, ref puiRetryCount);
            this.messageOut("PIN码验证", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "口令错误请重试";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplication, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //如果遍历容器为0，则是SM2容器
            if (uclistconlen == 0)
            {
                // keyPasswd is passed on because the helper verifies the PIN again against
                // "ECCASM2".
                rtn = this.ECCDecryptString(phDev, phApplication, encryptedKey, keyPasswd);
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            //否则是RSA容器

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            uint phContainer = 256;

            uintret = SKFApi.SKF_OpenContainer(phApplication, szContainer, ref phContainer);
            this.messageOut("打开容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开容器错误";
                SKFApi.SKF_DisConnectDev(phDev);
                return rtn;
            }

            // The plaintext buffer holds 128 bytes; the call writes the real length back into
            // decryptedKeyLength.
            uint decryptedKeyLength = 128;
            // Throws FormatException on text that is not Base64, and there is no catch in this
            // method.
            byte[] encryptedKeyBase64Decode = Convert.FromBase64String(encryptedKey);
            byte[] decryptedKey = new byte[128];

            uintret = SKFApi.SKF_RSADecrypt(phContainer, true, encryptedKeyBase64Decode, (uint)encryptedKeyBase64Decode.Length, decryptedKey, ref decryptedKeyLength);
            // Trims to the written length so the string below carries no padding; 32 decrypted
            // ASCII bytes come back as a 32-character string.
            Array.Resize(ref decryptedKey, (int)decryptedKeyLength);
            this.messageOut("解密数据", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "数字信封解密失败，请插入正确的锁";
            }
            else
            {
                rtn[0] = "true";
                rtn[1] = Encoding.UTF8.GetString(decryptedKey);
            }

            SKFApi.SKF_DisConnectDev(phDev);
            return rtn;
        }

        /// <summary>
        /// ECC算法加密对称密钥
        /// </summary>
        /// <param name="phDev">设备句柄。</param>
        /// <param name="phApplicaion">应用句柄。</param>
        /// <param name="secretKey">原始对称密钥。</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        private string[] ECCEncryptString(uint phDev, uint phApplicaion, string secretKey)
        {
            // phApplicaion arrives by value and is overwritten with the "ECCASM2" handle, so the
            // caller's handle is unchanged. The method never disconnects, because the caller owns
            // the device session.
            string[] rtn = new string[2];
            uint uintret = 0;

            //打开应用
            uintret = SKFApi.SKF_OpenApplication(phDev, "ECCASM2", ref phApplicaion);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplicaion, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                return rtn;
            }

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            uint phContainer = 256;

            uintret = SKFApi.SKF_OpenContainer(phApplicaion, szContainer, ref phContainer);
            this.messageOut("打开容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开容器错误";
                return rtn;
            }

            //获取加密密钥实体
            byte[] pbBlob = new byte[300];
            uint pulBlobLen = 300;
            // Unlike the verification paths, which pass true, this export passes false. The call's
            // return code is not examined before the blob is parsed.
            uintret = SKFApi.SKF_ExportPublicKey(phContainer, false, pbBlob, ref pulBlobLen);

            // The ECC key blob is read at fixed offsets: bytes 0–3 BitLen, 4–67 the 64-byte X
            // coordinate, and 68–131 the 64-byte Y coordinate.
            SKFApi.Struct_ECCPUBLICKEYBLOB struPubKey = new SKFApi.Struct_ECCPUBLICKEYBLOB();
            byte[] array = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                array[i] = pbBlob[i];
            }

            struPubKey.BitLen = BitConverter.ToUInt32(array, 0);
            array = new byte[64];
            for (int i = 0; i < 64; i++)
            {
                int j = i + 4;
                array[i] = pbBlob[j];
            }

            struPubKey.XCoordinate = array;
            array = new byte[64];
            for (int i = 0; i < 64; i++)
            {
                int j = i + 68;
                array[i] = pbBlob[j];
            }

            struPubKey.YCoordinate = array;

            //使用公钥加密对称密钥
            SKFApi.Struct_ECCCIPHERBLOB cipherBlob = new SKFApi.Struct_ECCCIPHERBLOB();
            // The plaintext length is fixed at 32, as on the RSA path, so secretKey should encode
            // to 32 UTF-8 bytes.
            uintret = SKFApi.SKF_ExtECCEncrypt(phDev, ref struPubKey, Encoding.UTF8.GetBytes(secretKey), 32, ref cipherBlob);

            // Packs the cipher blob into 192 bytes: X at 0–63, Y at 64–127, HASH at 128–159, and
            // Cipher at 160–191. This gives a 256-character Base64 string, and ECCDecryptString
            // reads the same offsets back, so the two layouts must change together.
            byte[] rtnBase64Encode = new byte[64 + 64 + 32 + 32];
            for (int i = 0; i < 64; i++)
            {
                rtnBase64Encode[i] = cipherBlob.XCoordinate[i];
            }

            for (int i = 0; i < 64; i++)
            {
                int j = i + 64;
                rtnBase64Encode[j] = cipherBlob.YCoordinate[i];
            }

            for (int i = 0; i < 32; i++)
            {
                int j = i + 128;
                rtnBase64Encode[j] = cipherBlob.HASH[i];
            }

            for (int i = 0; i < 32; i++)
            {
                int j = i + 160;
                rtnBase64Encode[j] = cipherBlob.Cipher[i];
            }

            // The status is checked only after the copy, so packing happens whatever the result
            // was.
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "数字信封加密失败";
            }
            else
            {
                rtn[0] = "true";
                rtn[1] = Convert.ToBase64String(rtnBase64Encode);
            }

            return rtn;
        }


        /// <summary>
        /// ECC算法解密对称密钥
        /// </summary>
        /// <param name="phDev">设备句柄。</param>
        /// <param name="phApplicaion">应用句柄。</param>
        /// <param name="encryptedKey">加密的对称密钥。</param>
        /// <param name="keyPasswd">证书口令。</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        private string[] ECCDecryptString(uint phDev, uint phApplicaion, string encryptedKey, string keyPasswd)
        {
            // Decrypts the 192-byte packed ECC ciphertext made by ECCEncryptString, using the
            // "ECCASM2" application and its first container, after a PIN check.
            string[] rtn = new string[2];
            uint uintret = 0;

            //打开应用
            uintret = SKFApi.SKF_OpenApplication(phDev, "ECCASM2", ref phApplicaion);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                return rtn;
            }

            //PIN码验证
            uint puiRetryCount = 0;
            StringBuilder szPIN = new StringBuilder();
            szPIN.Append(keyPasswd);
            // PIN type 1 is checked against the reopened "ECCASM2" handle, not against the first
            // application checked by the caller.
            uintret = SKFApi.SKF_VerifyPIN(phApplicaion, 1, szPIN, ref puiRetryCount);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "口令错误请重试";
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplicaion, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                return rtn;
            }

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            uint phContainer = 256;

            uintret = SKFApi.SKF_OpenContainer(phApplicaion, szContainer, ref phContainer);
            this.messageOut("打开容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开容器错误";
                return rtn;
            }

            // The try covers the Base64 decode and every indexed copy. Text that is not Base64, or
            // that decodes to fewer than 192 bytes, throws and lands in the catch, which reports
            // the same message as a failed decryption.
            try
            {
                byte[] encryptedKeyBase64Decode = Convert.FromBase64String(encryptedKey);
                SKFApi.Struct_ECCCIPHERBLOB cipherBlob = new SKFApi.Struct_ECCCIPHERBLOB();
                byte[] array = new byte[64];
                for (int i = 0; i < 64; i++)
                {
                    array[i] = encryptedKeyBase64Decode[i];
                }

                cipherBlob.XCoordinate = array;
                array = new byte[64];
                for (int i = 0; i < 64; i++)
                {
                    int j = i + 64;
                    array[i] = encryptedKeyBase64Decode[j];
                }

                cipherBlob.YCoordinate = array;
                array = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    int j = i + 128;
                    array[i] = encryptedKeyBase64Decode[j];
                }

                cipherBlob.HASH = array;
                array = new byte[32];
                for (int i = 0; i < 32; i++)
                {
                    int j = i + 160;
                    array[i] = encryptedKeyBase64Decode[j];
                }

                cipherBlob.Cipher = array;
                // CipherLen matches the 32-byte plaintext length fixed in ECCEncryptString.
                cipherBlob.CipherLen = 32;

                // The output is 32 bytes and is decoded whole, without trimming to
                // decryptedKeyLength, so a shorter plaintext would come back with trailing NUL
                // characters.
                byte[] decryptedKey = new byte[32];
                uint decryptedKeyLength = 32;

                uintret = SKFApi.SKF_ECCPrvKeyDecryptEx(phContainer, 0, ref cipherBlob, decryptedKey, ref decryptedKeyLength);
                if (uintret != 0)
                {
                    rtn[0] = "false";
                    rtn[1] = "数字信封解密失败，请插入正确的锁";
                }
                else
                {
                    rtn[0] = "true";
                    rtn[1] = Encoding.UTF8.GetString(decryptedKey);
                }

                return rtn;
            }
            catch
            {
                rtn[0] = "false";
                rtn[1] = "数字信封解密失败，请插入正确的锁";

                return rtn;
            }
        }

        /// <summary>
        /// ECC算法签名文件
        /// </summary>
        /// <param name="phDev">设备句柄。</param>
        /// <param name="phApplicaion">应用句柄。</param>
        /// <param name="inputFile">待签名文件路径。</param>
        /// <param name="keyPasswd">证书口令。</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        private string[] ECCSignFile(uint phDev, uint phApplicaion, string inputFile, string keyPasswd)
        {
            // Signs the file digest with the first container of "ECCASM2" after its own PIN check,
            // and returns r and s packed as Base64. The caller keeps ownership of the device
            // connection.
            string[] rtn = new string[2];
            uint uintret = 0;

            //打开应用
            uintret = SKFApi.SKF_OpenApplication(phDev, "ECCASM2", ref phApplicaion);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                return rtn;
            }

            //PIN码验证
            uint puiRetryCount = 0;
            StringBuilder szPIN = new StringBuilder();
            szPIN.Append(keyPasswd);
            uintret = SKFApi.SKF_VerifyPIN(phApplicaion, 1, szPIN, ref puiRetryCount);
            this.messageOut("PIN码验证", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "口令错误请重试";
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplicaion, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                return rtn;
            }

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            uint phContainer = 256;

            uintret = SKFApi.SKF_OpenContainer(phApplicaion, szContainer, ref phContainer);
            this.messageOut("打开容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开容器错误";
                return rtn;
            }

            // A null digest means the file could not be read, and no signing is attempted.
            byte[] inputBytes = this.GetFileHash(inputFile);
            if (inputBytes == null)
            {
                rtn[0] = "false";
                rtn[1] = "读取文件错误";
                return rtn;
            }

            // Pads the 16-byte MD5 digest to 32 bytes, adding 16 zero bytes, so the data signed is
            // the digest followed by zeros; ECCVerifyFile pads the same way, so both sides sign
            // and check identical input.
            Array.Resize(ref inputBytes, 32);

            SKFApi.Struct_ECCSIGNATUREBLOB signBlob = new SKFApi.Struct_ECCSIGNATUREBLOB();
            uintret = SKFApi.SKF_ECCSignData(phContainer, inputBytes, (uint)inputBytes.Length, ref signBlob);

            // Packs r into bytes 0–63 and s into bytes 64–127, which gives a 172-character Base64
            // string; ECCVerifyFile splits at the same offsets.
            byte[] signValueBase64Encode = new byte[128];
            for (int i = 0; i < 64; i++)
            {
                signValueBase64Encode[i] = signBlob.r[i];
            }

            for (int i = 0; i < 64; i++)
            {
                int j = i + 64;
                signValueBase64Encode[j] = signBlob.s[i];
            }

            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "文件签名错误";
            }
            else
            {
                rtn[0] = "true";
                rtn[1] = Convert.ToBase64String(signValueBase64Encode);
            }

            return rtn;
        }

        /// <summary>
        /// ECC算法验签文件
        /// </summary>
        /// <param name="phDev">设备句柄。</param>
        /// <param name="phApplicaion">应用句柄。</param>
        /// <param name="inputFile">待验签文件路径。</param>
        /// <param name="signValue">验签值，Base64编码。</param>
        /// <returns>true代表执行成功；false代表执行失败；第二个参数表述结果。</returns>
        private string[] ECCVerifyFile(uint phDev, uint phApplicaion, string inputFile, string signValue)
        {
            // Rebuilds the ECC public key from the "ECCASM2" container and checks a packed r‑s
            // signature over the zero-padded digest, with no PIN step.
            string[] rtn = new string[2];
            uint uintret = 0;

            //打开应用
            uintret = SKFApi.SKF_OpenApplication(phDev, "ECCASM2", ref phApplicaion);
            this.messageOut("打开应用", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开应用错误";
                return rtn;
            }

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplicaion, listcon, ref uclistconlen);
            this.messageOut("遍历容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "遍历容器错误";
                return rtn;
            }

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            uint phContainer = 256;

            uintret = SKFApi.SKF_OpenContainer(phApplicaion, szContainer, ref phContainer);
            this.messageOut("打开容器", uintret);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "打开容器错误";
                return rtn;
            }

            byte[] inputBytes = this.GetFileHash(inputFile);
            if (inputBytes == null)
            {
                rtn[0] = "false";
                rtn[1] = "读取文件错误";
                return rtn;
            }

            // The same 32-byte zero padding as ECCSignFile, so a signature made there checks
            // against this input.
            Array.Resize(ref inputBytes, 32);

            //获取签名者实体
            byte[] pbBlob = new byte[300];
            uint pulBlobLen = 300;
            // Passes true, the same flag used by the RSA verification path, and parses the blob at
            // the same offsets as ECCEncryptString.
            uintret = SKFApi.SKF_ExportPublicKey(phContainer, true, pbBlob, ref pulBlobLen);

            SKFApi.Struct_ECCPUBLICKEYBLOB struPubKey = new SKFApi.Struct_ECCPUBLICKEYBLOB();
            byte[] array = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                array[i] = pbBlob[i];
            }

            struPubKey.BitLen = BitConverter.ToUInt32(array, 0);
            array = new byte[64];
            for (int i = 0; i < 64; i++)
            {
                int j = i + 4;
                array[i] = pbBlob[j];
            }

            struPubKey.XCoordinate = array;
            array = new byte[64];
            for (int i = 0; i < 64; i++)
            {
                int j = i + 68;
                array[i] = pbBlob[j];
            }

            struPubKey.YCoordinate = array;

            // The decoded signature must hold at least 128 bytes; a shorter one makes the indexed
            // copies below throw, and this method has no catch.
            byte[] valueBase64Decode = Convert.FromBase64String(signValue);
            SKFApi.Struct_ECCSIGNATUREBLOB sign = new SKFApi.Struct_ECCSIGNATUREBLOB();
            array = new byte[64];
            for (int i = 0; i < 64; i++)
            {
                array[i] = valueBase64Decode[i];
            }

            sign.r = array;
            array = new byte[64];
            for (int i = 0; i < 64; i++)
            {
                int j = i + 64;
                array[i] = valueBase64Decode[j];
            }

            sign.s = array;

            // Any nonzero status, whether a bad signature or a call error, is reported as a
            // verification failure.
            uintret = SKFApi.SKF_ECCVerify(phDev, ref struPubKey, inputBytes, (uint)inputBytes.Length, ref sign);
            if (uintret != 0)
            {
                rtn[0] = "false";
                rtn[1] = "文件验签失败";
            }
            else
            {
                rtn[0] = "true";
                rtn[1] = "文件验签成功";
            }

            return rtn;
        }

        /// <summary>
        /// 获取SM2证书
        /// </summary>
        /// <returns>SM2证书。</returns>
        private X509Certificate2 GetSM2CertInfo()
        {
            // Opens a separate connection, goes straight to the third application name, arrapp[2],
            // and its first container, then exports and parses the certificate. GetCertInfo calls
            // it while its own connection is still open.
            uint uintret = 0;
            bool bPresent = true;
            uint uiLen = 256;
            StringBuilder name = new StringBuilder();

            //枚举设备
            uintret = SKFApi.SKF_EnumDev(bPresent, name, ref uiLen);

            //连接设备
            uint phDev = 0;
            uintret = SKFApi.SKF_ConnectDev(name.ToString(), ref phDev);

            //枚举应用
            byte[] listapp = new byte[256];
            uiLen = 256;
            uintret = SKFApi.SKF_EnumApplication(phDev, listapp, ref uiLen);
            string app = System.Text.Encoding.UTF8.GetString(listapp);
            string[] arrapp = Regex.Split(app, "\0", RegexOptions.IgnoreCase);

            //打开应用
            uint phApplication = 0;
            // Uses the same index as the fallback in GetCertInfo, so both read the same
            // application.
            uintret = SKFApi.SKF_OpenApplication(phDev, arrapp[2], ref phApplication);

            //遍历容器
            byte[] listcon = new byte[256];
            uint uclistconlen = 256;
            uintret = SKFApi.SKF_EnumContainer(phApplication, listcon, ref uclistconlen);

            //打开容器
            StringBuilder szContainer = new StringBuilder();
            szContainer.Append(Encoding.UTF8.GetString(listcon));
            uint phContainer = 256;
            uintret = SKFApi.SKF_OpenContainer(phApplication, szContainer, ref phContainer);

            //导出证书
            uint pulCertLen = 4096;
            byte[] pbCert = new byte[4096];
            uintret = SKFApi.SKF_ExportCertificate(phContainer, true, pbCert, ref pulCertLen);
            // Trims the buffer to the written length so that only the certificate bytes are
            // parsed.
            Array.Resize(ref pbCert, (int)pulCertLen);

            //获取证书实体
            X509Certificate2 cert = new X509Certificate2(pbCert);
            // The device is disconnected before the parsed certificate is returned, so callers get
            // the certificate object without any open handle.
            SKFApi.SKF_DisConnectDev(phDev);
            return cert;
        }


        /// <summary>
        /// 响应建成功或失败
        /// </summary>
        /// <param name="message">方法描述。</param>
        /// <param name="uRtn">方法返回结果。</param>
        /// <returns>成功返回0，否则返回-1。</returns>
        private int messageOut(string message, uint uRtn)
        {
            // Maps an SKF status to 0 for zero and to -1 for anything else; the message argument
            // has no effect on the result.
            if (uRtn == 0)
            {
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// 响应建成功或失败
        /// </summary>
        /// <param name="message">方法描述。</param>
        /// <param name="name">变量。</param>
        /// <param name="uRtn">方法返回结果。</param>
        /// <returns>成功返回0，否则返回-1。</returns>
        private int messageOut(string message, StringBuilder name, uint uRtn)
        {
            // Only whether name is empty decides the result, and uRtn plays no part; a non-empty
            // name with a nonzero status still returns 0.
            if (name.ToString().Equals(string.Empty))
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// 响应建成功或失败
        /// </summary>
        /// <param name="message">方法描述。</param>
        /// <param name="name">变量。</param>
        /// <param name="uRtn">方法返回结果。</param>
        /// <returns>成功返回0，否则返回-1。</returns>
        private int messageOut(string message, byte[] name, uint uRtn)
        {
            // Only a null array gives -1; the callers in this class pass freshly allocated
            // buffers, so they receive 0.
            if (name == null)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// 响应建成功或失败
        /// </summary>
        /// <param name="message">方法描述。</param>
        /// <param name="name">变量。</param>
        /// <param name="uRtn">方法返回结果。</param>
        /// <returns>成功返回0，否则返回-1。</returns>
        private int messageOut(string message, uint name, uint uRtn)
        {
            // Returns -1 when either the value is zero or the status is nonzero; for example, name
            // 5 with status 0 returns 0.
            if ((name == 0) || (uRtn != 0))
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// 获取文件的MD5编码
        /// </summary>
        /// <param name="filePath">文件路径。</param>
        /// <returns>文件MD5编码。</returns>
        private byte[] GetFileHash(string filePath)
        {
            // Returns the 16-byte MD5 of the whole file stream. Any exception, such as a missing
            // file or denied access, is caught and turned into null, which the callers report as a
            // file-read error.
            try
            {
                FileStream file = System.IO.File.OpenRead(filePath);
                HashAlgorithm algorithm = new MD5CryptoServiceProvider();
                byte[] buffer = algorithm.ComputeHash(file);
                file.Close();
                file.Dispose();
                return buffer;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 转换byte数组为字符串
        /// </summary>
        /// <param name="byteDatas">byte数组。</param>
        /// <returns>Hex字符串。</returns>
        private string ToHexStrFromByte(byte[] byteDatas)
        {
            // Writes two uppercase hex digits per byte, so {0x0A, 0xFF} becomes "0AFF". Trim has
            // nothing to remove, since hex digits contain no whitespace.
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < byteDatas.Length; i++)
            {
                builder.Append(string.Format("{0:X2}", byteDatas[i]));
            }

            return builder.ToString().Trim();
        }
    }
}

// 北京CA（BJCA）客户端组件 XTXAppCOMLib.XTXAppClass 的替身（stand-in），不是 BJCA 的组件。
// 只有 BjCA 调用的成员。插入的锁是环境变量 XTXAPP_DEVICE 指向的目录（未设或不存在：没有锁），
// 目录名是设备序列号，每个子目录是一个容器，内有 sign.cer、sign.pfx、exchange.cer、exchange.pfx，
// .pfx 的口令就是锁口令。签名、验签、加解密都用 .NET 自带的 RSA 实做。
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace XTXAppCOMLib
{
    public class XTXAppClass
    {
        private RSA signKey;
        private RSA exchangeKey;

        /// <summary>
        /// 插入的锁所在目录，没有锁时为null
        /// </summary>
        private static string Device
        {
            get
            {
                string device = Environment.GetEnvironmentVariable("XTXAPP_DEVICE");
                return string.IsNullOrEmpty(device) || !Directory.Exists(device) ? null : device;
            }
        }

        public int GetDeviceCount()
        {
            return Device == null ? 0 : 1;
        }

        public string GetAllDeviceSN()
        {
            return Device == null ? "" : new DirectoryInfo(Device).Name + ";";
        }

        public string SOF_GetVersion()
        {
            return typeof(XTXAppClass).Assembly.GetName().Version.ToString();
        }

        public string SOF_GetUserList()
        {
            StringBuilder list = new StringBuilder();
            if (Device != null)
            {
                string[] containers = Directory.GetDirectories(Device);
                Array.Sort(containers, StringComparer.Ordinal);
                foreach (string container in containers)
                {
                    X509Certificate2 cert = new X509Certificate2(Path.Combine(container, "sign.cer"));
                    list.Append(cert.GetNameInfo(X509NameType.SimpleName, false) + "||" + Path.GetFileName(container) + "&&&");
                }
            }
            return list.ToString();
        }

        public string SOF_ExportUserCert(string containerName)
        {
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Device, containerName, "sign.cer")));
        }

        public string SOF_ExportExChangeUserCert(string containerName)
        {
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Device, containerName, "exchange.cer")));
        }

        /// <summary>
        /// 证书信息：11 有效期起，12 有效期至（yyyyMMddHHmmss），17 持有者CN
        /// </summary>
        public string SOF_GetCertInfo(string cert, int type)
        {
            X509Certificate2 x509 = Certificate(cert);
            switch (type)
            {
                case 11:
                    return x509.NotBefore.ToString("yyyyMMddHHmmss");
                case 12:
                    return x509.NotAfter.ToString("yyyyMMddHHmmss");
                case 17:
                    return x509.GetNameInfo(X509NameType.SimpleName, false);
                default:
                    return "";
            }
        }

        /// <summary>
        /// 证书扩展项的字符串值（去掉DER字符串的标记和长度），没有该扩展项时为""
        /// </summary>
        public string SOF_GetCertInfoByOid(string cert, string oid)
        {
            X509Extension extension = Certificate(cert).Extensions[oid];
            if (extension == null)
            {
                return "";
            }
            byte[] raw = extension.RawData;
            int header = (raw[1] & 0x80) == 0 ? 2 : 2 + (raw[1] & 0x7F);
            return Encoding.UTF8.GetString(raw, header, raw.Length - header);
        }

        public string SOF_GetCertEntity(string cert)
        {
            return Certificate(cert).SerialNumber;
        }

        /// <summary>
        /// 用口令打开容器的两个私钥，成功后才能签名和解密
        /// </summary>
        public bool SOF_Login(string containerName, string passwd)
        {
            try
            {
                signKey = new X509Certificate2(Path.Combine(Device, containerName, "sign.pfx"), passwd).GetRSAPrivateKey();
                exchangeKey = new X509Certificate2(Path.Combine(Device, containerName, "exchange.pfx"), passwd).GetRSAPrivateKey();
                return true;
            }
            catch (CryptographicException)
            {
                signKey = null;
                exchangeKey = null;
                return false;
            }
        }

        public string SOF_SignFile(string containerName, string inFile)
        {
            if (signKey == null)
            {
                return "";
            }
            byte[] signature = signKey.SignData(File.ReadAllBytes(inFile), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(signature);
        }

        public bool SOF_VerifySignedFile(string cert, string inFile, string signValue)
        {
            try
            {
                RSA publicKey = Certificate(cert).GetRSAPublicKey();
                return publicKey.VerifyData(File.ReadAllBytes(inFile), Convert.FromBase64String(signValue), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public string SOF_PubKeyEncrypt(string cert, string inData)
        {
            RSA publicKey = Certificate(cert).GetRSAPublicKey();
            return Convert.ToBase64String(publicKey.Encrypt(Encoding.UTF8.GetBytes(inData), RSAEncryptionPadding.Pkcs1));
        }

        public string SOF_PriKeyDecrypt(string containerName, string inData)
        {
            try
            {
                return Encoding.UTF8.GetString(exchangeKey.Decrypt(Convert.FromBase64String(inData), RSAEncryptionPadding.Pkcs1));
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static X509Certificate2 Certificate(string cert)
        {
            return new X509Certificate2(Convert.FromBase64String(cert));
        }
    }
}

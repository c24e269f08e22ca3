/*
 * Wraps one XTXAppCOMLib.XTXAppClass COM object behind CryptInterface and turns its certificate,
 * signing, verification and envelope calls into string arrays. The first entry of each array is
 * "true" or "false"; GetCertInfo returns nine entries and the other array methods return two.
 * Every method that needs a certificate first reads SOF_GetUserList and takes its identifier from
 * the first entry of that list, so all operations act on the same certificate. CertLogin, SignFile
 * and both RSA methods call SOF_Login with the given password before doing anything else, and a
 * rejected login is reported as a password error.
 */
using System;
using XTXAppCOMLib;

namespace PriviRa
{
    public class BjCA : CryptInterface
    {
        /// <summary>
        /// Created with the instance and used by every method, so all calls, including SOF_Login,
        /// go to this same COM object.
        /// </summary>
        XTXAppCOMLib.XTXAppClass xTXAppClass = new XTXAppCOMLib.XTXAppClass();

        /// <summary>
        /// 检测证书介质类型
        /// </summary>
        /// <returns></returns>
        public int CheckKeyType()
        {
            // The value from GetDeviceCount is returned unchanged, so the result is that count
            // rather than a separate type code.
            return xTXAppClass.GetDeviceCount();
        }

        /// <summary>
        /// 获取客户端组件版本
        /// </summary>
        /// <returns></returns>
        public string[] GetVersion()
        {
            string[] result = new string[2];
            // Always "true", because the version call's outcome isn't checked; result[1] carries
            // whatever SOF_GetVersion returns.
            result[0] = "true";
            result[1] = xTXAppClass.SOF_GetVersion();
            return result;
        }

        /// <summary>
        /// 获取证书支持的加解密方式
        /// </summary>
        /// <returns></returns>
        public string[] GetEncryptMethod()
        {
            string[] result = new string[2];
            // Fixed answer with no call into the component: this wrapper only reports RSA.
            result[0] = "true";
            result[1] = "RSA";
            return result;
        }

        /// <summary>
        /// 读取证书公钥信息
        /// </summary>
        /// <returns></returns>
        public string[] GetCertInfo()
        {
            // Nine slots: [0] success flag, [1] device serials, [2] and [8] certificate fields,
            // [3] and [7] reformatted timestamps, [4] exported certificate, [5] type code, [6]
            // type text. On failure every slot except [0] is an empty string.
            string[] result = new string[9];
            string vUserList = xTXAppClass.SOF_GetUserList();

            // IndexOf must be greater than zero, so both a list with no "&&&" and a list that
            // starts with "&&&" fall to the false branch.
            if(vUserList.IndexOf("&&&")>0)
            {
                //获取SIGNID
                string signCerSn = vUserList.Split(new char[] { '&', '&', '&' })[0];
                // The earlier Split on '&' keeps only the text before the first '&'. Splitting on
                // single '|' characters makes a "||" separator produce an empty middle piece:
                // "A||B" gives "A", "", "B", so index 2 is the text after the first "||".
                signCerSn = signCerSn.Split(new char[] { '|', '|' })[2];

                // certId holds the value returned by SOF_ExportExChangeUserCert, not the list
                // identifier. This exported value is what the later SOF_GetCertInfo,
                // SOF_GetCertInfoByOid and SOF_GetCertEntity calls receive and what result[4]
                // returns.
                string certId = xTXAppClass.SOF_ExportExChangeUserCert(signCerSn);
                result[0] = "true";
                // Semicolons are stripped, so several serials would be joined with no separator
                // between them.
                result[1] = xTXAppClass.GetAllDeviceSN().Replace(";", "");
                result[2] = xTXAppClass.SOF_GetCertInfo(certId, 17);
                string vDate = xTXAppClass.SOF_GetCertInfo(certId, 12);
                // ParseExact needs exactly the 14-digit yyyyMMddHHmmss form; any other text throws
                // FormatException out of this method instead of producing a false result.
                DateTime vDateTime = DateTime.ParseExact(vDate, "yyyyMMddHHmmss", null);
                result[3] = vDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                result[4] = certId;
                // Three OIDs are tried in order and the first non-empty value wins. Its first two
                // characters choose result[5] ("JJ" gives "4", "SF" gives "5", anything else "0"),
                // and the rest becomes result[6]. For example, "JJ123" yields "4" and "123".
                string certType = xTXAppClass.SOF_GetCertInfoByOid(certId, "1.2.156.112562.2.1.1.1");
                if (certType.Length > 0)
                {
                    if (certType.Substring(0, 2).Equals("JJ"))
                    {
                        result[5] = "4";
                    }
                    else if (certType.Substring(0, 2).Equals("SF"))
                    {
                        result[5] = "5";
                    }
                    else
                    {
                        result[5] = "0";
                    }
                    certType = certType.Substring(2);
                    result[6] = certType;
                }
                else
                {
                    // Reached only when the first OID gave an empty string; the same prefix
                    // mapping applies.
                    certType = xTXAppClass.SOF_GetCertInfoByOid(certId, "2.16.840.1.113732.2");
                    if (certType.Length > 0)
                    {
                        if (certType.Substring(0, 2).Equals("JJ"))
                        {
                            result[5] = "4";
                        }
                        else if (certType.Substring(0, 2).Equals("SF"))
                        {
                            result[5] = "5";
                        }
                        else
                        {
                            result[5] = "0";
                        }
                        certType = certType.Substring(2);
                        result[6] = certType;
                    }
                    else
                    {
                        // Last fallback; if this value is empty too, type code "0" and empty type
                        // text are returned.
                        certType = xTXAppClass.SOF_GetCertInfoByOid(certId, "1.2.156.112562.2.1.2.2");
                        if (certType.Length > 0)
                        {
                            if (certType.Substring(0, 2).Equals("JJ"))
                            {
                                result[5] = "4";
                            }
                            else if (certType.Substring(0, 2).Equals("SF"))
                            {
                                result[5] = "5";
                            }
                            else
                            {
                                result[5] = "0";
                            }
                            certType = certType.Substring(2);
                            result[6] = certType;
                        }
                        else
                        {
                            result[5] = "0";
                            result[6] = "";
                        }
                    }
                }

                result[7] = xTXAppClass.SOF_GetCertInfo(certId, 11);
                // Same conversion as result[3], reusing vDateTime; the raw text in result[7] is
                // overwritten with the formatted one.
                vDateTime = DateTime.ParseExact(result[7], "yyyyMMddHHmmss", null);
                result[7] = vDateTime.ToString("yyyy-MM-dd HH:mm:ss");
                result[8] = xTXAppClass.SOF_GetCertEntity(certId);

            }
            else 
            { 
                result[0] = "false";
                result[1] = "";
                result[2] = "";
                result[3] = "";
                result[4] = "";
                result[5] = "";
                result[6] = "";
                result[7] = "";
                result[8] = "";
            }
            return result;
        }

        /// <summary>
        /// 证书登录
        /// </summary>
        /// <param name="keyPasswd">锁口令</param>
        /// <returns></returns>
        public string[] CertLogin(string keyPasswd)
        {
            string[] result = new string[2];
            string vUserList = xTXAppClass.SOF_GetUserList();

            if(vUserList.IndexOf("&&&")>0)
            {
                string signCerSn = vUserList.Split(new char[] { '&', '&', '&' })[0];
                signCerSn = signCerSn.Split(new char[] { '|', '|' })[2];
                // Only the password is checked and no certificate operation follows, so "true"
                // just means SOF_Login accepted keyPasswd for the first listed certificate.
                if (xTXAppClass.SOF_Login(signCerSn, keyPasswd))
                {
                    result[0] = "true";
                    result[1] = "口令正确";
                }
                else
                {
                    result[0] = "false";
                    result[1] = "口令错误请重试";
                }
            }
            else
            {
                // Reached when the user list fails the same "&&&" test used by the other methods.
                result[0] = "false";
                result[1] = "获取不到证书信息";
            }
            
            return result;
        }

        /// <summary>
        /// 签名文件
        /// </summary>
        /// <param name="inputFile">文件路径</param>
        /// <param name="keyPasswd">锁口令</param>
        /// <returns></returns>
        public string[] SignFile(string inputFile, string keyPasswd)
        {
            string[] result = new string[2];
            string vUserList = xTXAppClass.SOF_GetUserList();

            if (vUserList.IndexOf("&&&") > 0)
            {
                string signCerSn = vUserList.Split(new char[] { '&', '&', '&' })[0];
                signCerSn = signCerSn.Split(new char[] { '|', '|' })[2];

                // Signing is attempted only after SOF_Login succeeds; a rejected password skips it
                // and returns the password message.
                if (xTXAppClass.SOF_Login(signCerSn, keyPasswd))
                {
                    string signValue = xTXAppClass.SOF_SignFile(signCerSn, inputFile);
                    // Whatever SOF_SignFile returns is passed back as result[1] with result[0] set
                    // to "true"; its content isn't examined here.
                    result[0] = "true";
                    result[1] = signValue;
                }
                else
                {
                    result[0] = "false";
                    result[1] = "口令错误请重试";
                }
            }
            else
            {
                result[0] = "false";
                result[1] = "获取不到证书信息";
            }

            return result;
        }

        /// <summary>
        /// 验证文件签名
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="signValue">签名值</param>
        /// <returns></returns>
        public string [] VerifyFile(string filePath, string signValue)
        {
            string[] result = new string[2];
            string vUserList = xTXAppClass.SOF_GetUserList();

            if (vUserList.IndexOf("&&&") > 0)
            {
                string signCerSn = vUserList.Split(new char[] { '&', '&', '&' })[0];
                signCerSn = signCerSn.Split(new char[] { '|', '|' })[2];
                // No login here. Verification uses SOF_ExportUserCert, whereas GetCertInfo and
                // RSAEncryptString export with SOF_ExportExChangeUserCert.
                string cerValue = xTXAppClass.SOF_ExportUserCert(signCerSn);
                //用签名证书验签
                if (xTXAppClass.SOF_VerifySignedFile(cerValue, filePath, signValue))
                {
                    // The outcome depends only on SOF_VerifySignedFile's boolean for the exported
                    // certificate, the file path and signValue.
                    result[0] = "true";
                    result[1] = "文件验签成功";
                }
                else
                {
                    result[0] = "false";
                    result[1] = "文件验签失败";
                }
            }
            else
            {
                result[0] = "false";
                result[1] = "获取不到证书信息";
            }
            return result;
        }

        /// <summary>
        /// RSA加密信封数据
        /// </summary>
        /// <param name="secretKey">原始对称密钥</param>
        /// <param name="keyPasswd">锁口令</param>
        /// <returns></returns>
        public string [] RSAEncryptString(string secretKey,string keyPasswd)
        {
            string[] result = new string[2];
            string vUserList = xTXAppClass.SOF_GetUserList();
            if (vUserList.IndexOf("&&&") > 0)
            {
                string enCerSn = vUserList.Split(new char[] { '&', '&', '&' })[0];
                enCerSn = enCerSn.Split(new char[] { '|', '|' })[2];

                // Although encryption uses the exported exchange certificate, a successful
                // SOF_Login is still required first, so a wrong password fails here.
                if(xTXAppClass.SOF_Login(enCerSn,keyPasswd))
                {
                    string enCertValue = xTXAppClass.SOF_ExportExChangeUserCert(enCerSn);
                    string encString = xTXAppClass.SOF_PubKeyEncrypt(enCertValue, secretKey);
                    // Length is the only success test: more than 10 characters counts as encrypted
                    // output, so an empty or short return, such as 8 characters, reports failure.
                    if (encString.Length > 10)
                    {
                        result[0] = "true";
                        result[1] = encString;
                    }
                    else
                    {
                        result[0] = "false";
                        result[1] = "数字信封加密失败";
                    }
                }
                else
                {
                    result[0] = "false";
                    result[1] = "口令错误请重试";
                }
            }
            else 
            {
                result[0] = "false";
                result[1] = "获取不到证书信息";
            }

            return result;
        }

        /// <summary>
        /// RSA解密信封数据
        /// </summary>
        /// <param name="encryptedKey">加密密钥</param>
        /// <param name="keyPasswd">锁口令</param>
        /// <returns></returns>
        public string[] RSADecryptString(string encryptedKey,string keyPasswd)
        {
            string[] result = new string[2];
            string vUserList = xTXAppClass.SOF_GetUserList();

            if (vUserList.IndexOf("&&&") > 0)
            {
                string deCerSn = vUserList.Split(new char[] { '&', '&', '&' })[0];
                deCerSn = deCerSn.Split(new char[] { '|', '|' })[2];
                if (xTXAppClass.SOF_Login(deCerSn, keyPasswd))
                {
                    // Decryption is addressed by the list identifier itself, not by an exported
                    // certificate.
                    string decString = xTXAppClass.SOF_PriKeyDecrypt(deCerSn, encryptedKey);
                    // Only a result of exactly 32 characters is accepted; 31 or 33 characters,
                    // like an empty string, are reported as a failure that suggests the wrong
                    // device is inserted.
                    if (decString.Length == 32)
                    {
                        result[0] = "true";
                        result[1] = decString;
                    }
                    else
                    {
                        result[0] = "false";
                        result[1] = "数字信封解密失败，请插入正确的锁";
                    }
                }
                else
                {
                    result[0] = "false";
                    result[1] = "口令错误请重试";
                }
            }
            else
            {
                result[0] = "false";
                result[1] = "获取不到证书信息";
            }
            return result;
        }
    }
}

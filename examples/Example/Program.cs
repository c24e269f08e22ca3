/*
 * Chooses a hardware key implementation from the first argument, then calls its interface methods
 * in a fixed sequence and prints each result. Every call returns a string array whose first
 * element is "true" or "false". On success the second element carries the value: the signature
 * from SignFile feeds VerifyFile, and the ciphertext from RSAEncryptString feeds RSADecryptString.
 */
using System;
using PriviRa;

namespace Example
{
    /// <summary>
    /// 示例：用BJCA锁或龙脉GM3000锁依次调用CryptInterface的各个接口，失败的写入PriviraErrorlog.txt
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            CryptInterface key = null;
            // Exactly four arguments are needed; any other count or key name prints usage and
            // exits with 1.
            if (args.Length == 4 && args[0] == "bjca")
            {
                key = new BjCA();
            }
            else if (args.Length == 4 && args[0] == "lm3000")
            {
                key = new LM3000();
            }
            else
            {
                Console.WriteLine("用法：mono Example.exe <bjca|lm3000> <PIN> <file> <32-character key>");
                return 1;
            }

            string keyPasswd = args[1];
            string inputFile = args[2];
            Console.WriteLine("CheckKeyType: " + key.CheckKeyType());
            Print("GetVersion", key.GetVersion());
            Print("GetEncryptMethod", key.GetEncryptMethod());
            Print("GetCertInfo", key.GetCertInfo());
            Print("CertLogin", key.CertLogin(keyPasswd));
            // VerifyFile runs only when signing succeeded, since signValue[1] is the signature.
            string[] signValue = Print("SignFile", key.SignFile(inputFile, keyPasswd));
            if (signValue[0] == "true")
            {
                Print("VerifyFile", key.VerifyFile(inputFile, signValue[1]));
            }
            // The fourth argument is encrypted here, and decryption is attempted only on success.
            string[] encryptedKey = Print("RSAEncryptString", key.RSAEncryptString(args[3], keyPasswd));
            if (encryptedKey[0] == "true")
            {
                Print("RSADecryptString", key.RSADecryptString(encryptedKey[1], keyPasswd));
            }
            // Returns 0 even when calls failed; failures show only in the output and the log.
            return 0;
        }

        /// <summary>
        /// 打印一次调用的结果，失败时写错误日志
        /// </summary>
        static string[] Print(string method, string[] result)
        {
            Console.WriteLine(method + ": " + string.Join(" | ", result));
            // Only the exact value "false" is logged, with result[1] taken as the error message.
            if (result[0] == "false")
            {
                Log.errorLog(method + ": " + result[1]);
            }
            return result;
        }
    }
}

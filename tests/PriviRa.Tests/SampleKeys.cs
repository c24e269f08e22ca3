/*
 * Provides the fixtures for the key tests: a fixed PIN and secret key, full paths under the keys
 * folder, and Plug. Plug selects a key by writing its folder to an environment variable and
 * returns the matching implementation, and the last Plug call wins.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// 替身读取环境变量，测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriviRa.Tests
{
    /// <summary>
    /// stubs/make-keys.sh 生成的样例锁（仓库根目录下的 keys/）
    /// </summary>
    static class SampleKeys
    {
        public const string Pin = "123456";
        public const string SecretKey = "0123456789ABCDEF0123456789ABCDEF";

        public static string Folder(string name)
        {
            // BaseDirectory is an output folder such as
            // tests/PriviRa.Tests/bin/Debug/<framework>/, and five .. steps climb from it to the
            // repository root.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../keys", name));
        }

        /// <summary>
        /// 插入样例锁：BJ开头的是BJCA锁，其余是GM3000锁；不存在的目录即没有锁
        /// </summary>
        public static CryptInterface Plug(string name)
        {
            // BJ-absent also starts with BJ, so it gives BjCA with a folder that does not exist.
            if (name.StartsWith("BJ"))
            {
                Environment.SetEnvironmentVariable("XTXAPP_DEVICE", Folder(name));
                return new BjCA();
            }
            Environment.SetEnvironmentVariable("MTOKEN_DEVICE", Folder(name));
            return new LM3000();
        }

        public static X509Certificate2 Certificate(string path)
        {
            return new X509Certificate2(Folder(path));
        }

        /// <summary>
        /// 待签名的临时文件
        /// </summary>
        public static string NewFile()
        {
            // GetTempFileName creates an empty file, which is then overwritten with fixed text.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "PriviRa 待签名文件");
            return file;
        }
    }
}

/*
 * Appends timestamped messages to a text file in the working directory, which is read once when
 * the class first loads. errorLog passes messages to WriteLog, which writes a time line, the
 * message and a blank line.
 */
using System;
using System.Linq;
using System.IO;

namespace PriviRa
{
    public class Log
    {
        private static int fileSize;//文件最大存储/字节
        private static String fileLogPath;//日志路径

        static Log()
        {
            // 2097152 bytes is 2 × 1024 × 1024, that is 2 MiB.
            fileSize = 2097152;//默认log文本大小为2M

            fileLogPath = System.IO.Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar;//默认log文本路径：程序当前路径
        }

        public static void errorLog(String Message)
        {
            WriteLog("PriviraErrorlog.txt", Message);
        }

        private static void WriteLog(string LogFileName, string Message)
        {
            if (!Directory.Exists(fileLogPath))
            {
                Directory.CreateDirectory(fileLogPath);
            }

            FileInfo fi = new FileInfo(fileLogPath + LogFileName);
            // The size is checked before writing, so the file can pass the limit by one entry
            // before the next call deletes it.
            if (fi.Exists && fi.Length > fileSize)//超过指定大小就删除重新写
            {
                fi.Delete();
            }

            // Append mode also recreates the file after it has been deleted.
            FileStream fs = new FileStream(fileLogPath + LogFileName, FileMode.Append);
            StreamWriter swr = new StreamWriter(fs);

            try
            {
                swr.WriteLine("时间:" + DateTime.Now.ToString());
                swr.WriteLine(Message);
                swr.WriteLine();
                swr.Flush();
            }
            finally
            {
                swr.Close();
                swr = null;
                fs.Close();
                fs = null;
            }

        }
    }
}

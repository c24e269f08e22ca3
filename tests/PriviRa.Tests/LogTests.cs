/*
 * Checks that Log.errorLog appends to PriviraErrorlog.txt in the current directory and restarts it
 * once it exceeds 2 MB.
 */
using System.IO;
using Xunit;

namespace PriviRa.Tests
{
    public class LogTests
    {
        [Fact]
        public void ErrorLog_AppendsInTheCurrentDirectory_AndStartsAfreshPast2MB()
        {
            string logFile = Path.Combine(Directory.GetCurrentDirectory(), "PriviraErrorlog.txt");
            // 2097153 is 2 × 1024 × 1024 + 1 bytes, one over the limit.
            File.WriteAllText(logFile, new string('x', 2097153));
            Log.errorLog("签名失败");
            Log.errorLog("验签失败");
            string text = File.ReadAllText(logFile);
            Assert.DoesNotContain("x", text);
            Assert.Contains("签名失败", text);
            Assert.Contains("验签失败", text);
        }
    }
}

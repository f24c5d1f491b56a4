using System.Text.Json;

namespace BridaZo.Browser.Extension.Tests
{
    public class MessageLoopTests
    {
        [Fact]
        public void AnswersEachFramedRequestWithItsNonceUntilInputEnds()
        {
            Host.AllowTestOrigin();
            var answers = Host.Run(
                new { action = "GetHostDetails", nonce = "1" },
                new { action = "NoSuchAction", nonce = "2" },
                new { action = "NoSuchAction", text = "echo me", nonce = "3" },
                new { action = "exit", nonce = "4" });

            Assert.Equal(new[] { "1", "2", "3", "4" }, answers.Select(a => a.GetProperty("nonce").GetString()));
            Assert.Equal(1, answers[0].GetProperty("status_cd").GetInt32());
            var details = JsonDocument.Parse(answers[0].GetProperty("result").GetString()).RootElement;
            Assert.Equal("Win.NET6", details.GetProperty("SDHostType").GetString());
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), details.GetProperty("SDHostVersion").GetString());
            Assert.Equal("SDHost Error: Action 'NoSuchAction' Not supported on Windows (.NET Host) Platform.", answers[1].GetProperty("result").GetString());
            Assert.Equal("SDHost Error: echo me", answers[2].GetProperty("result").GetString());
            Assert.Equal("SDHost Error: exit", answers[3].GetProperty("result").GetString());
        }
    }
}

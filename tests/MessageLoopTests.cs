/*
 * Checks the host's framing loop. Each request is a 4-byte length followed by UTF-8 JSON, each
 * answer carries back the request's nonce, and a failed request does not end the loop. The second
 * test splits a large frame across two writes and joins the next frame to its tail.
 */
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
            // An unknown action without a text field gets a not-supported error.
            Assert.Equal("SDHost Error: Action 'NoSuchAction' Not supported on Windows (.NET Host) Platform.", answers[1].GetProperty("result").GetString());
            // With a text field, the error carries that text instead.
            Assert.Equal("SDHost Error: echo me", answers[2].GetProperty("result").GetString());
            Assert.Equal("exit", answers[3].GetProperty("result").GetString());
            Assert.Equal(1, answers[3].GetProperty("status_cd").GetInt32());
        }

        [Fact]
        public void AMessageInSeveralPiecesOrFollowedAtOnceByTheNextIsReadWhole()
        {
            Host.AllowTestOrigin();
            // Each "é € " is 4 characters but 7 UTF-8 bytes (2 + 1 + 3 + 1), so the text is 8000
            // characters and 14000 bytes, and the frame length counts the bytes.
            string text = string.Concat(Enumerable.Repeat("é € ", 2000));
            byte[] frames = Host.Frame(new { action = "NoSuchAction", text, nonce = "1" }).Concat(Host.Frame(new { action = "GetHostDetails", nonce = "2" })).ToArray();
            using (var host = Host.Start())
            {
                var stdin = host.StandardInput.BaseStream;
                // The first write holds the 4-byte header and only part of the JSON, and the pause
                // gives the host time to read that piece before the rest arrives.
                stdin.Write(frames, 0, 100);
                stdin.Flush();
                Thread.Sleep(500);
                // The rest of the first frame and the whole second frame arrive in one write, so
                // the host must stop at the declared length and keep the remaining bytes for the
                // next message.
                stdin.Write(frames, 100, frames.Length - 100);
                stdin.Flush();
                var first = Host.ReadAnswer(host.StandardOutput.BaseStream);
                var second = Host.ReadAnswer(host.StandardOutput.BaseStream);
                stdin.Close();
                host.WaitForExit(60000);

                Assert.Equal("SDHost Error: " + text, first?.GetProperty("result").GetString());
                Assert.Equal("2", second?.GetProperty("nonce").GetString());
            }
        }
    }
}

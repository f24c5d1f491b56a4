using System.Diagnostics;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BridaZo.Browser.Extension.Tests
{
    /// <summary>
    /// Runs the built host under Mono the way a browser does: origin argument, framed JSON both ways.
    /// HOME is the temporary folder that tests/run sets for the whole run.
    /// </summary>
    public static class Host
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "../../../.."));
        /// <summary>The program in its own build folder, beside the native stand-ins and the token library link</summary>
        public static readonly string Exe = Path.Combine(Repo, "src/bin/Debug/net48/BridaZo.Browser.Extension.exe");
        public static readonly string SettingsFile = Program.UserSettingsFile;

        /// <summary>The host started as the browser starts it, its standard input and output redirected</summary>
        public static Process Start() => Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\" chrome-extension://glghokcicpikglmflbbelbgeafpijkkf/")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(Exe)
        });

        /// <summary>Requests in one host run; a Func&lt;JsonElement, object&gt; makes its request from the answer before it.</summary>
        public static List<JsonElement> Run(params object[] requests)
        {
            var answers = new List<JsonElement>();
            using (var host = Start())
            using (new Timer(_ => host.Kill(), null, 90000, Timeout.Infinite)) // a dialog that nothing answers
            {
                var stdin = host.StandardInput.BaseStream;
                var stdout = host.StandardOutput.BaseStream;
                foreach (var item in requests)
                {
                    byte[] frame = Frame(item is Func<JsonElement, object> next ? next(answers.Last()) : item);
                    stdin.Write(frame, 0, frame.Length);
                    stdin.Flush();
                    JsonElement? answer = ReadAnswer(stdout);
                    if (answer == null)
                        break;
                    answers.Add(answer.Value);
                }
                stdin.Close();
                if (!host.WaitForExit(60000))
                    host.Kill();
            }
            return answers;
        }

        /// <summary>One request; the answer's result, asserting its status.</summary>
        public static string Ask(object request, int status = 1)
        {
            var answer = Assert.Single(Run(request));
            string result = answer.GetProperty("result").GetString();
            Assert.True(status == answer.GetProperty("status_cd").GetInt32(), result);
            return result;
        }

        /// <summary>A request from the allowed test origin: the action with the fields of an anonymous object</summary>
        public static Dictionary<string, object> Request(string action, object fields = null)
        {
            var request = fields == null ? new Dictionary<string, object>() : JsonSerializer.SerializeToElement(fields).EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value);
            request["action"] = action;
            request["origin"] = "https://portal.example";
            return request;
        }

        public static void WriteSettings(object settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
        }

        /// <summary>Settings in which the test origin is always allowed and no update check is due.</summary>
        public static void AllowTestOrigin() => WriteSettings(new
        {
            UpdateCheckedOn = DateTime.Now,
            AllowedSites = new[] { new { Origin = "https://portal.example" } }
        });

        /// <summary>Once the host shows the window with this title, focuses it and runs these xdotool commands (Xvfb).</summary>
        public static Task InDialog(string title, string commands) => Task.Run(() =>
        {
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", $"search --sync --onlyvisible --name \"^{title}$\" windowfocus --sync %1 sleep 1 {commands}") { UseShellExecute = false }))
                xdotool.WaitForExit(60000);
        });

        public static string SubjectAltNames(Org.BouncyCastle.Pkcs.Pkcs10CertificationRequest csr) => Org.BouncyCastle.Asn1.X509.GeneralNames.GetInstance(
            csr.GetRequestedExtensions().GetExtensionParsedValue(Org.BouncyCastle.Asn1.X509.X509Extensions.SubjectAlternativeName)).ToString();

        /// <summary>A request (JSON text, or an object to serialize) framed as the browser frames it, its text in UTF-8 unescaped</summary>
        public static byte[] Frame(object request)
        {
            byte[] data = Encoding.UTF8.GetBytes(request as string ?? JsonSerializer.Serialize(request, Tools.RelaxedJsonEscaping));
            return BitConverter.GetBytes(data.Length).Concat(data).ToArray();
        }

        /// <summary>The next framed answer, null once the host has ended</summary>
        public static JsonElement? ReadAnswer(Stream stdout)
        {
            byte[] header = ReadExactly(stdout, 4);
            return header == null ? null : JsonDocument.Parse(ReadExactly(stdout, BitConverter.ToInt32(header, 0))).RootElement.Clone();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;
            return buffer;
        }
    }
}

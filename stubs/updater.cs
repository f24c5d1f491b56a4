/*
 * Stand-in for the maker's updater, PELVINORAutoUpdate.NET.exe, which CheckForUpdate starts from the
 * program folder with the update's download link: built by the build into the program folder. It
 * downloads the link into the program folder and answers on the named pipe
 * "BridaZo.Ext.Win.NET.Update" with "Success..." or the error. Installing is the maker's own business
 * and is not done.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;

class Updater
{
    static void Main(string[] args)
    {
        string outcome;
        try
        {
            byte[] update = new HttpClient().GetByteArrayAsync(args[0]).Result;
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(new Uri(args[0]).LocalPath));
            File.WriteAllBytes(file, update);
            outcome = "Success: update downloaded to " + file;
        }
        catch (Exception ex)
        {
            outcome = "Update download failed: " + ex.GetBaseException().Message;
        }
        using (var pipe = new NamedPipeClientStream(".", "BridaZo.Ext.Win.NET.Update", PipeDirection.Out))
        using (var writer = new StreamWriter(pipe))
        {
            pipe.Connect(60000);
            writer.Write(outcome);
        }
    }
}

/*
 * Serves files from a source folder, and can build a requested file first by running a sibling
 * script with a ".bat" or ".make" suffix. IsFile reports a path as present when either the file or
 * one of those scripts exists, so files that have not been generated yet can still be found.
 * OpenFile runs the script on every open and then reads the file from disk. A script that exits
 * with a non-zero code is logged and raises an exception, so the file is never opened.
 */
using Ease;
using System.IO;
using System.Text;

namespace Obvolio.Network
{
    public class FileSystemProviderWithMake : FileSystemProvider
    {
        public FileSystemProviderWithMake(string sourceFolder) 
            : base(sourceFolder)
        {
        }

        public override bool IsFile(string path)
        {
            // For example, "app.js" counts as a file when only "app.js.make" exists.
            return base.IsFile(path) || base.IsFile(path + ".bat") || base.IsFile(path + ".make");
        }

        public override Stream OpenFile(string path)
        {
            if (base.IsFile(path+".bat") || base.IsFile(path+".make"))
            {
                // This runs before base.OpenFile so that the stream reads the freshly built
                // output.
                ExecuteScript(path);
            }

            return base.OpenFile(path);
        }
        
        void ExecuteScript(string path)
        {
            var p = new System.Diagnostics.Process();
            var outputStringBuilder = new StringBuilder();

            string fileWithToken;
            if (IsFile(path+".bat"))
            {
                // A ".bat" script takes precedence over a ".make" script when both exist.
                fileWithToken = "\"" + System.IO.Path.Combine(SourceFolder, path+".bat") + "\"";
            }
            else
            {
                // For example, with path "app" and source folder "/web", this produces: make
                // --file="/web/app.make".
                fileWithToken = "make --file=\"" + System.IO.Path.Combine(SourceFolder, path+".make") + "\"";
            }

            try
            {
                p.StartInfo.FileName = System.OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh";
                p.StartInfo.WorkingDirectory = SourceFolder;
                // For sh, inner quotes are escaped so the whole command stays one -c argument,
                // e.g. -c "make --file=\"/web/app.make\"".
                p.StartInfo.Arguments = System.OperatingSystem.IsWindows() ? "/C \"" + fileWithToken + "\"" : "-c \"" + fileWithToken.Replace("\"", "\\\"") + "\"";
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.EnableRaisingEvents = false;
                // Standard output and standard error go to one builder, so the log shows them
                // interleaved in arrival order.
                p.OutputDataReceived += (sender, eventArgs) => outputStringBuilder.AppendLine(eventArgs.Data);
                p.ErrorDataReceived += (sender, eventArgs) => outputStringBuilder.AppendLine(eventArgs.Data);
                p.Start();
                // The asynchronous reads can only begin after Start. They drain both pipes, so a
                // chatty script cannot block on a full buffer.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();
                var output = outputStringBuilder.ToString();
                if (p.ExitCode != 0)
                {
                    Obvolio.Core.Log.WriteError($"Executing {fileWithToken} failed with {p.ExitCode}\n{output}");
                    throw new System.InvalidOperationException($"Failed to execute '{fileWithToken}' - check log for details");
                }
                Obvolio.Core.Log.WriteLine($"Executed {fileWithToken} successfully\n{output}");
            }
            finally
            {
                p.Close();
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
using Obvolio.Core;
using Obvolio.Ports;
using Xunit;

namespace Obvolio.Tests
{
    // The recorder of the running application recording into a recording set
    public class RecorderTests
    {
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "obvolio-recorder-" + Guid.NewGuid().ToString("N"));

        public RecorderTests()
        {
            ObvolioApp.Instance = TestApp.App;
        }

        [Fact]
        public void Explore()
        {
            var app = TestApp.App;
            Directory.CreateDirectory(Folder);
            var setFile = Path.Combine(Folder, "Gig.obvolioRecSet");
            File.WriteAllText(setFile, "{\"recordingFolder\":" + Newtonsoft.Json.JsonConvert.ToString(Path.Combine(Folder, "Takes")) +
                ",\"recordingFilename\":\"Take $(###)\",\"counter\":7,\"recordPorts\":[\"in:midi:Main Keyboard\",\"in:audio:Main Microphone\"]}");
            string info = TestApp.Run(() =>
            {
                app.Recorder.MinimumRecordingLength = 0;
                var ok = app.OpenRecordingSet(setFile, false);
                var s = "ok=" + ok + " can=" + app.Recorder.CanStartRecording + " ports=" + string.Join(",", app.Recorder.RecordPorts);
                app.Recorder.StartRecording();
                var port = (EnvironmentMidiInputPort)app.Environment.MidiInputPorts.First(x => x.Name == "Main Keyboard");
                app.Environment.MidiInjector.Inject(port.LoopMuxer, true, MidiEvent.MakeNoteOn(0, 60, 100));
                return s;
            });
            Thread.Sleep(300);
            info += TestApp.Run(() => " rec=" + app.Recorder.IsRecording);
            TestApp.Run(() => app.Recorder.StopRecording());
            Thread.Sleep(300);
            info += TestApp.Run(() => " rec=" + app.Recorder.IsRecording + " n=" + app.RecordingSet.Recordings.Count + " counter=" + app.RecordingSet.Counter + " files=" + string.Join(",", Directory.Exists(Path.Combine(Folder, "Takes")) ? Directory.GetFiles(Path.Combine(Folder, "Takes")).Select(Path.GetFileName) : new string[0]));
            TestApp.Run(() => app.CloseRecordingSet());
            info += "\n" + File.ReadAllText(setFile);
            File.WriteAllText("/tmp/h/out3.txt", info);
        }
    }
}

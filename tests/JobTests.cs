/*
 * Each test runs the plug-in through the start program as a user would: Session writes a model,
 * feeds command names and dialog answers as input, and the test checks the console output or the
 * files left behind. Export writes a .bip scene through the save dialog, Render sends to the live
 * target chosen with Session.SetLive and resends only what changed, and Help hands its page to the
 * program named in BROWSER.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace DorveLio.Tests
{
    /// <summary>
    /// One test a job, through the start as a user runs it.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartLoadsThePlugInAndRunsTypedCommands()
        {
            string model = Session.WriteModel(true);
            // The input is the command name, then the save dialog's answer (the model path with a
            // .bip extension), then a name no command has, which RunScript reports as unknown.
            string output = Session.Run(model, "DorveLio6Export\n" + Path.ChangeExtension(model, "bip") + "\nNoSuchCommand\n");

            Assert.StartsWith("Command: ", output);
            Assert.Contains("Unknown command: NoSuchCommand", output);
            // The command ran through the plug-in instance that the start created: it now holds
            // the state of the model's two layers.
            Assert.Equal(2, DorveLioCommand.DorveLioPlugin.Instance.layerDatas.Count);
        }

        [Fact]
        public void ExportWritesTheSceneAndACancelWritesNothing()
        {
            string model = Session.WriteModel(true);
            string folder = Path.GetDirectoryName(model);
            // Only the command name is given, so the dialog reads the end of input, ShowDialog
            // returns false, and the command reports Failure with no file written; "[Part.bip]" is
            // the dialog's default file name.
            string output = Session.Run(model, "DorveLio6Export\n");
            Assert.Contains("[Part.bip]: ", output);
            Assert.Contains("Failure", output);
            Assert.Empty(Directory.GetFiles(folder, "*.bip"));

            // The answer has no extension, yet Scene.bip is read next, so the command adds it.
            Session.Run(model, "DorveLio6Export\n" + Path.Combine(folder, "Scene") + "\n");
            string[] lines = File.ReadAllLines(Path.Combine(folder, "Scene.bip"));
            Assert.Equal("setMeterScale 1000", lines[0]);
            Assert.Equal("closeFile", lines[lines.Length - 1]);
            Assert.Equal(new string[] { "beginCamera Top", "beginCamera Perspective", "beginCamera Detail" },
                         Array.FindAll(lines, l => l.StartsWith("beginCamera ")));
            Assert.Equal(new string[] { "beginGroup Part", "beginGroup Walls", "beginGroup Box", "beginGroup Plate",
                                        "beginGroup Glass", "beginGroup Tile", "beginGroup Glass" },
                         Array.FindAll(lines, l => l.StartsWith("beginGroup ")));
            Assert.Contains("beginTriangleObject Box", lines);
            Assert.Contains("beginNURBSObject Box", lines);
            Assert.Contains("addVertices [0 0 0 1 0 0 1 1 0 0 1 0] 12", lines);
            Assert.Equal("Walls:10:20:30", Session.MaterialOf(lines, "beginNURBSObject Box"));
            Assert.Equal("Color:255:0:0", Session.MaterialOf(lines, "beginNURBSObject Glass"));
        }

        [Fact]
        public void RenderNeedsDorveLioAndResendsOnlyWhatChanged()
        {
            string model = Session.WriteModel(true);
            // With no live target set, Render fails with a connection error.
            Session.SetLive(null);
            string output = Session.Run(model, "DorveLio6Render\n");
            Assert.Contains("A connection error occurred", output);
            Assert.Contains("Failure", output);

            string live = Path.Combine(Path.GetDirectoryName(model), "live.txt");
            Session.SetLive(live);
            // The second Render in the same session finds nothing changed: it sends wasEmpty 0 and
            // groups with no objects in them.
            Session.Run(model, "DorveLio6Render\nDorveLio6Render\n");
            Session.SetLive(null);

            string[] sends = Session.Sends(live);
            Assert.Equal(2, sends.Length);
            Assert.StartsWith("setMeterScale 1000\nsetActiveCam Detail\nconnect Part\nwasEmpty 1\n", sends[0]);
            Assert.Contains("beginTriangleObject Tile", sends[0]);
            Assert.Contains("beginNURBSObject Plate", sends[0]);
            Assert.Contains("wasEmpty 0\n", sends[1]);
            Assert.Contains("beginGroup Tile\nendGroup\n", sends[1]);
            Assert.DoesNotContain("Object ", sends[1]);
        }

        [Fact]
        [System.Runtime.Versioning.SupportedOSPlatform("linux")]
        public void HelpHandsTheHelpPageToTheBrowser()
        {
            string model = Session.WriteModel(true);
            string record = Path.Combine(Path.GetDirectoryName(model), "url.txt");
            string browser = Path.Combine(Path.GetDirectoryName(model), "browser.sh");
            File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > " + record + "\n");
            File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("BROWSER", browser);

            Assert.Contains("Success", Session.Run(model, "DorveLio6Help\n"));
            // The system's opener runs the browser on its own time.
            for (int wait = 0; wait < 100 && !File.Exists(record); ++wait)
            {
                Thread.Sleep(100);
            }
            // echo ends the URL with a newline, hence the trailing "\n".
            Assert.Equal("https://help.example/wiki/display/KP/Rhinoceros\n", File.ReadAllText(record));
        }
    }
}

using System;
using System.IO;
using Xunit;
using static IXVEVO.Vision.Utils.FWFlash.Tests.StandIn;

namespace IXVEVO.Vision.Utils.FWFlash.Tests
{
    /// <summary>
    /// The README's example run: out of date, install, then up to date.
    /// </summary>
    public class ExampleTests
    {
        [Fact]
        public void Example_ChecksInstallsAndChecksAgain()
        {
            using (StandIn s = new StandIn())
            {
                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                Console.SetOut(output);
                try
                {
                    Assert.Equal(0, Example.Program.Main(new[] { s.Folder }));
                    Assert.Contains("Dock Controller: packaged 1.2.0.0, installed 1.0.0.0, " + Text("OutOfDate"), output.ToString());
                    Assert.Equal(0, Example.Program.Main(new[] { s.Folder, "install" }));
                    Assert.Contains("Dock Hub: packaged 2.1.0.0, installed 2.1.0.0, " + Text("Installed"), output.ToString());
                    // Clearing the buffer here means the last two checks can only match what the
                    // third run prints.
                    output.GetStringBuilder().Clear();
                    Assert.Equal(0, Example.Program.Main(new[] { s.Folder }));
                    Assert.Contains("Dock Controller: packaged 1.2.0.0, installed 1.2.0.0, " + Text("UpToDate"), output.ToString());
                    Assert.Contains("Status: " + Text("Status_NoOutOfDate"), output.ToString());
                }
                finally
                {
                    // Restoring the console in finally keeps a failing assertion from leaving
                    // later tests writing into this buffer.
                    Console.SetOut(console);
                }
            }
        }
    }
}

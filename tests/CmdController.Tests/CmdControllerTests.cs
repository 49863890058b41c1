using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Xunit;

namespace CmdController.Tests
{
    /// <summary>
    /// Runs the built program as a user does, against the Test Gateway stand-in on 127.0.0.1:3422.
    /// The tests share that port, so they stay in this one class, whose tests xunit runs one at a time.
    /// </summary>
    public class CmdControllerTests
    {
        private static Process Start(string dll, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            return Process.Start(info);
        }

        private static (int, string) Run(params string[] args)
        {
            using (Process program = Start("CmdController.dll", args))
            {
                string error = program.StandardError.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, error);
            }
        }

        // A bounded wait, so that a message that never arrives fails the test instead of hanging it.
        private static string NextLine(Process gateway)
        {
            Task<string> line = gateway.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(TimeSpan.FromSeconds(20)), "the gateway printed nothing");
            return line.Result;
        }

        private static void WithGateway(Action<Process> test)
        {
            using (Process gateway = Start("TestGateway.dll"))
            {
                try
                {
                    Assert.StartsWith("Test Gateway stand-in listening", NextLine(gateway));
                    test(gateway);
                }
                finally
                {
                    // Waiting for the exit frees the port for the next test.
                    gateway.Kill();
                    gateway.WaitForExit();
                }
            }
        }

        // One type for each count of extra fields that Main's switch knows.
        [Theory]
        [InlineData("Order Pending")]
        [InlineData("OrderUpdate Acknowledged", "notes")]
        [InlineData("OrderUpdate ECCDelay", "late délivery", "12.50")]
        [InlineData("Order Rejected", "1", "E42", "bad address", "high")]
        [InlineData("OrderUpdate Committed", "notes", "2026-12-13", "0123", "1 High St", "APT9")]
        [InlineData("TroubleReport StatusUpdate", "mfl", "notes", "RI1", "MB1", "C1", "cleared", "9.99")]
        public void SendsEveryFieldInOrder(string type, params string[] extras)
        {
            WithGateway(gateway =>
            {
                (int code, string error) = Run(new[] { "127.0.0.1", type, "ORD1", "CAR1" }.Concat(extras).ToArray());
                Assert.Equal("", error);
                Assert.Equal(0, code);
                Assert.Equal(string.Join(" | ", new[] { "0", "UpdateMessage", type, "ORD1", "CAR1" }.Concat(extras)), NextLine(gateway));
            });
        }

        [Fact]
        public void ResolvesHostName()
        {
            WithGateway(gateway =>
            {
                Assert.Equal((0, ""), Run("localhost", "Amend Pending", "ORD2", "CAR2", "wrong date"));
                Assert.Equal("0 | UpdateMessage | Amend Pending | ORD2 | CAR2 | wrong date", NextLine(gateway));
            });
        }

        [Fact]
        public void AnswersWrongInput()
        {
            (int code, string error) = Run("127.0.0.1", "Order Pending", "ORD3");
            Assert.Equal(1, code);
            Assert.StartsWith("Usage: ", error);

            // A host name over 255 characters is refused before any lookup leaves the machine.
            (code, error) = Run(new string('a', 300), "Order Pending", "ORD3", "CAR3");
            Assert.Equal(1, code);
            Assert.StartsWith("Error with server address: ", error);

            WithGateway(gateway =>
            {
                (code, error) = Run("127.0.0.1", "TroubleReport StatusUPdate", "ORD3", "CAR3");
                Assert.Equal(1, code);
                Assert.StartsWith("Invalid message: TroubleReport StatusUPdate", error);
                Assert.Contains("\"TroubleReport StatusUpdate\" mfl notes", error);

                (code, error) = Run("127.0.0.1", "OrderUpdate ECCDelay", "ORD3", "CAR3", "notes");
                Assert.Equal((1, "Too few fields for message: OrderUpdate ECCDelay"), (code, error.TrimEnd()));

                // Connections are taken one after another, so had either of those sent anything,
                // it would be printed before this message.
                Run("127.0.0.1", "Cancel Pending", "ORD4", "CAR4");
                Assert.Equal("0 | UpdateMessage | Cancel Pending | ORD4 | CAR4", NextLine(gateway));
            });

            (code, error) = Run("127.0.0.1", "Order Pending", "ORD5", "CAR5");
            Assert.Equal(1, code);
            Assert.StartsWith("Unable to connect to Test Gateway - ", error);
            Assert.NotEqual(0, int.Parse(error.Substring("Unable to connect to Test Gateway - ".Length)));
        }
    }
}

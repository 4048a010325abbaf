/*
 * Tests InstrumentCommand as a unit: the order of events around Execute, how reply callbacks are
 * split between the first reply and every reply, what HandleEnd signals, and the timeout that
 * fires when no reply arrives.
 */
using System.Collections.Generic;
using System.Threading;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    public class InstrumentCommandTests
    {
        [Fact]
        public void ExecuteRaisesExecutingRunsTheActionThenRaisesCommandSent()
        {
            var order = new List<string>();
            var command = new InstrumentCommand(new CommandInformation(CommandType.Init, "INIT"), () => order.Add("action"));
            command.Executing += (s, e) => order.Add("executing");
            command.CommandSent += (s, e) => order.Add("sent");

            command.Execute();

            // Executing is raised before the action runs, and CommandSent after it.
            Assert.Equal(new[] { "executing", "action", "sent" }, order);
            Assert.Equal(CommandType.Init, command.CommandType);
        }

        [Fact]
        public void RepliesRunTheFirstReplyActionOnceAndTheReplyActionForEach()
        {
            var first = 0;
            var replies = new List<IResponse>();
            // FirstReplyAction runs only on the first reply, while ReplyAction receives every
            // reply in order.
            var command = new InstrumentCommand(new CommandInformation(), () => { }) { FirstReplyAction = () => first++, ReplyAction = replies.Add };
            var one = new BaseResponse();
            var two = new BaseResponse();

            command.ReplyReceived(one);
            command.ReplyReceived(two);

            Assert.Equal(1, first);
            Assert.Equal(new IResponse[] { one, two }, replies);
        }

        [Fact]
        public void HandleEndReleasesTheBlockerAndRaisesExecutedWithItsValues()
        {
            var command = new InstrumentCommand(new CommandInformation(), () => { });
            InstrumentCmdEventArgs args = null;
            command.Executed += (s, e) => args = (InstrumentCmdEventArgs)e;

            command.HandleEnd(true, true, 42);

            // WaitOne(0) checks the blocker without waiting, so it must already be set when
            // HandleEnd returns.
            Assert.True(command.Blocker.WaitOne(0));
            Assert.True(args.IsError);
            Assert.True(args.IsWarning);
            // The three HandleEnd arguments come back unchanged in the Executed event arguments.
            Assert.Equal(42, args.CompletionStatusCode);
        }

        [Fact]
        public void WithoutAReplyTheTimeOutElapses()
        {
            var elapsed = new ManualResetEventSlim();
            // A 50 ms timeout. No reply is ever delivered, so TimeOutElapsed should fire soon
            // after Execute; the 15 s wait only guards against a hang.
            var command = new InstrumentCommand(new CommandInformation(), () => { }, 50);
            command.TimeOutElapsed += (s, e) => elapsed.Set();

            command.Execute();

            Assert.True(elapsed.Wait(15000));
        }
    }
}

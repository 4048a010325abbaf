/*
 * Checks through a minimal subclass what ExecutableStepBase does around its commands. A test step
 * builds a fixed pair of commands, and the base raises StepStarted, DurationWait, StepEnded,
 * ExecutionError and StepIterationChanged as replies to those commands arrive. Observe records
 * each event as a "kind id" string, and the tests assert the exact sequence. A step answers
 * HandleReply with true or false. The user-interaction test covers the action package the base
 * creates and how it accepts an answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.Platform.Instrument.Tests
{
    public class ExecutableStepTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test starts with its own
        /// measurement step, a new Id and an empty event list; changing Duration or ParentStep
        /// affects only that test.
        /// </summary>
        private readonly ProtocolStep _measurement = new ProtocolStep { Type = StepType.Measurement };

        /// <summary>
        /// Filled by the handlers Observe attaches, in the order the events are raised.
        /// </summary>
        private readonly List<string> _events = new List<string>();

        [Fact]
        public void ConstructorRules()
        {
            var dispense = new ProtocolStep { Type = StepType.Dispense };

            // A domain step combined with a dispense list that contains a measurement step is
            // refused.
            Assert.Throws<ArgumentException>(() => new TestStep(_measurement, new[] { dispense, _measurement }));
            // With no domain step, a list of two dispense steps is refused.
            Assert.Throws<ArgumentException>(() => new TestStep(null, new[] { dispense, new ProtocolStep { Type = StepType.Dispense } }));

            // With no domain step and exactly one dispense step, that step becomes DomainStep and
            // supplies the Id.
            var alone = new TestStep(null, new[] { dispense });
            Assert.Same(dispense, alone.DomainStep);
            Assert.Equal(dispense.Id, alone.Id);
        }

        [Fact]
        public void RepliesStartTheStepHandOnDataAndEndItAfterTheDuration()
        {
            _measurement.Duration = TimeSpan.FromMilliseconds(300);
            var step = Observe(new TestStep(_measurement));
            var commands = new List<ICommandInformation>();

            // GetCommands appends the step's commands to the caller's list; the test expects the
            // same two objects that TestStep.Commands holds, in order.
            Assert.True(step.GetCommands(commands));
            Assert.Equal(step.Commands, commands);

            var first = commands[0].Id;
            var last = commands[1].Id;
            var start = DateTime.UtcNow;
            // The first IsExecuting reply starts the step and raises StepStarted only, with
            // nothing else yet.
            Assert.True(step.HandleReply(new BaseResponse { CommandId = first, IsExecuting = true }, CancellationToken.None));
            Assert.Equal(new[] { "started " + _measurement.Id }, _events);

            var data = new BaseResponse { CommandId = first, HasData = true, IsCompleted = true };
            // A reply with HasData goes to HandleReplyData; completing the first command does not
            // finish the step.
            Assert.True(step.HandleReply(data, CancellationToken.None));
            Assert.Same(data, step.Data.Single());
            Assert.False(step.IsExecuted);

            // Completion of the last command ends the step, but only after the 300 ms duration has
            // passed. The 290 ms lower bound leaves a little room for clock resolution.
            Assert.True(step.HandleReply(new BaseResponse { CommandId = last, IsCompleted = true }, CancellationToken.None));
            Assert.True(step.IsExecuted);
            Assert.True(DateTime.UtcNow - start >= TimeSpan.FromMilliseconds(290));
            // The expected order is start, wait for the duration, then end.
            Assert.Equal(new[] { "started", "wait", "ended" }, _events.Select(e => e.Split(' ')[0]));
            Assert.Equal("ended " + _measurement.Id, _events.Last());
        }

        [Fact]
        public void LoopsRunByTheInstrumentStartWithTheStep()
        {
            var well = new ProtocolStep();
            var kinetic = new ProtocolStep { ParentStep = well };
            _measurement.ParentStep = kinetic;
            // Passing true makes the kinetic loop and the well loop count as handled in the
            // instrument.
            var step = Observe(new TestStep(_measurement, null, true));
            var commands = new List<ICommandInformation>();
            step.GetCommands(commands);

            step.HandleReply(new BaseResponse { CommandId = commands[0].Id, IsExecuting = true }, CancellationToken.None);

            // The ParentStep chain is well, then kinetic, then measurement. Starting the step
            // raises StepStarted for each level, outermost first.
            Assert.Equal(new[] { "started " + well.Id, "started " + kinetic.Id, "started " + _measurement.Id }, _events);
        }

        [Fact]
        public void AnErrorReplyRaisesExecutionErrorAndFails()
        {
            var step = Observe(new TestStep(_measurement));
            var commands = new List<ICommandInformation>();
            step.GetCommands(commands);

            // An IsError reply makes HandleReply return false and raises ExecutionError, and no
            // StepStarted is raised.
            Assert.False(step.HandleReply(new BaseResponse { CommandId = commands[0].Id, IsError = true }, CancellationToken.None));

            Assert.Equal(new[] { "error " + _measurement.Id }, _events);
        }

        [Fact]
        public void IterationChangeIsRaised()
        {
            var step = Observe(new TestStep(_measurement));

            step.Iterate(4);

            Assert.Equal(new[] { "iteration 4 " + _measurement.Id }, _events);
        }

        [Fact]
        public void UserInteractionStepAsksTheUserAndContinuesOnlyOnItsOwnAnswer()
        {
            // The base creator builds this step, so TestStepCreator does not need to implement
            // anything for it.
            var step = new TestStepCreator().CreateExecutableUserInteractionStep("Add reagent", false, true, true, TimeSpan.FromSeconds(30), false);
            var userStep = (ExecutableStepBase)step;
            Assert.True(userStep.IsUserAction);

            // The package copies the step Id, message and pause time. The checks below show which
            // flags it sets.
            var package = userStep.GetUserAction();
            Assert.Equal(userStep.Id, package.Id);
            Assert.Equal("Add reagent", package.Message);
            Assert.False(package.TimeExpired);
            Assert.True(package.TimeExpiredOrUserAction);
            Assert.True(package.UserAction);
            Assert.Equal(TimeSpan.FromSeconds(30), package.PauseTime);
            Assert.False(package.AddEntryToRunLog);

            // An answer with Continue still false does not release the step.
            Assert.False(userStep.HandleUserAction(package));
            package.Continue = true;
            Assert.True(userStep.HandleUserAction(package));
            // A package with another Id is rejected even with Continue set, so only the step's own
            // package counts.
            Assert.False(userStep.HandleUserAction(new UserActionPackageBase { Id = Guid.NewGuid(), Continue = true }));
        }

        /// <summary>
        /// Attaches one recording handler to each of the five events and returns the step so calls
        /// can be chained.
        /// </summary>
        private TestStep Observe(TestStep step)
        {
            step.StepStarted += (s, e) => _events.Add("started " + e.DomainStepId);
            step.StepEnded += (s, e) => _events.Add("ended " + e.DomainStepId);
            step.DurationWait += (s, e) => _events.Add("wait " + e.DomainStepId);
            step.ExecutionError += (s, e) => _events.Add("error " + e.DomainStepId);
            step.StepIterationChanged += (s, e) => _events.Add("iteration " + e.Iteration + " " + e.DomainStepId);
            return step;
        }

        /// <summary>
        /// The smallest step: instrument-specific steps come from the library's callers.
        /// </summary>
        private class TestStep : ExecutableStepBase
        {
            /// <summary>
            /// Drives both loop overrides, so either both loops are handled by the instrument or
            /// neither is.
            /// </summary>
            private readonly bool _instrumentLoops;

            public TestStep(IProtocolStep domainStep, IEnumerable<IProtocolStep> dispenseSteps = null, bool instrumentLoops = false)
                : base(domainStep, dispenseSteps)
            {
                _instrumentLoops = instrumentLoops;
            }

            /// <summary>
            /// Two Init commands, "A" and "B". The tests use index 0 as the first command and index
            /// 1 as the last.
            /// </summary>
            public readonly List<ICommandInformation> Commands = new List<ICommandInformation> { new CommandInformation(CommandType.Init, "A"), new CommandInformation(CommandType.Init, "B") };

            /// <summary>
            /// Every reply passed to HandleReplyData, in arrival order.
            /// </summary>
            public readonly List<IResponse> Data = new List<IResponse>();

            protected override bool IsKineticLoopHandledInInstrument
            {
                get { return _instrumentLoops; }
            }

            protected override bool IsWellLoopHandledInInstrument
            {
                get { return _instrumentLoops; }
            }

            /// <summary>
            /// Makes the protected HandleStepIterationChanged callable from a test.
            /// </summary>
            public void Iterate(int iteration)
            {
                HandleStepIterationChanged(iteration);
            }

            protected override IEnumerable<ICommandInformation> CreateCommands()
            {
                return Commands;
            }

            /// <summary>
            /// Records the reply and reports success, so data replies never fail the step.
            /// </summary>
            protected override bool HandleReplyData(IResponse response)
            {
                Data.Add(response);
                return true;
            }
        }

        /// <summary>
        /// The smallest step creator: instrument-specific creators come from the library's callers.
        /// </summary>
        private class TestStepCreator : ExecutableStepCreatorBase
        {
            /// <summary>
            /// Every override is empty or returns null, because the tests only call the base
            /// user-interaction factory.
            /// </summary>
            public override void SetLayout(LayoutData plateData)
            {
            }

            public override IExecutableStep CreateExecutableStep(IProtocolStep domainStep, uint defaultTimer, uint currentIteration = 0)
            {
                return null;
            }

            public override IExecutableStep CreateProtocolFinalizationStep(uint defaultTimer, bool isIncubatorInstalled = true, bool isGasInstalled = false)
            {
                return null;
            }

            public override IExecutableStep CreatePlateInStep(uint defaultTimer, bool checkPlateInserted = false)
            {
                return null;
            }

            public override IExecutableStep CreatePlateOutStep(uint defaultTimer)
            {
                return null;
            }
        }
    }
}

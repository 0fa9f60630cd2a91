/*
 * Drives the shared provider against simulated base 7251. Commands are sent through the provider
 * and confirmed by the call-control events it raises. Button presses, mute changes and trace lines
 * are injected into the base and must come back as provider events or logger output. Each check
 * reads only the part of TestBases.Log written after the length noted before the action, so lines
 * from earlier tests cannot satisfy it. Every handler, and the extra logging rule, is removed in a
 * finally block because the provider and logging configuration are shared by all tests.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using DeviceDataProvider;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace Tests.DeviceDataProvider
{
    public class CallControlTests
    {
        private static readonly HsDeviceDataProvider provider = TestProvider.Instance;
        private static readonly string key = TestProvider.Key(TestBases.Base7251);

        /// <summary>Runs test with the call-control messages raised meanwhile.</summary>
        private static void WithMessages(Action<ConcurrentQueue<CallControlMessageArgs>> test)
        {
            // A concurrent queue lets the handler enqueue while a WaitFor condition is enumerating
            // the queue.
            var got = new ConcurrentQueue<CallControlMessageArgs>();
            CallControlMessageHandler handler = (sender, args) => got.Enqueue(args);
            provider.OnCallControlMessage += handler;
            try
            {
                test(got);
            }
            finally
            {
                provider.OnCallControlMessage -= handler;
            }
        }

        private static bool Answered(ConcurrentQueue<CallControlMessageArgs> got, HeadsetEventType answer, HeadsetCommandType command, uint callId)
        {
            // All four fields must match, so an answer to another command or call id, such as one
            // left over from an earlier test, does not count.
            return TestProvider.WaitFor(() => got.Any(m => m.serialKey == key && m.hsEvent == answer && m.hsCommand == command && m.callId == callId));
        }

        /// <summary>Waits until the base has taken an injected event that it logs as "STATE what".</summary>
        private static void InjectAndWait(string words, string what)
        {
            // Injection only queues the event. Waiting for the base's STATE line keeps a command
            // sent right afterwards from reaching the base before the event does.
            int logLength = TestBases.Log.Length;
            TestBases.Inject(TestBases.Base7251, words);
            Assert.True(TestProvider.WaitFor(() => TestBases.Log.Substring(logLength).Contains(TestBases.Base7251 + " STATE " + what)));
        }

        [Fact]
        public void CommandsReachTheBaseWhichAnswersAndKeepsTheState()
        {
            // The steps run in order on one call, so every state line carries all fields. Each
            // step checks only the field its command changes. For example, after MuteOn the line
            // must contain "mute=1" whatever the hook and ring fields say.
            var steps = new (Action<string, uint> send, HeadsetCommandType command, string state)[]
            {
                (provider.RingOn, HeadsetCommandType.RingOn, "ring=1"),
                (provider.HookOff, HeadsetCommandType.HookOff, "hook=off"),
                (provider.RingOff, HeadsetCommandType.RingOff, "ring=0"),
                (provider.MuteOn, HeadsetCommandType.MuteOn, "mute=1"),
                (provider.MuteOff, HeadsetCommandType.MuteOff, "mute=0"),
                (provider.Hold, HeadsetCommandType.Hold, "hold=1"),
                (provider.Unhold, HeadsetCommandType.Unhold, "hold=0"),
                (provider.HookOn, HeadsetCommandType.HookOn, "hook=on"),
            };
            WithMessages(got =>
            {
                foreach (var step in steps)
                {
                    int logLength = TestBases.Log.Length;
                    step.send(key, 7);

                    Assert.True(Answered(got, HeadsetEventType.CommandAccepted, step.command, 7), step.command + " not accepted");
                    // Last takes the newest matching state line, since one command can be followed
                    // by several. It throws if the base logged no state line at all.
                    string state = TestBases.Log.Substring(logLength).Split('\n').Last(l => l.StartsWith(TestBases.Base7251 + " STATE ring="));
                    Assert.Contains(step.state, state);
                    // The state line must end with the call id the command carried, which is 7 for
                    // every step.
                    Assert.EndsWith("callId=7", state);
                }
            });
        }

        [Fact]
        public void ButtonsPressedOnTheHeadsetComeAsTheirEvents()
        {
            var buttons = new (string word, HeadsetEventType type)[]
            {
                ("hookoff", HeadsetEventType.HookOff), ("hold", HeadsetEventType.Hold), ("resume", HeadsetEventType.Unhold),
                ("muteon", HeadsetEventType.MuteOn), ("muteoff", HeadsetEventType.MuteOff), ("reject", HeadsetEventType.Reject),
                ("hookon", HeadsetEventType.HookOn),
            };
            WithMessages(got =>
            {
                // All presses are injected before any is awaited. Call ids 100 to 106 tell their
                // events apart, so the order the events arrive in does not matter.
                for (int i = 0; i < buttons.Length; i++)
                    TestBases.Inject(TestBases.Base7251, buttons[i].word + " " + (100 + i));

                for (int i = 0; i < buttons.Length; i++)
                    Assert.True(TestProvider.WaitFor(() => got.Any(m => m.serialKey == key && m.callId == 100 + i && m.hsEvent == buttons[i].type)), buttons[i].word);
            });
        }

        [Fact]
        public void HeadsetMuteIsReportedAndConfirmedToTheBase()
        {
            var got = new ConcurrentQueue<UpdateHeadsetStatusMessageArgs>();
            UpdateHeadsetStatusMessageHandler handler = (sender, args) => got.Enqueue(args);
            provider.OnUpdateHeadsetStatusMessage += handler;
            try
            {
                int logLength = TestBases.Log.Length;
                // A mute from the headset itself must both raise a MuteOn status event and be
                // confirmed back to the base, which the base logs as HSMUTE CFM MUTE_ON_REQ.
                TestBases.Inject(TestBases.Base7251, "hsmute 1");

                Assert.True(TestProvider.WaitFor(() => got.Any(m => m.serialKey == key && m.hsEvent == HeadsetStatusEventType.MuteOn)));
                Assert.True(TestProvider.WaitFor(() => TestBases.Log.Substring(logLength).Contains(TestBases.Base7251 + " HSMUTE CFM MUTE_ON_REQ")));
            }
            finally
            {
                provider.OnUpdateHeadsetStatusMessage -= handler;
            }
        }

        [Fact]
        public void TraceMailsAreLoggedThroughTheCppLogger()
        {
            // The memory target keeps only the message text of Info-or-higher entries from the
            // logger named "Cpp". The rule is added to the existing configuration when there is
            // one, and assigning it back applies the change.
            var memory = new MemoryTarget { Layout = "${message}" };
            var rule = new LoggingRule("Cpp", LogLevel.Info, memory);
            var config = LogManager.Configuration ?? new LoggingConfiguration();
            config.LoggingRules.Add(rule);
            LogManager.Configuration = config;
            try
            {
                TestBases.Inject(TestBases.Base7251, "trace battery calibrated");

                // Only the tail of the message is checked; whatever precedes the bar is not
                // compared.
                Assert.True(TestProvider.WaitFor(() => memory.Logs.ToArray().Any(l => l.EndsWith("| ASSERT_SIMPLE: battery calibrated"))));
            }
            finally
            {
                config.LoggingRules.Remove(rule);
                // Once the rule is removed, existing loggers are reconfigured so they stop writing
                // to the memory target in later tests.
                LogManager.ReconfigExistingLoggers();
            }
        }

        [Fact]
        public void ACommandTheBaseRejectsComesBackAsCommandRejected()
        {
            WithMessages(got =>
            {
                // With "ccreject" and no number, the base logs ccreject=0, and the test expects
                // the next command to come back as CommandRejected.
                InjectAndWait("ccreject", "ccreject=0");
                provider.RingOn(key, 21);

                Assert.True(Answered(got, HeadsetEventType.CommandRejected, HeadsetCommandType.RingOn, 21));
            });
        }

        [Fact]
        public void ACommandRejectedForItsVersionIsSentAgain()
        {
            WithMessages(got =>
            {
                // After "ccreject 2", the base must log one rejection of HOOK_OFF with err=2, and
                // the provider must still end with CommandAccepted. So the provider has to send
                // the command again after that rejection.
                InjectAndWait("ccreject 2", "ccreject=2");
                int logLength = TestBases.Log.Length;
                provider.HookOff(key, 22);

                Assert.True(Answered(got, HeadsetEventType.CommandAccepted, HeadsetCommandType.HookOff, 22));
                Assert.Contains(TestBases.Base7251 + " CC REJ HOOK_OFF err=2", TestBases.Log.Substring(logLength));
            });
        }
    }
}

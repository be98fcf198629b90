/*
 * Builds protocols from ScratchNet blocks, saves and reloads them, and runs them in an
 * ExecutionEnvironment that records every node entered through its EnterNode event. The first test
 * checks the order in which a Repeat, a Randomize and single stimuli are entered, both in a normal
 * run and in a verify-only run. The second sets stimulus inputs through their descriptors and
 * checks which values are refused with FormatException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScratchNet;
using Xunit;

namespace StartlePPI.Tests
{
    public class ScriptBlockTests
    {
        /// <summary>
        /// Stimuli are expressions, so each one is wrapped in an ExpressionStatement before it goes
        /// into a block body.
        /// </summary>
        private static Statement Hold(Expression stimulus) => new ExpressionStatement { Expression = stimulus };

        [Fact]
        public void ProtocolIsSavedLoadedAndRunWithRepeatBodyTwiceAndRandomizeOnce()
        {
            var pulse = new PulseAlone();
            // Sets the noise amplitude through the block's descriptor, not its property; the run
            // later shows WNAmplitude as "110".
            pulse.Descriptor.OfType<SectionDescriptor>().Select(s => StimulusSections.Find(s, "WNAmplitude")).First().Value = "110";
            var repeat = new Repeat();
            // The Repeat has exactly one number input, its count; the Literal entered right after
            // Repeat is this value being read.
            repeat.Descriptor.OfType<NumberInputDescriptor>().Single().Value = "2";
            repeat.Body.Body.Add(Hold(pulse));
            repeat.Body.Body.Add(Hold(new PrepulsePulse { PPDuration = "30" }));
            var randomize = new Randomize();
            randomize.Body.Body.Add(Hold(new PulseAlone { IsRandomized = true, Quantity = "5" }));
            randomize.Body.Body.Add(Hold(new PulseAlone { IsRandomized = true, Quantity = "3" }));
            var start = new FunctionDeclaration();
            start.Body.Body.AddRange(new Statement[] { new RecordingStart(), repeat, randomize, new WaitExact { Delay = "2500" }, new ProtocolEnd() });
            var script = new Script { Body = { start } };

            string path = System.IO.Path.GetTempFileName();
            Serialization.Save(script, path);
            // All checks below run on the reloaded script, so every value set above must survive
            // Serialization.
            var loaded = (Script)Serialization.Load(path);

            var entered = new List<Node>();
            var engine = new ExecutionEnvironment();
            engine.EnterNode += (s, e) => entered.Add(e.Location);
            Assert.False(engine.Execute(loaded).IsException);
            // No ExpressionStatement wrapper appears in the list. The Repeat body's BlockStatement
            // is entered twice and the Randomize body once, with its two PulseAlone blocks in
            // saved order in this run.
            Assert.Equal(new[]
            {
                "FunctionDeclaration", "BlockStatement", "RecordingStart", "Repeat", "Literal",
                "BlockStatement", "PulseAlone", "PrepulsePulse", "BlockStatement", "PulseAlone", "PrepulsePulse",
                "Randomize", "BlockStatement", "PulseAlone", "PulseAlone", "WaitExact", "ProtocolEnd",
            }, entered.Select(n => n.GetType().Name));
            // The start block comes back named "main".
            Assert.Equal("main", ((FunctionDeclaration)entered[0]).Name);
            Assert.Equal("110", ((PulseAlone)entered[6]).WNAmplitude);
            // Both passes of the Repeat enter the same PulseAlone object, not a copy.
            Assert.Same(entered[6], entered[9]);
            Assert.Equal("30", ((PrepulsePulse)entered[7]).PPDuration);
            // Entries 13 and 14 are the two Randomize blocks, with quantities 5 and 3.
            Assert.Equal(new[] { "5", "3" }, entered.Skip(13).Take(2).Cast<PulseAlone>().Select(p => p.Quantity));
            Assert.Equal("2500", ((WaitExact)entered[15]).Delay);

            // A verify pass walks the body of a Repeat once.
            var verify = new ExecutionEnvironment { IsVerifyOnly = true };
            int pulses = 0;
            verify.EnterNode += (s, e) => pulses += e.Location is PulseAlone ? 1 : 0;
            verify.Execute(loaded);
            // One pulse from the Repeat body plus the two in the Randomize gives 3.
            Assert.Equal(3, pulses);
        }

        [Fact]
        public void StimulusInputsRefuseValuesOutsideTheirPattern()
        {
            var trial = new PrepulsePulse();
            var sections = trial.Descriptor.OfType<SectionDescriptor>().ToList();
            // sections[0] holds the prepulse inputs, sections[1] the interval and sections[2] the
            // pulse, as the Find calls below use them.
            var duration = StimulusSections.Find(sections[2], "Duration");
            Assert.Throws<FormatException>(() => duration.Value = "3");
            Assert.Throws<FormatException>(() => StimulusSections.Find(sections[1], "IntervalMin").Value = "2001");
            Assert.Throws<FormatException>(() => StimulusSections.Find(sections[0], "PPSoundFrequency").Value = "2050");
            // The pulse noise needs a level; the prepulse noise may be 0 (GPIAS) or left empty.
            Assert.Throws<FormatException>(() => StimulusSections.Find(sections[2], "WNAmplitude").Value = "0");
            StimulusSections.Find(sections[0], "PPWNAmplitude").Value = "0";
            // Refused values leave the properties as they were, while an accepted descriptor value
            // reaches the property.
            Assert.Equal("40", trial.Duration);
            Assert.Equal("0", trial.PPWNAmplitude);
            Assert.Throws<FormatException>(() => trial.Descriptor.OfType<NumberInputDescriptor>().Single(d => d.Name == "Quantity").Value = "0");
        }
    }
}

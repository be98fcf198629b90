using System;
using System.Collections.Generic;
using System.Linq;
using ScratchNet;
using Xunit;

namespace StartlePPI.Tests
{
    public class ScriptBlockTests
    {
        [Fact]
        public void TimelineRunsItsBlocksInOrderWithTheValuesSetThroughTheCards()
        {
            var start = new ToneStart();
            var input = start.Descriptor.OfType<NumberInputDescriptor>().First(d => d.Name == "Amplitude");
            input.Value = "80";
            var main = new FunctionDeclaration();
            main.Body.Body.Add(start);
            main.Body.Body.Add(new ToneStop());
            var script = new Script();
            script.Body.Add(main);

            var entered = new List<object>();
            bool completed = false;
            var engine = new ExecutionEnvironment { IsVerifyOnly = true };
            engine.EnterNode += (s, e) => entered.Add(e.Location);
            engine.ExecutionCompleted += (s, c) => completed = true;
            Completion result = engine.Execute(script);

            Assert.False(result.IsException);
            Assert.True(completed);
            Assert.Equal(new[] { "FunctionDeclaration", "BlockStatement", "ToneStart", "ToneStop" }, entered.Select(n => n.GetType().Name));
            Assert.Equal("80", ((ToneStart)entered[2]).Amplitude);

            var copy = (Script)Serialization.Load(SaveToTemp(script));
            var loaded = ((FunctionDeclaration)copy.Body[0]).Body.Body;
            Assert.Equal("80", ((ToneStart)loaded[0]).Amplitude);
            Assert.IsType<ToneStop>(loaded[1]);
        }

        [Fact]
        public void NumberInputsRefuseValuesOutsideTheirPattern()
        {
            var start = new ToneStart();
            var frequency = start.Descriptor.OfType<NumberInputDescriptor>().First(d => d.Name == "ToneFrequency");
            Assert.Throws<FormatException>(() => frequency.Value = "2050");
            Assert.Throws<FormatException>(() => frequency.Value = "");
            Assert.Equal("2000", start.ToneFrequency);

            var pulse = StimulusSections.Stimulus(start, "Prepulse", StimulusSections.ColorPrepulse, "Pre", "PreDuration", wnAllowZero: true);
            Assert.Null(StimulusSections.Find(pulse, "PulseDuration"));
            Assert.True(StimulusSections.Find(pulse, "PreWNAmplitude").AllowEmpty);
        }

        private static string SaveToTemp(Script script)
        {
            string path = System.IO.Path.GetTempFileName();
            Serialization.Save(script, path);
            return path;
        }
    }
}

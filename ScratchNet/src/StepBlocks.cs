/*
 * The recording, wait and step blocks of a protocol. RecordingStart sets the windows of every
 * trial that follows (pre-recording, capture window, detection timeout and the peak-to-peak
 * distance); the waits pause for an exact time, a random time in a range or one of five values;
 * StopAll switches every output off, ProtocolEnd ends the protocol, StepNameStatement names the
 * results that follow and CommentStatement only holds a note.
 */
namespace ScratchNet
{
    public class RecordingStart : ProtocolStatement
    {
        public string PreRecording { get; set; } = "100";

        public string CaptureWindow { get; set; } = "500";

        public string DetectionTimeout { get; set; } = "500";

        public string Peak2Peak { get; set; } = "200";

        public override Descriptor Descriptor => Card(
            "RECORDING",
            "Start",
            Label("Pre-recording: "),
            new NumberInputDescriptor(this, nameof(PreRecording), 0, 500, 1, "^([0-9]|[1-9][0-9]|[1-4][0-9]{2}|500)$"),
            Label(" ms  Capture window: "),
            new NumberInputDescriptor(this, nameof(CaptureWindow), 200, 500, 1, "^([2-4][0-9]{2}|500)$"),
            Label(" ms  Detection timeout: "),
            new NumberInputDescriptor(this, nameof(DetectionTimeout), 100, 1000, 1, "^([1-9][0-9]{2}|1000)$"),
            Label(" ms  Peak to peak: "),
            new NumberInputDescriptor(this, nameof(Peak2Peak), 5, 200, 1, "^([5-9]|[1-9][0-9]|1[0-9]{2}|200)$"),
            Label(" ms"));
    }

    public class RecordingStop : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("RECORDING", "Stop");
    }

    public class WaitExact : ProtocolStatement
    {
        public string Delay { get; set; } = "1000";

        public override Descriptor Descriptor => Card("WAIT", "", Milliseconds(nameof(Delay)), Label(" ms"));
    }

    public class WaitRandomRange : ProtocolStatement
    {
        public string DelayMin { get; set; } = "1000";

        public string DelayMax { get; set; } = "2000";

        public override Descriptor Descriptor => Card("WAIT", "Random from", Milliseconds(nameof(DelayMin)), Label(" to "), Milliseconds(nameof(DelayMax)), Label(" ms"));
    }

    public class WaitRandomFromValues : ProtocolStatement
    {
        public string Delay1 { get; set; } = "1000";

        public string Delay2 { get; set; } = "2000";

        public string Delay3 { get; set; } = "3000";

        public string Delay4 { get; set; } = "4000";

        public string Delay5 { get; set; } = "5000";

        public override Descriptor Descriptor => Card(
            "WAIT",
            "One of",
            Milliseconds(nameof(Delay1)),
            Milliseconds(nameof(Delay2)),
            Milliseconds(nameof(Delay3)),
            Milliseconds(nameof(Delay4)),
            Milliseconds(nameof(Delay5)),
            Label(" ms"));
    }

    public class StopAll : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("STOP", "All");
    }

    public class ProtocolEnd : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("PROTOCOL", "End");
    }

    public class StepNameStatement : ProtocolStatement
    {
        public string StepName { get; set; } = "";

        public override Descriptor Descriptor => Card("STEP", "Name:", new TextInputDescriptor(this, nameof(StepName)));
    }

    public class CommentStatement : ProtocolStatement
    {
        public string Comment { get; set; } = "";

        public override Descriptor Descriptor => Card("//", "", new TextInputDescriptor(this, nameof(Comment)));
    }
}

/*
 * Runs SoundCheckMeter of both kinds against StandInMeter objects on pseudo-terminals, whose Level
 * and Garbage properties set what each one answers. The first test reads an average, a stable
 * reading and a single reading from two meters at once, and checks the commands sent on open and
 * on close. The second checks that malformed or missing answers give NaN, a zero count or an
 * unstable reading rather than a value.
 */
using System.Threading;
using System.Threading.Tasks;
using StandIns;
using Xunit;

namespace StartlePPI.Tests
{
    // The sound check's meters against stand-in meters on pseudo-terminals (stubs/SoundLevelMeter).
    public class SoundCheckTests
    {
        [Fact]
        public async Task TwoMetersReadTheAmbientAContinuousAndATimedSound()
        {
            // The second argument is the level each one reports until Level is changed.
            using (var sv971 = new StandInMeter(true, 40))
            using (var esp32 = new StandInMeter(false, 41))
            {
                using (var meter = new SoundCheckMeter(SoundCheckMeterKind.Svantek))
                using (var meter2 = new SoundCheckMeter(SoundCheckMeterKind.Esp32))
                {
                    meter.Open(sv971.PortName);
                    meter2.Open(esp32.PortName);
                    // Opening the Svantek kind must send this command string.
                    Assert.Contains("#1,S1,M1,Y0,T0;", sv971.Received);

                    // The Esp32 meter averages on another task while the Svantek one averages on
                    // this thread, so the two 1000 ms windows overlap.
                    Task<SoundCheckAverage> second = Task.Run(() => meter2.ReadAverage(1000, CancellationToken.None));
                    SoundCheckAverage ambient = meter.ReadAverage(1000, CancellationToken.None);
                    // The third argument is a precision in decimal places, so the result must
                    // round to 40 at three places.
                    Assert.Equal(40, ambient.Db, 3);
                    Assert.True(ambient.Count >= 2);
                    SoundCheckAverage ambient2 = await second;
                    Assert.Equal(41, ambient2.Db, 3);
                    // The Esp32 meter must give at least five readings in the same second in which
                    // the Svantek gives at least two.
                    Assert.True(ambient2.Count >= 5);

                    sv971.Level = esp32.Level = 70;
                    Task<SoundCheckReading> stable2 = Task.Run(() => meter2.ReadStable(20000, CancellationToken.None));
                    SoundCheckReading stable = meter.ReadStable(20000, CancellationToken.None);
                    Assert.Equal(70, stable.Db, 3);
                    Assert.False(stable.Unstable);
                    SoundCheckReading reading2 = await stable2;
                    Assert.Equal(70, reading2.Db, 3);
                    // A level that does not change is expected to give a flatness of 1 to three
                    // places.
                    Assert.Equal(1.0, reading2.Flatness, 3);

                    sv971.Level = esp32.Level = 85.5;
                    // A single Read reports the new level at once, with no averaging window.
                    Assert.Equal(85.5, meter.Read().Db, 3);
                    Assert.Equal(85.5, meter2.Read().Db, 3);
                }
                // Once the meters are disposed, the closing command must be the last thing the
                // Svantek one received.
                Assert.EndsWith("#1,S0;", sv971.Received);
            }
        }

        [Fact]
        public void AMeterThatAnswersGarbageOrNothingGivesNoReading()
        {
            using (var sv971 = new StandInMeter(true, 70) { Garbage = "#2,i,1,Sxx;" })
            using (var meter = new SoundCheckMeter(SoundCheckMeterKind.Svantek))
            {
                meter.Open(sv971.PortName);
                // An unreadable answer gives NaN rather than an exception.
                Assert.True(double.IsNaN(meter.Read().Db));
            }
            using (var esp32 = new StandInMeter(false, double.NaN))
            using (var meter = new SoundCheckMeter(SoundCheckMeterKind.Esp32))
            {
                meter.Open(esp32.PortName);
                SoundCheckAverage ambient = meter.ReadAverage(500, CancellationToken.None);
                // A meter reporting NaN adds nothing to the average, and Describe then returns "no
                // reading".
                Assert.Equal(0, ambient.Count);
                Assert.Equal("no reading", ambient.Describe());

                esp32.Garbage = "[7x.1;0;1.00;0]0]";
                // No valid value arrives within 500 ms, so the result is NaN and flagged Unstable.
                SoundCheckReading reading = meter.ReadStable(500, CancellationToken.None);
                Assert.True(double.IsNaN(reading.Db));
                Assert.True(reading.Unstable);
            }
        }
    }
}

/*
 * Tests continuous sampling. StartSampling reads the chosen value types at a fixed interval into
 * per-device buffers of a given time length, raising OnAngleReceived and OnTemperatureReceived for
 * each value until StopSampling. The tests read the buffers back whole, by time bounds and as the
 * newest value, and check that values older than the buffer length are dropped. They also record
 * raw calibration frequencies and replay a data file with oversampling. TestBus.WaitFor holds each
 * test until enough values exist before sampling stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calsaria.WyBus;
using Xunit;

namespace WyBusCLR.Tests
{
    public class SamplingTests
    {
        [Fact]
        public void SamplesDevicesContinuously()
        {
            WyBus bus = TestBus.Scanned();
            WyBusMeasuringDevice first = bus.GetMeasuringDevice("A1001");
            WyBusMeasuringDevice second = bus.GetMeasuringDevice("A1002");
            Assert.Empty(first.GetSampledAnglesNewest());
            List<string> angles = new List<string>();
            List<uint> sequence = new List<uint>();
            int temperatures = 0;
            // Events for both devices may arrive on sampling threads, so the handler locks before
            // adding to the shared lists.
            bus.OnAngleReceived += (wyBus, device, value) =>
            {
                lock (angles)
                {
                    angles.Add(device.Name + ":" + value.Value);
                    if (device == first)
                    {
                        sequence.Add(value.SequenceNumber);
                    }
                }
            };
            bus.OnTemperatureReceived += (wyBus, device, value) => temperatures++;
            bus.StartSampling(WyBusValueType.Angle | WyBusValueType.Temperature, TimeSpan.FromMilliseconds(10), TimeSpan.FromSeconds(10), first, second);
            // While sampling runs, ConnectedMeasuringDevices lists the sampled devices in the
            // order passed; after StopSampling it is empty.
            Assert.Equal(new[] { first, second }, bus.ConnectedMeasuringDevices);
            TestBus.WaitFor(() => first.GetSampledAngles().Count >= 3);
            bus.StopSampling();
            Assert.Empty(bus.ConnectedMeasuringDevices);

            Assert.Contains("A1001:0.5", angles);
            Assert.Contains("A1002:0.25", angles);
            Assert.True(temperatures >= 6);
            // Sequence numbers for one device arrive in ascending order.
            Assert.Equal(sequence.OrderBy(number => number), sequence);
            List<WyBusValue> sampled = first.GetSampledAngles();
            Assert.All(sampled, value => Assert.Equal(0.5, value.Value));
            Assert.Equal(21.5, first.GetSampledTemperatures().Last().Value);
            // GetSampledAnglesNewest holds only the latest buffered value and is empty before any
            // sampling.
            Assert.Equal(sampled.Last().SequenceNumber, Assert.Single(first.GetSampledAnglesNewest()).SequenceNumber);
        }

        [Fact]
        public void TheBufferKeepsItsLengthAndTheTimeBoundsSelect()
        {
            WyBus bus = TestBus.Scanned();
            WyBusMeasuringDevice device = bus.GetMeasuringDevice("A1001");
            // A 100 ms buffer filled every 10 ms holds only about ten values, so older values must
            // be discarded while sampling runs.
            bus.StartSampling(WyBusValueType.Angle, TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(100), device);
            // The buffer has dropped its first fifteen samples.
            TestBus.WaitFor(() => device.GetSampledAngles().FirstOrDefault()?.SequenceNumber >= 15);
            bus.StopSampling();
            List<WyBusValue> sampled = device.GetSampledAngles();
            Assert.True(sampled[0].SequenceNumber >= 15);
            DateTime newest = sampled.Last().TimeStamp;
            // Every kept value lies within the buffer length of the newest one.
            Assert.All(sampled, value => Assert.True(value.TimeStamp >= newest.AddMilliseconds(-100)));
            DateTime middle = sampled[sampled.Count / 2].TimeStamp;
            // One time bound selects values at or after it; two bounds select the values between
            // them, both ends included.
            Assert.Equal(sampled.Where(value => value.TimeStamp >= middle), device.GetSampledAngles(middle));
            Assert.Equal(sampled.Where(value => value.TimeStamp <= middle), device.GetSampledAngles(DateTime.MinValue, middle));
        }

        [Fact]
        public void RecordsRawCalibrationDataAndReplaysADataFile()
        {
            WyBus bus = TestBus.Scanned();
            WyBusMeasuringDevice device = bus.GetMeasuringDevice("A1001");
            // Frequency sampling fills only the raw calibration record and leaves the angle buffer
            // empty.
            bus.StartFrequencySampling(TimeSpan.FromMilliseconds(10), TimeSpan.FromSeconds(10), device);
            TestBus.WaitFor(() => device.GetRawCalibRecord().Count >= 2);
            bus.StopSampling();
            WyBusRawCalibRecord record = device.GetRawCalibRecord().First();
            Assert.Equal(new object[] { (ushort)30512, 1520.25, 1498.75 }, new object[] { record.Temperature, record.F1, record.F2 });
            Assert.Empty(device.GetSampledAngles());

            device.WriteTemperatureCoefficient(0.0025);
            Assert.Equal(0.0025, device.ReadTemperatureCoefficient());

            // The replayed file supplies one value per read, in order: the raw read takes 1 and
            // the next angle read takes 2.
            device.TestLoadDataFile(TestBus.Write("1\n2\n3\n4\n5\n6\n"));
            Assert.Equal(1, device.ReadRawAngle());
            Assert.Equal(2, device.ReadAngle().Value);
            // With ratio 2 each sample averages two consecutive file values and wraps to the start
            // after the last: (3+4)/2 = 3.5, (5+6)/2 = 5.5, (1+2)/2 = 1.5, then 3.5 again.
            bus.SetOversamplingRatio(2);
            bus.StartSampling(WyBusValueType.Angle, TimeSpan.FromMilliseconds(10), TimeSpan.FromSeconds(10), device);
            TestBus.WaitFor(() => device.GetSampledAngles().Count >= 4);
            bus.StopSampling();
            Assert.Equal(new[] { 3.5, 5.5, 1.5, 3.5 }, device.GetSampledAngles().Take(4).Select(value => value.Value));

            // A file that does not exist fails with EFileError.
            Assert.Equal((int)wyBusLib.EError.EFileError, Assert.Throws<WyBusException>(() => device.TestLoadDataFile(Path.Combine(Path.GetTempPath(), "missing.txt"))).ErrorCode);
        }
    }
}
